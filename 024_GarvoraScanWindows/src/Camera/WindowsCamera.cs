/*
 * Lists colour video cameras and runs one of them as a stream of BGRA frames, delivered as byte
 * arrays through FrameArrived. StartAsync first releases any previous session and picks a source
 * group. It then tries exclusive initialisation and falls back to shared, sets a capture format
 * only in exclusive mode, and stores the capture and reader only once the reader has started. The
 * _capture and _reader fields are the shared state: IsRunning and Torch read them, while StopAsync
 * and DisposeAsync clear and release them. OnFrameArrived runs for every frame, converting it to
 * BGRA when needed and copying the pixels out before raising the event.
 */
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Devices;
using Windows.Media.MediaProperties;
using Windows.Security.Cryptography;

namespace Garvora.Scan.Windows.Camera;

/// <summary>
/// Thin async wrapper over UWP <see cref="MediaCapture"/>: start a video frame source, get BGRA
/// frames, toggle the torch. Dispose to stop the reader and release the camera.
/// </summary>
public sealed class WindowsCamera : IAsyncDisposable
{
    /// <summary>
    /// Non-null only between a successful StartAsync and the next StopAsync, always set together
    /// with _reader.
    /// </summary>
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;

    /// <summary>Raised for each new frame (BGRA). Invoked best-effort.</summary>
    public event Action<CameraFrame>? FrameArrived;

    public bool IsRunning => _reader is not null;

    public bool TorchSupported => _capture?.VideoDeviceController.TorchControl.Supported ?? false;

    /// <summary>
    /// Reads false and ignores writes while stopped or when the device has no torch.
    /// </summary>
    public bool Torch
    {
        get
        {
            var t = _capture?.VideoDeviceController.TorchControl;
            return t is not null && t.Supported && t.Enabled;
        }
        set
        {
            var t = _capture?.VideoDeviceController.TorchControl;
            if (t is not null && t.Supported)
            {
                t.Enabled = value;
            }
        }
    }

    /// <summary>Back cameras first, then any remaining colour video cameras.</summary>
    public static async Task<IReadOnlyList<CameraInfo>> ListAsync()
    {
        var groups = await MediaFrameSourceGroup.FindAllAsync();
        var cameras = new List<CameraInfo>();
        foreach (var group in groups)
        {
            // Groups with no colour video source are skipped, and only the first matching source
            // in each group is considered.
            var info = group.SourceInfos.FirstOrDefault(IsColorVideo);
            if (info is null)
            {
                continue;
            }
            var back = info.DeviceInformation?.EnclosureLocation?.Panel == Panel.Back;
            cameras.Add(new CameraInfo(group.Id, group.DisplayName, back));
        }
        // Descending on a bool puts back cameras first, and the stable ordering keeps discovery
        // order within each set.
        return cameras.OrderByDescending(static c => c.IsBack).ToList();
    }

    /// <summary>
    /// Starts a frame reader on <paramref name="cameraId"/> (or the first colour camera when it is null or not found).
    /// Returns <see cref="CameraError.None"/> on success; the reader runs until <see cref="DisposeAsync"/>.
    /// </summary>
    public async Task<CameraError> StartAsync(string? cameraId = null)
    {
        // Releasing any earlier reader and capture here stops a second StartAsync call from
        // holding two sessions.
        await StopAsync();

        var groups = await MediaFrameSourceGroup.FindAllAsync();
        // A null or unknown id, or an id whose group has no colour video source, falls through to
        // the first group that has one.
        var group = groups.FirstOrDefault(g => g.Id == cameraId && g.SourceInfos.Any(IsColorVideo))
                    ?? groups.FirstOrDefault(g => g.SourceInfos.Any(IsColorVideo));
        if (group is null)
        {
            return CameraError.NoCamera;
        }

        var sourceInfo = group.SourceInfos.First(IsColorVideo);
        var capture = new MediaCapture();
        var exclusive = true;
        try
        {
            // prefer exclusive (stable frame rate); fall back to shared on any failure but denied access (→ NoAccess)
            try
            {
                await capture.InitializeAsync(Settings(group, MediaCaptureSharingMode.ExclusiveControl));
            }
            catch (Exception ex) when (ex is not UnauthorizedAccessException)
            {
                // An UnauthorizedAccessException skips this fallback and becomes NoAccess in the
                // outer catch. A failure of the shared attempt is mapped by the same outer
                // catches.
                capture.Dispose();
                capture = new MediaCapture();
                exclusive = false;
                await capture.InitializeAsync(Settings(group, MediaCaptureSharingMode.SharedReadOnly));
            }

            var source = capture.FrameSources[sourceInfo.Id];

            // change the capture resolution only in exclusive mode; a shared capture is pinned to the
            // camera's current format and SetFormatAsync would throw.
            if (exclusive)
            {
                // Example: 1280x720 scores 0, 640x480 scores 640+240=880 and 1920x1080 scores
                // 640+360=1000, so 640x480 wins over 1080p. Null (no mode 640..1920 wide) leaves
                // the current format in place.
                var format = PickFormat(source);
                if (format is not null)
                {
                    await source.SetFormatAsync(format);
                }
            }

            var reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            // Realtime acquisition drops frames that arrive while the handler is busy rather than
            // queueing them.
            reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            reader.FrameArrived += OnFrameArrived;

            // On failure everything is unwound and the fields stay null, so IsRunning stays false.
            if (await reader.StartAsync() != MediaFrameReaderStartStatus.Success)
            {
                reader.FrameArrived -= OnFrameArrived;
                reader.Dispose();
                capture.Dispose();
                return CameraError.Unavailable;
            }

            _capture = capture;
            _reader = reader;
            return CameraError.None;
        }
        catch (UnauthorizedAccessException)
        {
            capture.Dispose();
            return CameraError.NoAccess;
        }
        catch (Exception)
        {
            capture.Dispose();
            return CameraError.Unavailable;
        }
    }

    public async Task StopAsync()
    {
        // The fields are cleared before any await, so IsRunning reports stopped at once and a
        // repeated call finds nothing to release.
        var reader = _reader;
        var capture = _capture;
        _reader = null;
        _capture = null;
        if (reader is not null)
        {
            reader.FrameArrived -= OnFrameArrived;
            // Stop errors are ignored so that the reader and the capture are still disposed.
            try
            {
                await reader.StopAsync();
            }
            catch (Exception)
            {
            }
            reader.Dispose();
        }
        capture?.Dispose();
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>
    /// The Cpu memory preference makes frames carry a SoftwareBitmap in CPU memory, which
    /// OnFrameArrived reads.
    /// </summary>
    private static MediaCaptureInitializationSettings Settings(MediaFrameSourceGroup group, MediaCaptureSharingMode sharing) =>
        new()
        {
            SourceGroup = group,
            SharingMode = sharing,
            MemoryPreference = MediaCaptureMemoryPreference.Cpu,
            StreamingCaptureMode = StreamingCaptureMode.Video,
        };

    private static bool IsColorVideo(MediaFrameSourceInfo i) =>
        i.SourceKind == MediaFrameSourceKind.Color
        && (i.MediaStreamType == MediaStreamType.VideoRecord || i.MediaStreamType == MediaStreamType.VideoPreview);

    /// <summary>Prefer the mode closest to 1280x720 (640..1920 wide), then the highest frame rate.</summary>
    private static MediaFrameFormat? PickFormat(MediaFrameSource source) =>
        source.SupportedFormats
              .Where(f => f.VideoFormat.Width >= 640 && f.VideoFormat.Width <= 1920)
              .OrderBy(f => Math.Abs((int)f.VideoFormat.Width - 1280) + Math.Abs((int)f.VideoFormat.Height - 720))
              .ThenByDescending(f => f.FrameRate.Denominator == 0 ? 0 : (double)f.FrameRate.Numerator / f.FrameRate.Denominator)
              .FirstOrDefault();

    /// <summary>
    /// TryAcquireLatestFrame may return null, or a frame without a bitmap, in which case nothing is
    /// raised.
    /// </summary>
    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        try
        {
            using var frame = sender.TryAcquireLatestFrame();
            var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null)
            {
                return;
            }

            SoftwareBitmap bgra;
            // True only when bgra is a converted copy that this method must dispose; the original
            // bitmap is released with the frame by the using.
            var owns = false;
            if (bitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8)
            {
                bgra = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
                owns = true;
            }
            else
            {
                bgra = bitmap;
            }

            byte[] pixels;
            int width;
            int height;
            try
            {
                width = bgra.PixelWidth;
                height = bgra.PixelHeight;
                int stride;
                using (var buffer = bgra.LockBuffer(BitmapBufferAccessMode.Read))
                {
                    // canonical BGRA row bytes; the plane may have padding the stride accounts for
                    var tight = width * 4;
                    // Example: width 1280 gives 5120 tight bytes, and a padded plane stride of
                    // 5184 wins; the copy buffer is then sized at stride times height.
                    stride = Math.Max(tight, buffer.GetPlaneDescription(0).Stride);
                }
                var copy = new global::Windows.Storage.Streams.Buffer((uint)(stride * height));
                bgra.CopyToBuffer(copy);
                CryptographicBuffer.CopyToByteArray(copy, out pixels);
            }
            finally
            {
                if (owns)
                {
                    bgra.Dispose();
                }
            }

            // The height check guards the division that yields row length, e.g. 5120*720 bytes /
            // 720 = 5120 bytes per row.
            if (pixels is not null && height > 0)
            {
                FrameArrived?.Invoke(new CameraFrame(pixels, width, height, pixels.Length / height));
            }
        }
        catch (Exception)
        {
            // swallow frame errors; never tear down the reader
        }
    }
}

using System.Runtime.InteropServices.WindowsRuntime;

using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;

using WinDevices = Windows.Devices.Enumeration;
using WinMedia = Windows.Media;
using WinStream = Windows.Storage.Streams;

namespace Garvora.Delivery.Windows.Pod;

/// <summary>
/// One decoded BGRA frame. ``Bgra`` holds the bitmap bytes as copied out of
/// the capture buffer; ``Stride`` is the row length in bytes
/// (``Bgra.Length / Height``).
/// </summary>
public sealed record PodFrame(byte[] Bgra, int Width, int Height, int Stride);

/// <summary>
/// Wraps the Windows Runtime ``MediaFrameReader`` around the platform
/// camera so callers get decoded BGRA frames.
/// </summary>
public sealed class PodCamera : IAsyncDisposable
{
    private WinMedia.Capture.MediaCapture? _capture;
    private WinMedia.Capture.Frames.MediaFrameReader? _reader;
    private PodFrame? _last;

    /// <summary>
    /// Fires for every frame delivered by the reader. The handler runs on the
    /// reader's callback thread; the consumer is responsible for marshalling
    /// to the UI thread before binding a new bitmap.
    /// </summary>
    public event Action<PodFrame>? FrameArrived;

    /// <summary>
    /// True while a started frame reader is held.
    /// </summary>
    public bool IsRunning => (_reader is not null);

    /// <summary>
    /// Most-recently-acquired frame, or null if no frame has arrived since
    /// the last StartAsync. Read from any thread; the underlying reference
    /// swap is atomic by .NET memory model rules.
    /// </summary>
    public PodFrame? LastFrame => Volatile.Read(ref _last);

    /// <summary>
    /// Opens a color camera source group, preferring one mounted on the
    /// front panel.
    /// </summary>
    /// <returns>Open/start status.</returns>
    public async Task<PodCameraError> StartAsync()
    {
        // Any held reader and capture are released before a new one is opened, so calling
        // StartAsync twice never leaks the first session.
        await StopAsync();                       // idempotent re-start (see Remarks)

        IReadOnlyList<WinMedia.Capture.Frames.MediaFrameSourceGroup> groups;
        try
        {
            // 1. Enumerate groups. On a device without any frame-source
            //    group the result is empty (not null).
            groups = await WinMedia.Capture.Frames.MediaFrameSourceGroup.FindAllAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Enumeration failure is reported as Unavailable rather than NoCamera, which is kept
            // for an empty or colourless result.
            return PodCameraError.Unavailable;
        }

        // A group qualifies only if at least one of its sources is colour video in record or
        // preview stream type.
        var candidates = groups.Where(g => g.SourceInfos.Any(IsColorVideo));

        // Ordering by a bool descending puts front-panel groups first; sources with no device
        // information or enclosure location compare as not-front. Among ties the enumeration order
        // decides.
        WinMedia.Capture.Frames.MediaFrameSourceGroup? group =
            candidates.OrderByDescending(g => g.SourceInfos.First(IsColorVideo)
                                                .DeviceInformation?
                                                .EnclosureLocation?.Panel
                                                == WinDevices.Panel.Front)
                      .FirstOrDefault();

        // Empty enumeration or no colour video source in any group ends here without creating a
        // MediaCapture.
        if (group is null) return PodCameraError.NoCamera;

        var srcInfo = group.SourceInfos.First(IsColorVideo);
        var capture = new WinMedia.Capture.MediaCapture();

        // 2. Exclusive init first; any failure other than access denial
        //    falls back to the shared read-only path.
        bool acceleratedRequested = true;
        try
        {
            try
            {
                // UnauthorizedAccessException is rethrown past the fallback so a permission
                // refusal reports NoAccess instead of retrying in shared mode.
                await capture.InitializeAsync(Settings(group, WinMedia.Capture.MediaCaptureSharingMode.ExclusiveControl));
            }
            catch (UnauthorizedAccessException) { throw; }
            catch (Exception) { acceleratedRequested = false; }

            // Exclusive init failed for a reason other than access denial, so the half-initialised
            // capture is disposed and a fresh one is built for the shared read-only attempt.
            if (!acceleratedRequested)
            {
                capture.Dispose();
                capture = new();
                await capture.InitializeAsync(Settings(group, WinMedia.Capture.MediaCaptureSharingMode.SharedReadOnly));
            }

            // 3. A format can only be set with exclusive control.
            var frameSource = capture.FrameSources[srcInfo.Id];
            // Only the exclusive path may change the format; in shared mode the source keeps
            // whatever the owning app negotiated. A null from PickFormat leaves the default too.
            if (acceleratedRequested && PickFormat(frameSource) is { } format)
                await frameSource.SetFormatAsync(format);

            var reader = await capture.CreateFrameReaderAsync(
                frameSource, WinMedia.MediaProperties.MediaEncodingSubtypes.Bgra8);
            // Realtime mode lets the reader drop frames that the handler cannot keep up with, so
            // LastFrame stays close to live.
            reader.AcquisitionMode = WinMedia.Capture.Frames.MediaFrameReaderAcquisitionMode.Realtime;
            reader.FrameArrived += OnFrameArrived;

            // On a failed start the handler is detached and both objects are disposed here,
            // because nothing has been stored in the fields yet for StopAsync to clean up.
            if (await reader.StartAsync()
                is not WinMedia.Capture.Frames.MediaFrameReaderStartStatus.Success)
            {
                reader.FrameArrived -= OnFrameArrived;
                reader.Dispose();
                capture.Dispose();
                return PodCameraError.Unavailable;
            }

            // Fields are assigned only after a successful start, so IsRunning is never true for a
            // half-built session.
            _capture = capture;
            _reader = reader;
            return PodCameraError.None;
        }
        catch (UnauthorizedAccessException)
        {
            capture.Dispose();
            return PodCameraError.NoAccess;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            capture.Dispose();
            return PodCameraError.Unavailable;
        }
    }

    /// <summary>
    /// Idempotent stop. Unwinds the frame reader and the MediaCapture and
    /// clears the last-frame cache so a subsequent StartAsync does not see
    /// a stale frame on the next ``LastFrame`` read.
    /// </summary>
    /// <remarks>
    /// Starting a running instance unwinds the old one first, so the
    /// natural sequence ``StopAsync(); StartAsync();`` is safe too.
    /// </remarks>
    public async Task StopAsync()
    {
        // The fields are read and cleared before any await, so a concurrent StartAsync or second
        // StopAsync cannot unwind the same reader twice.
        var reader = _reader;
        var capture = _capture;
        _reader = null;
        _capture = null;
        Volatile.Write(ref _last, null);
        if (reader is not null)
        {
            // The handler is detached before stopping so no frame can be written into _last after
            // it was just cleared.
            reader.FrameArrived -= OnFrameArrived;
            try { await reader.StopAsync(); } catch (Exception ex) when (ex is not OutOfMemoryException) { /* idempotent-stop posture */ }
            reader.Dispose();
        }
        capture?.Dispose();
    }

    /// <summary>
    /// Same as StopAsync, async-disposable form for declaring the reference
    /// inside an ``await using`` block scope.
    /// </summary>
    /// <returns>No result; completion is the unwind signal.</returns>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    /// <summary>
    /// Builds the MediaCapture init settings; factored out so the
    /// ExclusiveControl and SharedReadOnly attempts share one mapping and
    /// cannot drift apart.
    /// </summary>
    /// <param name="group">Frame-source group that init binds to.</param>
    /// <param name="sharing">ExclusiveControl or SharedReadOnly.</param>
    /// <returns>Settings selecting the group with the given sharing mode.</returns>
    private static WinMedia.Capture.MediaCaptureInitializationSettings Settings(
        WinMedia.Capture.Frames.MediaFrameSourceGroup group,
        WinMedia.Capture.MediaCaptureSharingMode sharing)
        => new()
        {
            SourceGroup = group,
            SharingMode = sharing,

            // CPU memory mode, so frames arrive as SoftwareBitmap in CPU memory.
            MemoryPreference = WinMedia.Capture.MediaCaptureMemoryPreference.Cpu,

            // Video only.
            StreamingCaptureMode = WinMedia.Capture.StreamingCaptureMode.Video,
        };

    /// <summary>
    /// Types the predicate shared by group grading and source selection.
    /// </summary>
    /// <param name="i">Source to test.</param>
    /// <returns>True for producing color video.</returns>
    private static bool IsColorVideo(WinMedia.Capture.Frames.MediaFrameSourceInfo i)
        => i.SourceKind == WinMedia.Capture.Frames.MediaFrameSourceKind.Color
        && i.MediaStreamType is
            WinMedia.Capture.MediaStreamType.VideoRecord or
            WinMedia.Capture.MediaStreamType.VideoPreview;

    /// <summary>
    /// Picks a capture format biased to 1080p: nearest distance to
    /// 1920x1080 over the 640–2560 width band, higher frame rate as
    /// the tiebreak. Null keeps the platform negotiated default, which is
    /// the answer when no supported format survives the filter.
    /// </summary>
    /// <param name="source">Source whose announced formats are scored.</param>
    /// <returns>Chosen format, or null to keep the platform default.</returns>
    private static WinMedia.Capture.Frames.MediaFrameFormat? PickFormat(
        WinMedia.Capture.Frames.MediaFrameSource source)
        => source.SupportedFormats
               .Where(f => f.VideoFormat.Width is >= 640 and <= 2560)
               .OrderBy(f => Math.Abs((int)f.VideoFormat.Width - 1920)
                           + Math.Abs((int)f.VideoFormat.Height - 1080))
               .ThenByDescending(f => f.FrameRate.Denominator == 0
                                        ? 0.0
                                        : (double)f.FrameRate.Numerator / f.FrameRate.Denominator)
               .FirstOrDefault();

    /// <summary>
    /// MediaFrameReader.FrameArrived handler: normalises the incoming bitmap
    /// to BGRA8, copies it out together with its stride, and swaps the
    /// reference into _last before raising FrameArrived.
    /// </summary>
    /// <param name="sender">Reader delivering the frame.</param>
    /// <param name="args">Arrival arguments; unused because the latest frame is acquired directly.</param>
    private void OnFrameArrived(
        WinMedia.Capture.Frames.MediaFrameReader sender,
        WinMedia.Capture.Frames.MediaFrameArrivedEventArgs args)
    {
        try
        {
            // The latest frame is acquired rather than the one from args; null means the reader
            // has none ready and the event is ignored.
            using var frame = sender.TryAcquireLatestFrame();
            if (frame is null) return;
            var raw = frame.VideoMediaFrame?.SoftwareBitmap;
            if (raw is null) return;

            // Normalise to BGRA8 unless the driver already delivers it.
            using var bgra = raw.BitmapPixelFormat == BitmapPixelFormat.Bgra8
                ? null
                : SoftwareBitmap.Convert(raw, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            // When the driver already delivers BGRA8 no converted copy exists and the raw bitmap
            // is used directly.
            var bitmap = bgra ?? raw;
            int w = bitmap.PixelWidth;
            int h = bitmap.PixelHeight;
            int stride;
            using (var locked = bitmap.LockBuffer(BitmapBufferAccessMode.Read))
                stride = Math.Max(w * 4, locked.GetPlaneDescription(0).Stride);
            // Buffer capacity is stride * h, e.g. 7680 * 1080 = 8,294,400 bytes for a 1080p frame.
            var buffer = new WinStream.Buffer((uint)(stride * h));
            bitmap.CopyToBuffer(buffer);
            byte[]? data;
            CryptographicBuffer.CopyToByteArray(buffer, out data);

            if (data is not null && h > 0)
            {
                // Stride is recomputed from the copied length rather than reused from the plane
                // description, so Bgra.Length == Stride * Height always holds for consumers; with
                // h == 0 the frame is skipped to avoid dividing by zero.
                var frameOut = new PodFrame(data, w, h, data.Length / h);
                Volatile.Write(ref _last, frameOut);
                FrameArrived?.Invoke(frameOut);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Drop the frame; a failed bitmap copy should not tear the consumer.
        }
    }
}

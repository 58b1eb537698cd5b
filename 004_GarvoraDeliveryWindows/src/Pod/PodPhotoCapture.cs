using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Garvora.Delivery.Windows.Pod;

/// <summary>
/// Turns camera frames and picked images into the delivery photo: scale to a fixed
/// maximum side and encode one JPEG pass.
/// </summary>
public static class PodPhotoCapture
{
    /// <summary>Default long-side cap in device pixels.</summary>
    public const int MaxSide = 1280;

    /// <summary>Default JPEG quality (0..100) for the delivery photo.</summary>
    public const int Quality = 70;

    /// <summary>
    /// Open-file pattern for <see cref="PodCameraView.PickFromFileAsync"/>'s dialog.
    /// <see cref="FromImageBytes"/> tells a usable pick from a bad one by decoding,
    /// and the scaler copes with anything over <see cref="MaxSide"/>, so nothing is
    /// rejected up front.
    /// </summary>
    public const string FilePattern =
        "*.jpg;*.jpeg;*.png;*.heic;*.heif;*.bmp;*.webp;*.tif;*.tiff";

    /// <summary>
    /// Encodes a <see cref="BitmapSource"/> to JPEG bytes: scaled so the long side is not
    /// above <paramref name="maxSide"/> (a source already within it is not up-scaled) and
    /// re-encoded at <paramref name="quality"/>. A source with transparency is composited
    /// over white first — JPEG has no alpha.
    /// </summary>
    public static byte[] EncodeJpeg(BitmapSource source, int maxSide = MaxSide, int quality = Quality)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A maxSide of 0 or less would give a zero or negative scale.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSide, 1);

        BitmapSource picture = source;
        int side = Math.Max(picture.PixelWidth, picture.PixelHeight);
        if (side > maxSide)
        {
            // Example: 4000 × 3000 with maxSide 1280 gives scale 0.32, so 1280 × 960.
            double scale = (double)maxSide / side;
            picture = new TransformedBitmap(picture, new ScaleTransform(scale, scale));
        }

        // Runs after scaling so the per-pixel loop in Opaque only touches the reduced image.
        picture = Opaque(picture);

        // Out-of-range qualities are clamped, e.g. 0 becomes 1 and 150 becomes 100.
        var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
        encoder.Frames.Add(BitmapFrame.Create(picture));
        using var jpeg = new MemoryStream();
        encoder.Save(jpeg);
        return jpeg.ToArray();
    }

    /// <summary>
    /// Encodes a camera frame of packed <see cref="PixelFormats.Bgr32"/> rows (blue, green,
    /// red and an unused 4th byte) with <paramref name="stride"/> bytes per row.
    /// </summary>
    public static byte[] FromBgra(byte[] bgra, int width, int height, int stride,
        int maxSide = MaxSide, int quality = Quality)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        return EncodeJpeg(BitmapSource.Create(width, height, 96, 96,
            PixelFormats.Bgr32, null, bgra, stride), maxSide, quality);
    }

    /// <summary>
    /// Decodes attached image bytes (orientation, size) and re-encodes them as JPEG at
    /// the same limits a shot obeys. <c>null</c> when the bytes will not decode, so the
    /// host message points at a bad attach rather than a blank save.
    /// </summary>
    public static byte[]? FromImageBytes(byte[] imageBytes, int maxSide = MaxSide, int quality = Quality)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        try
        {
            using var stream = new MemoryStream(imageBytes, writable: false);

            // Decoded with the full codec set, not JPEG-only: the file dialog offers PNG,
            // BMP and other formats too.
            var pixels = BitmapDecoder.Create(stream,
                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad);
            if (pixels.Frames.Count == 0)
                return null;

            var frame = pixels.Frames[0];
            BitmapSource picture = frame;
            // Rotation is applied before EncodeJpeg so the long-side cap is measured on the
            // upright picture.
            var orientation = OrientationTransform(ReadOrientation(frame));
            if (orientation is not null)
                picture = new TransformedBitmap(picture, orientation);

            return EncodeJpeg(picture, maxSide, quality);
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException
            or IOException or ArgumentException or InvalidOperationException
            or OverflowException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads an attached image file off disk (never a blocking read on the UI thread) and
    /// takes it as the photo exactly as a shot and a decoded attach do: scaled within
    /// <see cref="MaxSide"/> and re-encoded at <see cref="Quality"/>, EXIF orientation
    /// respected (<see cref="FromImageBytes"/>). <c>null</c> when the read fails or the file
    /// is not a decodable picture.
    /// </summary>
    public static async Task<byte[]?> FromFileAsync(string path, CancellationToken cancellationToken = default)
    {
        byte[] bytes;
        try
        {
            // ConfigureAwait(false) keeps the read and decode off the UI context; the caller
            // resumes on its own context.
            bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }

        // Decode + scale + JPEG off the UI thread: a large source is the expensive part.
        return await Task.Run(() => FromImageBytes(bytes, MaxSide, Quality), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The EXIF orientation written by the camera (1 up, 2/3/4 mirrors and half turn,
    /// 5–8 the quarter turns), or 1 when the frame carries no readable orientation.
    /// </summary>
    private static int ReadOrientation(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata meta && meta.ContainsQuery("System.Photo.Orientation"))
            {
                // Codecs report the tag with different integer types, so each is mapped; anything
                // else counts as upright.
                return meta.GetQuery("System.Photo.Orientation") switch
                {
                    ushort value => value,
                    int value => value,
                    uint value => (int)value,
                    _ => 1,
                };
            }
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException
            or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            // A codec with metadata it cannot read: display the pixels unrotated.
        }

        return 1;
    }

    /// <summary>
    /// Rotation/mirror for an EXIF orientation, as the transform that renders the picture
    /// upright; <c>null</c> for 1 and for unknown values, which are left as they are.
    /// </summary>
    private static Transform? OrientationTransform(int orientation) => orientation switch
    {
        2 => new ScaleTransform(-1, 1),           // mirrored horizontally
        3 => new RotateTransform(180),            // upside down
        4 => new ScaleTransform(1, -1),           // mirrored vertically
        5 or 6 => new RotateTransform(90),
        7 or 8 => new RotateTransform(270),
        _ => null,
    };

    /// <summary>
    /// Drops transparency before JPEG, which has no alpha: the bitmap is composited over
    /// white and re-packed as <see cref="PixelFormats.Bgr24"/>. Sources without alpha pass
    /// through untouched.
    /// </summary>
    private static BitmapSource Opaque(BitmapSource bmp)
    {
        bool hasAlpha = bmp.Format == PixelFormats.Bgra32 || bmp.Format == PixelFormats.Pbgra32
            || bmp.Format == PixelFormats.Prgba64 || bmp.Format == PixelFormats.Rgba64
            || bmp.Format == PixelFormats.Rgba128Float || bmp.Format == PixelFormats.Prgba128Float
            || (bmp.Format == PixelFormats.Indexed8
                && bmp.Palette?.Colors.Any(c => c.A < 255) == true);
        if (!hasAlpha)
            return bmp;

        // Premultiplied, so compositing over white is a single add per channel.
        var argb = new FormatConvertedBitmap(bmp, PixelFormats.Pbgra32, null, 0);
        int width = argb.PixelWidth;
        int height = argb.PixelHeight;
        int srcStride = width * 4;
        // Rows are padded to 4 bytes, e.g. width 5 needs 15 bytes per row and gets 16.
        int destStride = (width * 3 + 3) & ~3;
        var pixels = new byte[srcStride * height];
        argb.CopyPixels(pixels, srcStride, 0);

        var rgb = new byte[destStride * height];
        for (int y = 0; y < height; y++)
        {
            int src = y * srcStride;
            int dst = y * destStride;
            for (int x = 0; x < width; x++)
            {
                // With premultiplied color c and alpha a, over white is c + (255 − a); e.g. a = 0
                // gives 255, pure white.
                int background = 255 - pixels[src + 3]; // what the premultiplied color lets through of white
                rgb[dst] = (byte)Math.Min(255, pixels[src] + background);
                rgb[dst + 1] = (byte)Math.Min(255, pixels[src + 1] + background);
                rgb[dst + 2] = (byte)Math.Min(255, pixels[src + 2] + background);
                src += 4;
                dst += 3;
            }
        }

        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr24, null, rgb, destStride);
    }
}

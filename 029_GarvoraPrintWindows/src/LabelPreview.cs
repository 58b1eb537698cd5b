/*
 * Turns a rendered label bitmap into a frozen WPF 1-bit image for on-screen preview, using the
 * label's own DPI when given a LabelImage.
 */
using System.Windows.Media.Imaging;
using Garvora.Print.Render;

namespace Garvora.Print.Windows;

public static class LabelPreview
{
    public static BitmapSource ToBitmapSource(MonoBitmap bmp, int dpi = 96)
    {
        // WPF BlackWhite treats a set bit as white, so rows are packed inverted for ink to show
        // black.
        var pixels = bmp.PackRows(0, null, invert: true);
        var src = BitmapSource.Create(bmp.Width, bmp.Height,
            dpi, dpi, System.Windows.Media.PixelFormats.BlackWhite,
            null, pixels, bmp.RowBytes);
        src.Freeze();
        return src;
    }

    public static BitmapSource ToBitmapSource(LabelImage image) => ToBitmapSource(image.Bitmap, image.Dpi);
}

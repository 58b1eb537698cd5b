using Garvora.Print.Render;

namespace Garvora.Tsd.UI.Common;

using Windows = System.Windows;

public static class TsdQr
{
    /// <summary>Тихая зона вокруг символа, в модулях.</summary>
    public const int Margin = 2;

    /// <summary>Векторная картинка QR: Path из квадратов-модулей с тихой зоной, без сглаживания, вписанная в квадрат size×size; если код не построен — пустая рамка того же размера.</summary>
    public static Windows.FrameworkElement Image(String text, Double size)
    {
        // A null result from the barcode builder means no code could be built, so an empty frame
        // of the same size keeps the layout from shifting.
        var qr = Barcodes.Qr(text, null);
        if (qr == null) return new Windows.Controls.Border { Width = size, Height = size };
        // The canvas side in modules is the symbol plus a quiet zone on both sides; a 21-module
        // symbol gives 21 + 2*2 = 25.
        var side = qr.Size + 2 * Margin;
        var group = new Windows.Media.GeometryGroup { FillRule = Windows.Media.FillRule.Nonzero };
        for (var y = 0; y < qr.Size; y++)
            for (var x = 0; x < qr.Size; x++)
                if (qr[x, y]) group.Children.Add(new Windows.Media.RectangleGeometry(
                    new Windows.Rect(x + Margin, y + Margin, 1, 1)));
        // Freezing the geometry makes it read-only, so WPF can skip change tracking on the many
        // module rectangles.
        group.Freeze();
        var canvas = new Windows.Controls.Canvas { Width = side, Height = side, Background = Windows.Media.Brushes.White };
        canvas.Children.Add(new Windows.Shapes.Path { Data = group, Fill = Windows.Media.Brushes.Black });
        // Aliased edges keep adjacent modules from showing anti-aliased seams once the Viewbox
        // scales each unit square up.
        Windows.Media.RenderOptions.SetEdgeMode(canvas, Windows.Media.EdgeMode.Aliased);
        return new Windows.Controls.Viewbox { Width = size, Height = size, Child = canvas,
            Stretch = Windows.Media.Stretch.Uniform };
    }
}

/*
 * Records where each barcode or QR code sits on a rendered label, in dots, and bundles those
 * placements with the monochrome bitmap, the print resolution and the label size in millimetres.
 */
using System.Collections.Generic;

namespace Garvora.Print.Render;

public abstract record PlacedCode(int X, int Y)
{
    public abstract int Width { get; }
    public abstract int Height { get; }
}

public sealed record PlacedLinear(
    int X, int Y, LinearCode Code, int ModuleDots, int BarHeight, bool Hri, int HriHeight
) : PlacedCode(X, Y)
{
    /// <summary>
    /// Dot width scales the module count by ModuleDots, so a 95-module code at 3 dots per module
    /// spans 285 dots.
    /// </summary>
    public override int Width => Code.Width * ModuleDots;
    /// <summary>
    /// The human-readable text height is added to the bar height only when Hri is set.
    /// </summary>
    public override int Height => BarHeight + (Hri ? HriHeight : 0);
}

public sealed record PlacedQr(int X, int Y, QrMatrix Qr, int ModuleDots) : PlacedCode(X, Y)
{
    public override int Width => Qr.Size * ModuleDots;
    /// <summary>
    /// QR matrices are square, so height equals width.
    /// </summary>
    public override int Height => Width;
}

public sealed class LabelImage
{
    public LabelImage(
        MonoBitmap bitmap,
        IReadOnlyList<PlacedCode> codes,
        bool codesDrawn,
        int dpi,
        double labelWidthMm,
        double labelHeightMm
    )
    {
        Bitmap = bitmap;
        Codes = codes;
        CodesDrawn = codesDrawn;
        Dpi = dpi;
        LabelWidthMm = labelWidthMm;
        LabelHeightMm = labelHeightMm;
    }

    public MonoBitmap Bitmap { get; }
    public IReadOnlyList<PlacedCode> Codes { get; }
    public bool CodesDrawn { get; }
    public int Dpi { get; }
    public double LabelWidthMm { get; }
    public double LabelHeightMm { get; }

    public int Width => Bitmap.Width;
    public int Height => Bitmap.Height;
}

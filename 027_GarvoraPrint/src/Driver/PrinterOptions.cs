using Garvora.Print.Render;

namespace Garvora.Print.Driver;

/// <summary>
/// Tuning values for one printer; each driver clamps Density and Speed to its own command range
/// rather than rejecting them.
/// </summary>
public sealed record PrinterOptions
{
    public PrinterLanguage Language { get; init; } = PrinterLanguage.Tspl;

    /// <summary>Head resolution; 203 DPI = 8 dots/mm.</summary>
    public int Dpi { get; init; } = 203;

    /// <summary>Raster width fed to ESC/POS drivers.</summary>
    public int EscposWidthDots { get; init; } = 384;

    /// <summary>Vertical gap for GAP-sensed stock, millimetres.</summary>
    public double GapMm { get; init; } = 2.0;

    /// <summary>TSPL density 0..15 / ZPL darkness-ish; head default.</summary>
    public int Density { get; init; } = 8;

    /// <summary>Print speed (TSPL SPEED 1..12; ZPL ^PR 1..14).</summary>
    public int Speed { get; init; } = 4;

    /// <summary>Use printer-native codes (TSPL BARCODE/QRCODE; ZPL ^BC/^BQ).</summary>
    public bool NativeCodes { get; init; } = true;

    /// <summary>ESC/POS tear-off feed after cut, in lines.</summary>
    public int EscposFeedLines { get; init; } = 3;

    public bool EscposCut { get; init; } = true;

    /// <summary>Width the engine should clamp rows to, or null for unconstrained output.</summary>
    public int? MaxWidthDots => Language == PrinterLanguage.EscPos ? EscposWidthDots : null;
}

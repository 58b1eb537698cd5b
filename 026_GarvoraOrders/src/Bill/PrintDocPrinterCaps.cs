namespace Garvora.Orders.Bill;

/// <summary>
/// Snapshot of what the attached receipt printer hardware supports: font-B availability,
/// character width, copies support, the raster B font, barcode sizing, partial cut, red ink,
/// inverted printing and the barcode-symbology set (<see cref="Symbologies"/>).
/// </summary>
public sealed record PrintDocPrinterCaps(
    bool FontB = false,
    int? CharsB = null,
    bool Copies = false,
    bool RasterFontB = false)
{
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without checking;
    /// empty means no barcode type is known.
    /// </summary>
    public IReadOnlyList<string> Symbologies { get; init; } = Array.Empty<string>();

    public bool BarcodeSize { get; init; }

    public bool PartialCut { get; init; }

    public bool Red { get; init; }

    public bool Invert { get; init; }

    /// <summary>Baseline with every capability turned off.</summary>
    public static readonly PrintDocPrinterCaps None = new();
}

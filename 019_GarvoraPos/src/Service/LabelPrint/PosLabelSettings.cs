/*
 * Holds the label print choices as immutable records with init-only properties, covering template,
 * output, size, sheet grid, fields, barcode, scaling, copies and price-tag styling. Callers start
 * from the shared defaults and derive variants with `with`.
 */
using Garvora.Print.Label;

namespace Garvora.Pos.Service.LabelPrint;

public sealed record PosLabelSettings
{
    public LabelTemplate Template { get; init; } = LabelTemplate.Shelf;
    public LabelOutput Output { get; init; } = LabelOutput.Thermal;
    /// <summary>
    /// SizePreset, WidthMm and HeightMm are set separately, so changing one does not update the
    /// others.
    /// </summary>
    public string SizePreset { get; init; } = "58x40";
    public double WidthMm { get; init; } = 58;
    public double HeightMm { get; init; } = 40;
    /// <summary>
    /// PosLabelPresets.PageMm maps any value other than "Letter" to 210×297 mm.
    /// </summary>
    public string PageSize { get; init; } = "A4";
    /// <summary>
    /// The default sheet grid is 3 by 6, which gives 18 cells per page.
    /// </summary>
    public int Cols { get; init; } = 3;
    public int Rows { get; init; } = 6;
    public double MarginMm { get; init; } = 8;
    public double GutterMm { get; init; } = 2;
    /// <summary>
    /// This is filled from the Shelf template. Changing Template with `with` leaves Fields
    /// unchanged.
    /// </summary>
    public LabelFields Fields { get; init; } = PosLabelPresets.TemplateFields(LabelTemplate.Shelf);
    public Symbology Symbology { get; init; } = Symbology.Code128;
    public bool AutoInternalBarcode { get; init; } = true;
    public double FontScale { get; init; } = 1.0;
    public int Copies { get; init; } = 1;
    public PriceTagStyle PriceTag { get; init; } = PriceTagStyle.Default;

    /// <summary>
    /// One instance is shared by every caller.
    /// </summary>
    public static PosLabelSettings Default { get; } = new();
}

public sealed record PriceTagStyle(
    bool Promo = false, string PromoText = "",
    bool UnitPrice = false, string StoreName = "", bool CutLines = false)
{
    public static readonly PriceTagStyle Default = new();
}

/*
 * Defines the label shape, barcode symbology and the set of printable fields, plus the lowercase
 * string forms each enum uses on the wire. Reading is lenient but not uniform: an unknown template
 * string yields null so callers can tell it was missing, while an unknown symbology string falls
 * back to Auto. LabelSettings checks only the physical size when it is built, and it fills in
 * default fields when none are given.
 */
namespace Garvora.Print.Label;

/// <summary>
/// 라벨 모양.
/// 값 표현을 기본으로 둔다 — 같은 설정을 둘이 들고 있어도 같다.
/// </summary>
public enum LabelTemplate { Shelf, Warehouse, Price }

/// <summary>
/// Writing a template always yields one of three strings, and any value outside the named members
/// is written as "shelf".
/// </summary>
public static class LabelWire
{
    public static string Wire(this LabelTemplate t) => t switch
    {
        LabelTemplate.Warehouse => "warehouse",
        LabelTemplate.Price => "price",
        _ => "shelf",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Price" or " price" returns null rather than a
    /// template.
    /// </summary>
    public static LabelTemplate? TemplateFromWire(string s) => s switch
    {
        "warehouse" => LabelTemplate.Warehouse,
        "price" => LabelTemplate.Price,
        "shelf" => LabelTemplate.Shelf,
        _ => null,
    };

    public static string Wire(this Symbology s) => s switch
    {
        Symbology.Code128 => "code128",
        Symbology.Ean13 => "ean13",
        Symbology.Ean8 => "ean8",
        Symbology.Upca => "upca",
        Symbology.Qr => "qr",
        _ => "auto",
    };

    /// <summary>
    /// Any unrecognised or differently cased string becomes Auto, so a bad value prints with
    /// automatic symbology and raises no error.
    /// </summary>
    public static Symbology SymbologyFromWire(string s) => s switch
    {
        "code128" => Symbology.Code128,
        "ean13" => Symbology.Ean13,
        "ean8" => Symbology.Ean8,
        "upca" => Symbology.Upca,
        "qr" => Symbology.Qr,
        _ => Symbology.Auto,
    };
}

public enum Symbology { Auto, Code128, Ean13, Ean8, Upca, Qr }

/// <summary>
/// The defaults turn on name, barcode, barcode text and unit, and leave the other seven fields off;
/// as a record, two instances with the same flags compare equal.
/// </summary>
public sealed record LabelFields
{
    public bool Name { get; init; } = true;
    public bool Barcode { get; init; } = true;
    public bool BarcodeText { get; init; } = true;
    public bool Price { get; init; }
    public bool Unit { get; init; } = true;
    public bool Category { get; init; }
    public bool Storage { get; init; }
    public bool Expiry { get; init; }
    public bool PackedDate { get; init; }
    public bool Supplier { get; init; }
    public bool Qr { get; init; }
}

public sealed record LabelSettings
{
    public LabelTemplate Template { get; init; }
    public double WidthMm { get; init; }
    public double HeightMm { get; init; }
    public LabelFields Fields { get; init; }
    public Symbology Symbology { get; init; }
    public double FontScale { get; init; }

    public LabelSettings(
        LabelTemplate template = LabelTemplate.Price,
        double widthMm = 58,
        double heightMm = 40,
        LabelFields? fields = null,
        Symbology symbology = Symbology.Auto,
        double fontScale = 1.0)
    {
        // The size must be 10–210 mm wide and 10–297 mm high, inclusive, so 58×40 passes and 5×40
        // throws. NaN fails every relational pattern and would slip past the range test, so it
        // gets its own check; positive infinity is already caught by the upper bound.
        if (widthMm is < 10 or > 210 || heightMm is < 10 or > 297 || double.IsNaN(widthMm) || double.IsNaN(heightMm))
            throw new ArgumentException($"label size out of range: {widthMm}×{heightMm}");
        Template = template;
        WidthMm = widthMm;
        HeightMm = heightMm;
        // A null fields argument gets a fresh default LabelFields.
        Fields = fields ?? new LabelFields();
        Symbology = symbology;
        FontScale = fontScale;
    }
}

/*
 * Converts the scan enums to and from the lowercase strings used on the wire. Symbologies use one
 * lookup table in both directions. Sources, kinds and weight modes use switch expressions whose
 * fallback arms map any other value to a default string. The parse methods match exactly, case
 * included, and return null for null or unrecognised input instead of throwing.
 */
using System.Linq;

namespace Garvora.Scan.Classify;

/// <summary>
/// Каноничное строковое (wire) представление перечислений сканирования для моста к Dart и
/// уходящего сканобъекта, а также обратный разбор этих строк.
/// </summary>
public static class ScanWire
{
    /// <summary>
    /// Each symbology has one row, which keeps Wire and ParseSymbology inverse to each other; an
    /// enum value with no row here makes Wire throw for that value.
    /// </summary>
    private static readonly (ScanSymbology Value, string Wire)[] Symbologies =
        new (ScanSymbology, string)[]
        {
            (ScanSymbology.Ean13, "ean-13"),
            (ScanSymbology.Ean8, "ean-8"),
            (ScanSymbology.UpcA, "upc-a"),
            (ScanSymbology.UpcE, "upc-e"),
            (ScanSymbology.Itf, "itf"),
            (ScanSymbology.Code128, "code-128"),
            (ScanSymbology.Code39, "code-39"),
            (ScanSymbology.Code93, "code-93"),
            (ScanSymbology.Codabar, "codabar"),
            (ScanSymbology.Gs1_128, "gs1-128"),
            (ScanSymbology.DataMatrix, "datamatrix"),
            (ScanSymbology.Gs1DataMatrix, "gs1-datamatrix"),
            (ScanSymbology.Qr, "qr"),
            (ScanSymbology.Gs1Qr, "gs1-qr"),
            (ScanSymbology.Pdf417, "pdf417"),
            (ScanSymbology.Aztec, "aztec"),
            (ScanSymbology.Gs1DataBar, "gs1-databar"),
            (ScanSymbology.Unknown, "unknown"),
        };

    /// <summary>
    /// First scans the rows in order and throws InvalidOperationException when no row matches, for
    /// example for an integer cast to ScanSymbology.
    /// </summary>
    public static string Wire(this ScanSymbology s) => Symbologies.First(x => x.Value == s).Wire;

    public static ScanSymbology? ParseSymbology(string? wire)
    {
        if (wire is null) return null;
        // The comparison is ordinal and case-sensitive: "ean-13" gives Ean13, while "EAN-13" falls
        // through to null.
        foreach (var (value, name) in Symbologies)
            if (name == wire) return value;
        return null;
    }

    /// <summary>
    /// The discard arm covers Manual and any undefined value, so both go out as "manual".
    /// </summary>
    public static string Wire(this ScanSource s) => s switch
    {
        ScanSource.Camera => "camera",
        ScanSource.Broadcast => "broadcast",
        ScanSource.Hid => "hid",
        _ => "manual",
    };

    public static ScanSource? ParseSource(string? wire) => wire switch
    {
        "camera" => ScanSource.Camera,
        "broadcast" => ScanSource.Broadcast,
        "hid" => ScanSource.Hid,
        "manual" => ScanSource.Manual,
        _ => null,
    };

    /// <summary>
    /// Unknown has no arm of its own, so it and any other unlisted value become "unknown".
    /// </summary>
    public static string Wire(this ScanKind k) => k switch
    {
        ScanKind.Ean => "ean",
        ScanKind.Weight => "weight",
        ScanKind.Gs1 => "gs1",
        ScanKind.Marking => "marking",
        ScanKind.Sscc => "sscc",
        ScanKind.Excise => "excise",
        ScanKind.Cell => "cell",
        ScanKind.Session => "session",
        ScanKind.Task => "task",
        ScanKind.Place => "place",
        ScanKind.Invalid => "invalid",
        _ => "unknown",
    };

    /// <summary>
    /// Every mode other than Price, including values outside the enum, is written as "weight".
    /// </summary>
    public static string Wire(this WeightBarcodeMode m) =>
        m == WeightBarcodeMode.Price ? "price" : "weight";

    public static WeightBarcodeMode? ParseWeightMode(string? wire) => wire switch
    {
        "weight" => WeightBarcodeMode.Weight,
        "price" => WeightBarcodeMode.Price,
        _ => null,
    };
}

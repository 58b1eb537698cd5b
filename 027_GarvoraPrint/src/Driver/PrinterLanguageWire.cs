/*
 * Converts printer languages to lower-case names and back; parsing returns null for a null or
 * unknown name.
 */
namespace Garvora.Print.Driver;

/// <summary>Short lower-case text names for printer languages.</summary>
public static class PrinterLanguageWire
{
    /// <summary>
    /// Cpcl and any unlisted value fall through to "cpcl".
    /// </summary>
    public static string Wire(this PrinterLanguage l) => l switch
    {
        PrinterLanguage.EscPos => "escpos", PrinterLanguage.Tspl => "tspl",
        PrinterLanguage.Zpl => "zpl", _ => "cpcl",
    };
    /// <summary>
    /// Matching is exact and case-sensitive, so "ZPL" gives null.
    /// </summary>
    public static PrinterLanguage? FromWire(string? s) => s switch
    {
        "escpos" => PrinterLanguage.EscPos, "tspl" => PrinterLanguage.Tspl,
        "zpl" => PrinterLanguage.Zpl, "cpcl" => PrinterLanguage.Cpcl, _ => null,
    };
}

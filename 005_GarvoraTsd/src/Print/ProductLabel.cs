using System.Globalization;
using Garvora.Print.Label;

namespace Garvora.Tsd.Print;

/// <summary>Label data of a product: code = the first barcode (else the id), unit = the translated unit line.</summary>
public static class ProductLabel
{
    public static LabelData Of(TsdProduct p, string currency, Func<string, string> unitLabel)
    {
        // The same code fills both code fields; a product with no barcodes falls back to its id.
        var art = p.Barcodes.FirstOrDefault() ?? p.Id;
        return new LabelData(
            p.Name,
            p.Price is { } v && double.IsFinite(v) ? Money(v, currency) : null,
            false,
            UnitKey(p.Unit) is { } key ? unitLabel(key) : p.Unit,
            null, null, null, null, null,
            art, art);
    }

    /// <summary>Amount with the currency symbol: "2500.00 ₽", "$12.00", "1234.00".</summary>
    public static string Money(double value, string? currency)
    {
        // Invariant culture always gives a dot separator, e.g. 2500 becomes "2500.00".
        var amount = value.ToString("F2", CultureInfo.InvariantCulture);
        if (currency is null) return amount;
        var sym = Symbol(currency);
        // Only $ and £ go before the amount; all other symbols follow after a space.
        return sym is "$" or "£" ? sym + amount : amount + " " + sym;
    }

    /// <summary>
    /// Matching ignores case; an unknown code is shown upper-cased as the symbol itself, e.g. "chf"
    /// gives "2.00 CHF".
    /// </summary>
    public static string Symbol(string code) => code.ToUpperInvariant() switch
    {
        "RUB" => "₽", "USD" => "$", "EUR" => "€", "GBP" => "£", "GEL" => "₾", "TRY" => "₺",
        "AMD" => "֏", "KZT" => "₸", "UAH" => "₴", "AZN" => "₼", "BYN" => "Br", "UZS" => "сўм",
        "ILS" => "₪", "INR" => "₹", "JPY" => "¥", "CNY" => "¥", "KRW" => "₩", "VND" => "₫",
        "THB" => "฿", "PLN" => "zł",
        _ => code.ToUpperInvariant(),
    };

    /// <summary>Catalog key of a short unit string.</summary>
    public static string? UnitKey(string unit) => unit switch
    {
        "pcs" => "UnitPcs", "kg" => "UnitKg", "g" => "UnitG", "l" => "UnitL", "ml" => "UnitMl",
        _ => null,
    };
}

/// <summary>One printable line of a template: a catalog key of the app (resolved at print time) or literal text.</summary>
public sealed record PrintText(string Ns, string Key, string? Raw = null)
{
    public const string Print = "tsdPrint";
    public const string LanPair = "lanPair";

    public static PrintText Of(string key) => new(Print, key);
    public static PrintText Literal(string text) => new("", "", text);
}

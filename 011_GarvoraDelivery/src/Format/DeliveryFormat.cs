/*
 * Formats prices, elapsed times, phone numbers and ISO timestamps for the courier screens, and
 * sums the cash a courier must settle. FormatElapsed depends on ParseInstantMs to turn an ISO
 * string into Unix milliseconds, and FormatPrice depends on CurrencySymbol. All numeric output
 * uses the invariant culture, so the text does not change with the device locale.
 */
namespace Garvora.Delivery.Format;

using System.Globalization;

/// <summary>Courier display/format helpers.</summary>
public static class DeliveryFormat
{
    static readonly Dictionary<string, string> CurrencySymbols = new()
    {
        ["GEL"] = "₾", ["USD"] = "$", ["EUR"] = "€", ["RUB"] = "₽",
        ["UAH"] = "₴", ["TRY"] = "₺", ["AMD"] = "֏", ["AZN"] = "₼",
    };

    /// <summary>
    /// A null code gives an empty string, so FormatPrice prints only the number. An unknown code
    /// falls back to the code itself, so "CHF" stays "CHF".
    /// </summary>
    public static string CurrencySymbol(string? currency)
        => currency is null ? "" : (CurrencySymbols.TryGetValue(currency, out var s) ? s : currency);

    public static string FormatPrice(double amount, string? currency)
    {
        var sym = CurrencySymbol(currency);
        var num = amount.ToString("F2", CultureInfo.InvariantCulture);
        // For example, 12.5 with "GEL" gives "12.50 ₾".
        return sym.Length > 0 ? $"{num} {sym}" : num;
    }

    public static string FormatElapsed(long nowMs, string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "—";
        if (ParseInstantMs(iso) is not { } t) return "—";
        var dt = nowMs - t;
        // A timestamp later than nowMs shows a dash rather than a negative time.
        if (dt < 0L) return "—";
        var m = dt / 60_000L;
        if (m < 1L) return "<1m";
        if (m < 60L) return m.ToString(CultureInfo.InvariantCulture) + "m";
        // For example, 125 minutes gives "2h 5m", and exactly 120 minutes gives "2h".
        var h = m / 60L;
        var rem = m % 60L;
        return rem <= 0L
            ? string.Create(CultureInfo.InvariantCulture, $"{h}h")
            : string.Create(CultureInfo.InvariantCulture, $"{h}h {rem}m");
    }

    public static string PhoneDigits(string? phone) => new((phone ?? "").Where(char.IsAsciiDigit).ToArray());

    public static double CashToSettle(IEnumerable<Garvora.Delivery.Models.CourierOrder> deliveredOrders)
        => deliveredOrders
            .Where(o => o.PaymentMethod is "cash" or "card-on-delivery")
            .Sum(o => o.Total);

    public static string IsoMillis(DateTimeOffset t)
        => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    public static long? ParseInstantMs(string? iso)
    {
        var s = iso?.Trim();
        // The 'T' check rejects date-only strings. Strings without an offset are read as UTC.
        if (string.IsNullOrEmpty(s) || !s.Contains('T')) return null;
        return DateTimeOffset.TryParse(
            s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dto)
            ? dto.ToUnixTimeMilliseconds()
            : null;
    }

    internal static string Coord(double d) => Garvora.Delivery.Models.CourierOrder.KotlinDouble(d);
}

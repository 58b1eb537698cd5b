using System.Globalization;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// This library's single parse for an ISO/wall-clock string - parsing one is a pure function of the
/// string and this machine's time zone.
/// </summary>
public static class KitchenTime
{
    /// <summary>
    /// Parses an ISO-8601 string or a plain <c>yyyy-MM-dd</c> date. A bare date has no wall clock or zone,
    /// so it is treated as UTC midnight to keep ordering deterministic. A <c>Z</c> timestamp stays UTC, one
    /// with another explicit offset is converted to this machine's local time, and an offset-less one is
    /// treated as local time.
    /// </summary>
    public static bool TryParseIso(string? s, out DateTimeOffset t)
    {
        // Every false return leaves t at default, so callers must check the result before using
        // it.
        t = default;
        if (string.IsNullOrWhiteSpace(s))
            return false;
        var styles = DateTimeStyles.AllowWhiteSpaces;
        // Length 10 catches a bare yyyy-MM-dd date before the general parse, which would read it
        // as local midnight. Here it becomes 00:00 at offset zero on any machine.
        if (s!.Length == 10 && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d))
        {
            t = new DateTimeOffset(d, TimeSpan.Zero);
            return true;
        }
        // RoundtripKind keeps the kind the string implies: Utc for a Z suffix, Local for an
        // explicit offset (already shifted to this zone), Unspecified for none.
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, styles | DateTimeStyles.RoundtripKind, out var dt))
            return false;
        t = dt.Kind switch
        {
            DateTimeKind.Utc => new DateTimeOffset(dt, TimeSpan.Zero),
            DateTimeKind.Local => new DateTimeOffset(dt),
            _ => new DateTimeOffset(dt, TimeZoneInfo.Local.GetUtcOffset(dt)),
        };
        return true;
    }
    public static long ToUnixMs(DateTimeOffset t) => t.ToUnixTimeMilliseconds();
}

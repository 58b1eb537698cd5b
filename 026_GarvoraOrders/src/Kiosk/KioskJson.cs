/*
 * Reads loosely typed kiosk JSON without throwing on wrong types: each accessor gives null when a
 * node is missing or is of another kind. BoolOrNull and Num build on the text that Content
 * returns, while StrictBool, Str and RawString test the JSON kind directly. ParseMs and IsoInstant
 * convert between ISO instant text and Unix milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Helpers JsonNode partajate de straturile kiosc 16.3. Parsare numerică cu
// InvariantCulture.

namespace Garvora.Orders.Kiosk;

internal static partial class KioskJson
{
    public static JsonValueKind Kind(JsonNode n) { return n?.GetValueKind() ?? JsonValueKind.Null; }
    public static bool IsString(JsonNode n) { return n is JsonValue && n.GetValueKind() == JsonValueKind.String; }

    /// <summary>
    /// Numbers come back as their own JSON text, so Num parses exactly what was written; objects,
    /// arrays and JSON null give null.
    /// </summary>
    public static string Content(JsonNode n)
    {
        if (n is not JsonValue v) return null;
        switch (v.GetValueKind())
        {
            case JsonValueKind.String: return v.GetValue<string>();
            case JsonValueKind.Number: return v.ToJsonString();
            case JsonValueKind.True: return "true";
            case JsonValueKind.False: return "false";
            default: return null;
        }
    }

    /// <summary>
    /// Unlike StrictBool, this also accepts the strings "true" and "false", with exact case.
    /// </summary>
    public static bool? BoolOrNull(JsonNode n)
    {
        string c = Content(n);
        return c == "true" ? true : c == "false" ? false : null;
    }

    public static bool? StrictBool(JsonNode n) { return Kind(n) == JsonValueKind.True ? true : Kind(n) == JsonValueKind.False ? false : null; }

    /// <summary>
    /// Accepts JSON numbers and numeric strings such as "1.5"; text that parses to infinity or NaN
    /// gives null.
    /// </summary>
    public static double? Num(JsonNode n)
    {
        string c = Content(n);
        return c != null && double.TryParse(c, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && double.IsFinite(d) ? d : null;
    }

    public static string Str(JsonNode n)
    {
        string s = IsString(n) ? n.GetValue<string>().Trim() : null;
        return s is { Length: > 0 } ? s : null;
    }

    public static string RawString(JsonNode n) { return IsString(n) ? n.GetValue<string>() : null; }

    /// <summary>
    /// Saturates instead of overflowing and truncates toward zero: -2.7 gives -2, 3e10 gives
    /// int.MaxValue, and NaN gives 0.
    /// </summary>
    public static int ToInt(double d)
    {
        return double.IsNaN(d) ? 0 : d >= int.MaxValue ? int.MaxValue : d <= int.MinValue ? int.MinValue : (int)Math.Truncate(d);
    }

    public static JsonNode Get(JsonObject o, string k) { return o != null && o.TryGetPropertyValue(k, out var v) ? v : null; }

    public static JsonNode Clone(JsonNode n) { return n?.DeepClone(); }

    /// <summary>
    /// Values are deep-cloned because a JsonNode can belong to only one parent; a null source gives
    /// an empty object.
    /// </summary>
    public static JsonObject CloneWithout(JsonObject src, IReadOnlySet<string> exclude = null)
    {
        var o = new JsonObject();
        if (src == null) return o;
        foreach (var (k, v) in src) if (exclude == null || !exclude.Contains(k)) o[k] = Clone(v);
        return o;
    }

    /// <summary>
    /// Milliseconds are written only when non-zero, so 1500 ends in ":01.500Z" while 1000 ends in
    /// ":01Z".
    /// </summary>
    public static string IsoInstant(long ms)
    {
        var d = DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
        string head = d.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        return d.Millisecond == 0 ? head + "Z" : head + "." + d.Millisecond.ToString("000", CultureInfo.InvariantCulture) + "Z";
    }

    /// <summary>
    /// Reads an ISO instant with a Z or numeric offset into Unix milliseconds; digits past the
    /// millisecond are dropped. Other text and impossible dates give null.
    /// </summary>
    public static long? ParseMs(string s)
    {
        var m = s == null ? null : IsoRe().Match(s);
        if (m is not { Success: true }) return null;
        int G(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : 0;
        string zone = m.Groups[8].Value;
        long offsetSec = 0;
        if (zone.Length > 1)
        {
            var p = zone[1..].Split(':');
            offsetSec = (zone[0] == '-' ? -1 : 1) * (int.Parse(p[0], CultureInfo.InvariantCulture) * 3600L
                + int.Parse(p[1], CultureInfo.InvariantCulture) * 60L + (p.Length > 2 ? int.Parse(p[2], CultureInfo.InvariantCulture) : 0));
        }
        // The fraction is padded and then cut to three digits: ".5" gives 500 ms, and ".1234"
        // gives 123.
        int ms = m.Groups[7].Success ? int.Parse((m.Groups[7].Value + "00")[..3], CultureInfo.InvariantCulture) : 0;
        // The month is checked before DaysInMonth, which needs a valid month; year 0, day 30 of
        // month 2 or hour 24 all give null.
        if (G(1) < 1 || G(2) is < 1 or > 12 || G(3) < 1 || G(3) > DateTime.DaysInMonth(G(1), G(2))
            || G(4) > 23 || G(5) > 59 || G(6) > 59) return null;
        var local = new DateTime(G(1), G(2), G(3), G(4), G(5), G(6), ms, DateTimeKind.Utc);
        // The fields are read as UTC and the offset is then subtracted, so 10:00 at +02:00 becomes
        // 08:00 UTC.
        return new DateTimeOffset(local).ToUnixTimeMilliseconds() - offsetSec * 1000;
    }

    [GeneratedRegex(@"^([0-9]{4})-([0-9]{2})-([0-9]{2})[Tt]([0-9]{2}):([0-9]{2})(?::([0-9]{2})(?:\.([0-9]{1,9}))?)?([Zz]|[+-][0-9]{2}:[0-9]{2}(?::[0-9]{2})?)$")]
    private static partial Regex IsoRe();
}

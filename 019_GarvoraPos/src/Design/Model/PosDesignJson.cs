using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Pos.Catalog;
using Garvora.Pos.Icons;

namespace Garvora.Pos.Design.Model;

/// <summary>
/// Identifier and loose-value helpers for design JSON: ids, typed reads of nodes, node comparison,
/// times and code-point handling.
/// </summary>
public static partial class PosDesignJson
{
    /// <summary>A lowercase-ish identifier: key ids, zone ids and placement keys.</summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_-]{0,47}$")]
    private static partial Regex IdRegex();
    /// <summary>
    /// A match is 1 to 48 characters, must start with an ASCII letter, and then allows only
    /// letters, digits, '_' and '-'.
    /// </summary>
    public static bool IsId(string s) => s is not null && IdRegex().IsMatch(s);

    /// <summary>A JSON string node, or null when the node is missing / not a string.</summary>
    public static string? Str(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>A JSON boolean true (strict — "true"/1 do not count).</summary>
    public static bool IsTrue(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.True;

    /// <summary>A missing node or an explicit JSON null.</summary>
    public static bool IsNull(JsonNode? n) => n is null || (n is JsonValue v && v.GetValueKind() == JsonValueKind.Null);

    /// <summary>A JSON number as read by the screen layouts, else null.</summary>
    public static double? Number(JsonNode? n) => PosScreenLayouts.Number(n);

    /// <summary>A whole (integral, int32-range) JSON number, else null.</summary>
    public static int? Int(JsonNode? n)
    {
        var d = Number(n);
        // The range check runs before the cast because casting an out-of-range double to int gives
        // no meaningful value. For example, 3.0 gives 3, while 3.5, 1e10, NaN and infinity all
        // give null.
        return d is { } v && double.IsFinite(v) && v == Math.Floor(v) && v >= int.MinValue && v <= int.MaxValue
            ? (int)v : (int?)null;
    }

    /// <summary>Collects only the string entries of a JSON array (non-array → empty).</summary>
    public static List<string> Strings(JsonNode? n) =>
        (n is JsonArray a ? a.Select(Str) : []).OfType<string>().ToList();

    /// <summary>
    /// Each value is typed as JsonNode? so the array matches the JsonArray constructor's element
    /// type.
    /// </summary>
    public static JsonArray Array(IEnumerable<string> ids) =>
        new(ids.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray());

    /// <summary>
    /// DeepClone returns a JsonNode, so the result is cast back to T, and a null input stays null.
    /// </summary>
    public static T? Clone<T>(T? n) where T : JsonNode => n?.DeepClone() as T;

    /// <summary>The JSON text of a node; an absent node is the literal "undefined".</summary>
    public static string Text(JsonNode? n) => n?.ToJsonString() ?? "undefined";

    /// <summary>Structural equality of two nodes by their JSON text. Absent = "undefined".</summary>
    public static bool Same(JsonNode? a, JsonNode? b) => Text(a) == Text(b);

    public static void Drop(JsonObject o, string key) => o.Remove(key);

    /// <summary>The label for a raw JSON node, via the shared keycap sanitiser.</summary>
    public static string? Label(JsonNode? raw) => PosPadKeyLook.SanitizeLabel(raw);

    /// <summary>True for a name the icon registry recognises.</summary>
    public static bool IsIcon(string? name) => name is not null && PosIcons.TryParse(name, out _);

    /// <summary>Parses an authored time to a UTC-ms epoch, else null. A time without an offset is taken
    /// as UTC, and parsing uses the invariant culture.</summary>
    public static long? ParseTime(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null
            : DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var d)
                ? d.ToUnixTimeMilliseconds() : null;

    /// <summary>Formats a UTC-ms epoch as a real UTC ISO instant ("yyyy-MM-ddTHH:mm:ss.fffZ").</summary>
    public static string IsoTime(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The time is cut to whole milliseconds, the same precision that ParseTime and IsoTime
    /// round-trip.
    /// </summary>
    public static string Now() => IsoTime(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>Takes the first <paramref name="max"/> code points (surrogate pairs stay whole).</summary>
    public static string TakeCodePoints(string s, int max)
    {
        var sb = new System.Text.StringBuilder();
        var n = 0;
        // Runes keep surrogate pairs together, while an ill-formed lone surrogate comes through as
        // U+FFFD.
        foreach (var rune in s.EnumerateRunes())
        {
            // The count is checked before appending, so at most max runes are kept, and a max of
            // zero or less gives an empty string.
            if (n++ >= max) break;
            sb.Append(rune.ToString());
        }
        return sb.ToString();
    }

    /// <summary>Code-point count: astral glyphs count once, not twice.</summary>
    public static int CodePoints(string s) => s.EnumerateRunes().Count();

    /// <summary>Lowercase base-36 of a non-negative value.</summary>
    public static string Base36(long n)
    {
        if (n == 0L) return "0";
        const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        var sb = new System.Text.StringBuilder();
        // Remainders come out least significant first, so each digit goes in at the front. For
        // example, 71 = 1×36 + 35 gives "1z".
        for (; n > 0; n /= 36) sb.Insert(0, digits[(int)(n % 36)]);
        return sb.ToString();
    }
}

/// <summary>The resolved, effective design for one screen.</summary>
/// <param name="Zones">Resolved section ids per zone, in order.</param>
/// <param name="Placement">Section id per item.</param>
/// <param name="Hidden">Items kept hidden on this screen.</param>
/// <param name="Pad">Effective pad look.</param>
public sealed record PosDesignResolved(
    IReadOnlyDictionary<string, List<string>> Zones,
    IReadOnlyDictionary<string, string> Placement,
    IReadOnlyCollection<string> Hidden,
    JsonObject Pad);

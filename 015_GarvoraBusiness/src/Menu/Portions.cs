using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Business.Menu;

/// <summary>
/// Pure shared-count helpers: reading the counters file, merging a set/clear into it,
/// formatting counts and parsing typed input. The POS dialog confirms a write with
/// <see cref="Landed"/>.
///
/// Numbers are doubles: a sized row may scale its item's count by a fractional quantity.
/// </summary>
public static partial class Portions
{
    public const int Max = 9999;

    /// <summary>The shared counters object: items = { itemId: { left, set, setAt, by?, exhaustedAt? } }.</summary>
    public static string Path(string ownerId, string locationId)
        => $"users/{ownerId}/locations/{locationId}/commerce/portion-counters.json";

    public static JsonObject? ParseText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            // Valid JSON that is not an object, such as an array or a bare number, also yields
            // null.
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    // Only finite JSON numbers count; strings and other kinds are rejected.
    static double? Num(JsonNode? n)
    {
        if (n is not JsonValue v || v.GetValueKind() != System.Text.Json.JsonValueKind.Number) return null;
        // The raw JSON token is parsed with the invariant culture, so "0.75" never depends on the
        // machine's decimal separator.
        return double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            && double.IsFinite(d) ? d : null;
    }

    static string? Str(JsonNode? n)
        => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : null;

    /// <summary>
    /// The item-keyed counters read into values, keyed by item id. Numeric by design:
    /// a row whose left/set are not numbers, or that lacks a string setAt, is not a counter.
    /// </summary>
    public static IReadOnlyDictionary<string, PortionCounter> CountersOf(JsonObject? raw)
    {
        var map = new Dictionary<string, PortionCounter>();
        if (raw?["items"] is not JsonObject items) return map;
        // Rows that fail these checks are skipped silently; the other rows still load.
        foreach (var (key, node) in items)
            if (node is JsonObject n && !string.IsNullOrWhiteSpace(key)
                && Num(n["left"]) is { } left && Num(n["set"]) is { } set
                && Str(n["setAt"]) is { } setAt)
            {
                var by = Str(n["by"]);
                var exhaustedAt = Str(n["exhaustedAt"]);
                map[key] = new PortionCounter(left, set, setAt,
                    by is { Length: > 0 } && !string.IsNullOrWhiteSpace(by) ? by : null,
                    exhaustedAt is { Length: > 0 } && !string.IsNullOrWhiteSpace(exhaustedAt) ? exhaustedAt : null);
            }
        return map;
    }

    /// <summary>UTC ISO shape with millisecond fraction.</summary>
    public static string Iso(DateTimeOffset at)
        => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Merges a set/clear into the current object without dropping unknown siblings;
    /// <paramref name="raw"/> null starts fresh. A null <paramref name="count"/> removes the item's row.
    /// </summary>
    public static JsonObject WithCounter(JsonObject? raw, string itemId, int? count, DateTimeOffset now, string? by = null)
    {
        // Working on a deep clone leaves the caller's object untouched and keeps unknown top-level
        // keys.
        var clone = raw?.DeepClone() as JsonObject ?? new JsonObject();
        var items = clone["items"] as JsonObject ?? new JsonObject();
        // Detaching the node lets it be re-attached below. A non-object items value is replaced by
        // an empty object.
        clone.Remove("items"); // re-added after version
        if (count is null)
        {
            items.Remove(itemId);
        }
        else
        {
            // A set resets both left and set to count and drops any earlier by or exhaustedAt.
            var node = new JsonObject
            {
                ["left"] = count.Value,
                ["set"] = count.Value,
                ["setAt"] = Iso(now),
            };
            var who = by?.Trim();
            // The name is trimmed and capped at 80 characters; an empty or whitespace name is
            // omitted.
            if (who is { Length: > 0 }) node["by"] = who.Length > 80 ? who[..80] : who;
            items.Remove(itemId);
            items[itemId] = node; // the item's row lands last
        }
        // Always written as 1, overwriting whatever version the file had.
        clone["version"] = 1;
        clone["items"] = items;
        // An existing orders object is kept as-is; anything else becomes an empty object.
        if (clone["orders"] is not JsonObject) clone["orders"] = new JsonObject();
        clone["updatedAt"] = Iso(now);
        return clone;
    }

    /// <summary>
    /// A negative left is shown as "0".
    /// </summary>
    public static string LeftLabel(PortionCounter c) => Math.Max(0, c.Left) switch
    {
        var l => Number(l),
    };

    /// <summary>A plain count ("9", "0.75"): whole as-is, otherwise ≤3 decimals with zeros trimmed.</summary>
    public static string Number(double v) => v % 1 == 0
        ? ((long)v).ToString(CultureInfo.InvariantCulture)
        : (Math.Round(v * 1000) / 1000).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// One to four digits only, so int.Parse cannot overflow and signs, decimals and separators are
    /// rejected.
    /// </summary>
    [GeneratedRegex(@"^\d{1,4}$")]
    private static partial Regex Digits();

    /// <summary>A typed number ("24"): whole, 1–9999.</summary>
    public static int? ParseInput(string? text)
    {
        var t = (text ?? "").Trim();
        if (!Digits().IsMatch(t)) return null;
        var n = int.Parse(t, CultureInfo.InvariantCulture);
        // "0" and "0000" pass the pattern but fail the range; " 24 " gives 24.
        return n is >= 1 and <= Max ? n : null;
    }

    /// <summary>
    /// Did state land on intent? The POS dialog's post-write check: for a set, the saved row
    /// carries <c>set == count</c>; for a clear, the row is gone.
    /// </summary>
    public static bool Landed(JsonObject raw, string itemId, int? count)
    {
        // A malformed row reads as absent, so a clear counts as landed over it.
        var c = CountersOf(raw).GetValueOrDefault(itemId);
        // Compares Set, not Left, so a row whose Left has moved since the write still counts as
        // landed.
        return count is int n ? c is not null && c.Set == n : c is null;
    }

    /// <summary>Set-dialog quick select.</summary>
    public static readonly IReadOnlyList<int> Quick = [5, 10, 12, 20];
}

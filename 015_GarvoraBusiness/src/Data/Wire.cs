using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Business.Data;

// The wire format is JSON: these are the typed accessors other code reads it through. Every
// accessor treats a wrongly-typed or missing field as unknown rather than guessing — strings that
// came off the network are parsed defensively, and a stray "null" string reads as null.
internal static class Wire
{
    public static JsonObject? Obj(this JsonNode? n) => n as JsonObject;
    public static JsonArray? Arr(this JsonNode? n) => n as JsonArray;

    /// <summary>String field, tolerating JSON numbers/booleans that some surfaces send in place of
    /// strings; <c>null</c> for absent, genuinely null, or the literal string "null".</summary>
    public static string? Str(this JsonObject o, string k) => Str(o[k]);

    public static string? Str(JsonNode? n)
    {
        // Anything that is not a JSON scalar (object, array, absent) has no string form here and
        // reads as null.
        if (n is not JsonValue v) return null;
        // Numbers keep their raw JSON text, so 1.50 reads as "1.50" and 1e3 as "1e3", never a
        // reformatted double.
        var s = v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => v.GetValue<string>(),
            System.Text.Json.JsonValueKind.Number => v.ToJsonString(),
            System.Text.Json.JsonValueKind.True => "true",
            System.Text.Json.JsonValueKind.False => "false",
            _ => null,
        };
        // The literal text "null" collapses to null whatever kind produced it, so a string field
        // holding "null" matches an absent one.
        return s == "null" ? null : s;
    }

    public static double? Dbl(this JsonObject o, string k) => Dbl(o[k]);
    public static double? Dbl(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        switch (v.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.Number: return Num(v);
            case System.Text.Json.JsonValueKind.String:
                // Invariant culture keeps "1.5" from failing under a locale whose decimal
                // separator is a comma; NumberStyles.Float also accepts "1e3".
                return double.TryParse(v.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
            default: return null;
        }
    }

    /// <summary>A numeric JSON value as a double: read directly when the value converts, otherwise
    /// parsed from its raw JSON text with the invariant culture.</summary>
    public static double Num(JsonValue v) =>
        v.TryGetValue(out double d) ? d : double.Parse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>Whole-number field — a JSON number, or a stringified one; anything else (absent,
    /// null, "abc", 1.5) → null, never a crash.</summary>
    public static long? Lng(this JsonObject o, string k) => Lng(o[k]);
    public static long? Lng(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        switch (v.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.Number:
                // Parsing the raw text instead of converting means 1.5 or 1e3 fails TryParse and
                // reads as null rather than being truncated or rounded.
                return long.TryParse(v.ToJsonString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : null;
            case System.Text.Json.JsonValueKind.String:
                return long.TryParse(v.GetValue<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ls) ? ls : null;
            default: return null;
        }
    }

    public static int? Int(this JsonObject o, string k) => Int(o[k]);
    /// <summary>
    /// A value outside int range reads as null instead of wrapping, so 3000000000 gives null, not a
    /// negative number.
    /// </summary>
    public static int? Int(JsonNode? n) => Lng(n) is { } l && l is >= int.MinValue and <= int.MaxValue ? (int)l : null;
    public static int IntOr(this JsonObject o, string k, int d) => Int(o[k]) ?? d;

    /// <summary>Tri-state boolean: a real JSON boolean or the strings "true"/"false" both read.
    /// Absent/null stays null — the caller picks the default.</summary>
    public static bool? BoolN(this JsonObject o, string k) => BoolN(o[k]);
    /// <summary>
    /// Only the exact lowercase strings count; "True" or "1" read as null and leave the default to
    /// the caller.
    /// </summary>
    public static bool? BoolN(JsonNode? n) => n is JsonValue v ? v.GetValueKind() switch
    {
        System.Text.Json.JsonValueKind.True => true,
        System.Text.Json.JsonValueKind.False => false,
        System.Text.Json.JsonValueKind.String => v.GetValue<string>() switch { "true" => true, "false" => false, _ => null },
        _ => null,
    } : null;
    /// <summary>
    /// Absent, null or unreadable values all read as false.
    /// </summary>
    public static bool Bool(this JsonObject o, string k) => BoolN(o[k]) ?? false;

    /// <summary>Flat string→string object. Numbers and booleans are stringified; other values are skipped.</summary>
    public static Dictionary<string, string> StrMap(this JsonObject o, string k)
    {
        var map = new Dictionary<string, string>();
        // A missing or non-object field yields an empty map, never null; StrMapN is the variant
        // that keeps that distinction.
        if (o[k] is JsonObject inner)
            foreach (var (key, node) in inner)
                if (Str(node) is { } s) map[key] = s;
        return map;
    }

    public static Dictionary<string, string>? StrMapN(this JsonObject o, string k) =>
        o[k] is JsonObject ? StrMap(o, k) : null;

    public static List<string> StrList(this JsonObject o, string k)
    {
        var list = new List<string>();
        // As with StrMap, a missing or non-array field gives an empty list, and unreadable
        // elements are skipped, so positions can shift.
        if (o[k] is JsonArray a)
            foreach (var node in a)
                if (Str(node) is { } s) list.Add(s);
        return list;
    }

    /// <summary>Objects of an array, skipping malformed (non-object) entries.</summary>
    public static IEnumerable<JsonObject> Objects(JsonNode? n) =>
        n is JsonArray a ? a.OfType<JsonObject>() : [];

    public static JsonObject MapJson(IReadOnlyDictionary<string, string>? m)
    {
        var o = new JsonObject();
        foreach (var (k, v) in m ?? new Dictionary<string, string>()) o[k] = (JsonNode)v;
        return o;
    }

    public static JsonObject MapJson(IReadOnlyDictionary<string, double> m)
    {
        var o = new JsonObject();
        foreach (var (k, v) in m) o[k] = (JsonNode)v;
        return o;
    }

    public static JsonArray StrArr(IEnumerable<string> l) => new([.. l.Select(s => (JsonNode?)JsonValue.Create(s))]);
    public static JsonArray ArrOf<T>(IEnumerable<T> items, Func<T, JsonNode> f) => new([.. items.Select(f)]);

    public static JsonNode? Clone(JsonNode? n) => n?.DeepClone();
    public static JsonObject CloneObj(JsonObject o) => (JsonObject)o.DeepClone();

    /// <summary>Structural JSON value equality. Two nulls are equal; null vs present is not.</summary>
    public static bool Same(JsonNode? a, JsonNode? b) => JsonNode.DeepEquals(a, b);

    /// <summary>Structural map equality for typed dictionaries (the JsonNode-free twin of
    /// <see cref="Same"/>).</summary>
    public static bool SameMap<TV>(IReadOnlyDictionary<string, TV>? a, IReadOnlyDictionary<string, TV>? b)
    {
        // Null equals only null; a null map never equals an empty one.
        if (a is null || b is null) return a is null && b is null;
        if (a.Count != b.Count) return false;
        foreach (var (k, v) in a)
            if (!b.TryGetValue(k, out var bv) || !EqualityComparer<TV>.Default.Equals(v, bv)) return false;
        return true;
    }

    /// <summary>Sequence equality for lists; two nulls are equal.</summary>
    public static bool SameList<T>(IReadOnlyList<T>? a, IReadOnlyList<T>? b)
    {
        if (a is null || b is null) return a is null && b is null;
        return a.SequenceEqual(b);
    }

    /// <summary>
    /// Passing a TimeProvider lets tests pin the clock; without one the system clock is used.
    /// </summary>
    public static string IsoNow(System.TimeProvider? clock = null) => Iso((clock ?? System.TimeProvider.System).GetUtcNow());
    /// <summary>ISO-8601 UTC with millisecond precision.</summary>
    public static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>Current time as epoch milliseconds.</summary>
    public static long NowMs(System.TimeProvider? clock = null) => (clock ?? System.TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();
}

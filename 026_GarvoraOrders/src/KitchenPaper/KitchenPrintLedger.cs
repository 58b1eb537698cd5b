/*
 * Keeps a record of what was printed for each order and station, keyed by "orderId:stationId", and
 * round-trips it through JSON. The KitchenJson helpers copy JavaScript number coercion and
 * truthiness over System.Text.Json nodes, so parsing follows the same rules as JS-produced data.
 * FromJson drops entries more than a day older than the caller's clock. It accepts lines either as
 * an "l" object or as an "fp" array of "key@qty" strings. ToJson always writes the "l" shape and
 * keeps only the 300 newest entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Orders.KitchenPaper;

internal static class KitchenJson
{
    /// <summary>
    /// Returns null unless the key holds a JSON string, so numbers and booleans are not coerced to
    /// text.
    /// </summary>
    public static string? Str(JsonObject o, string k)
        => o?[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>Serialize a JS number.</summary>
    /// <remarks>Integral doubles render as integer literals (12 not 12.0).</remarks>
    public static JsonNode? Num(double x)
        => x % 1 == 0 && Math.Abs(x) < 9e15 ? JsonValue.Create((long)x) : JsonValue.Create(x);

    /// <summary>
    /// Parsed JSON numbers succeed at the double attempt. The later attempts cover values built
    /// from other CLR types, and NaN comes back when none fits.
    /// </summary>
    public static double Dbl(JsonValue v)
    {
        if (v.TryGetValue<double>(out var d)) return d;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<decimal>(out var m)) return (double)m;
        if (v.TryGetValue<float>(out var f)) return f;
        if (v.TryGetValue<short>(out var s)) return s;
        if (v.TryGetValue<uint>(out var u)) return u;
        if (v.TryGetValue<ulong>(out var ul)) return ul;
        return double.NaN;
    }

    /// <summary>JS `Number(v)` for any parsed JSON value. Missing/array/object → NaN,
    /// true/false → 1/0, JSON null → 0; strings follow ToNumber
    /// (KitchenLineFormat.JsTrim semantics).</summary>
    public static double JsNumber(JsonNode? v)
    {
        if (v is null) return double.NaN;
        if (v is not JsonValue jv) return double.NaN;
        return jv.GetValueKind() switch {
            JsonValueKind.Number => Dbl(jv),
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            JsonValueKind.Null => 0,
            JsonValueKind.String => ParseJsNumber(jv.GetValue<string>()),
            _ => double.NaN,
        };
    }

    static double ParseJsNumber(string s)
    {
        var t = KitchenLineFormat.JsTrim(s);
        // An empty or all-whitespace string counts as 0, like JS Number("").
        if (t.Length == 0) return 0;
        // Invariant culture makes "1.5" parse the same on every machine, while "12abc" gives NaN.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;
    }

    /// <summary>JS truthiness over parsed JSON values.</summary>
    public static bool Truthy(JsonNode? v)
    {
        if (v is null) return false; // missing key / JSON null / undefined
        // Arrays and objects are truthy. A string is checked only by length, so "0" and "false"
        // are truthy. A number is falsy when it is 0 or NaN.
        return v is not JsonValue jv ? true : jv.GetValueKind() switch {
            JsonValueKind.True => true,
            JsonValueKind.Number => Dbl(jv) is var n && n != 0 && !double.IsNaN(n),
            JsonValueKind.String => jv.GetValue<string>().Length > 0,
            _ => false, // false and null values
        };
    }
}

/// <summary>Station+order print ledger.
/// Trim-on-overflow keeps the 300 most recent entries by At.</summary>
public sealed class KitchenPrintLedger
{
    /// <summary>
    /// One day in milliseconds.
    /// </summary>
    public const long TtlMs = 86_400_000;
    public const int MaxEntries = 300;
    private readonly JsMap<KitchenLedgerEntry> _m;

    public KitchenPrintLedger() { _m = new(); }
    /// <summary>
    /// Wraps an existing map, which lets Clone return a ledger over JsMap.Clone's result.
    /// </summary>
    private KitchenPrintLedger(JsMap<KitchenLedgerEntry> m) { _m = m; }

    /// <summary>
    /// A null or empty station maps to "all", so Key("A12", "") gives "A12:all".
    /// </summary>
    public static string Key(string orderId, string stationId)
        => orderId + ":" + (string.IsNullOrEmpty(stationId) ? "all" : stationId);

    public KitchenLedgerEntry? Get(string orderId, string stationId)
        => _m.TryGetValue(Key(orderId, stationId), out var e) ? e : null;

    /// <summary>
    /// Overwrites any entry already stored under the same key.
    /// </summary>
    public void Set(string orderId, string stationId, KitchenLedgerEntry e) => _m[Key(orderId, stationId)] = e;

    public void Remove(string orderId, string stationId) => _m.Remove(Key(orderId, stationId));
    public int Count => _m.Count;
    public KitchenPrintLedger Clone() => new(_m.Clone());

    /// <summary>Parse + TTL relative to now + flat-array to map migration.</summary>
    public static KitchenPrintLedger FromJson(string? json, long nowMs)
    {
        var r = new KitchenPrintLedger();
        // Blank, malformed or non-object JSON yields an empty ledger instead of throwing.
        if (string.IsNullOrWhiteSpace(json)) return r;
        JsonNode? node;
        try { node = JsonNode.Parse(json); }
        catch (JsonException) { return r; }
        if (node is not JsonObject o) return r;
        // For example, nowMs 100_000_000 gives a cutoff of 13_600_000. An entry at exactly the
        // cutoff is kept, and one a millisecond earlier is dropped.
        var cutoff = nowMs - TtlMs;
        // Stored keys are reused as they are, not rebuilt through Key.
        foreach (var (k, v) in o)
        {
            var en = ParseEntry(v);
            if (en != null && en.At >= cutoff) r._m[k] = en;
        }
        return r;
    }

    static KitchenLedgerEntry? ParseEntry(JsonNode? v)
    {
        if (v is not JsonObject o) return null;
        // "at" must be a JSON number because numeric strings are rejected, and the cast truncates
        // any fraction.
        if (o["at"] is not JsonValue atV || atV.GetValueKind() != JsonValueKind.Number) return null;
        var at = (long)KitchenJson.Dbl(atV);
        var lm = new JsMap<KitchenLedgerLine>();
        if (o["l"] is JsonObject lo)
        {
            foreach (var (k, lv) in lo)
            {
                if (lv is not JsonObject lj) continue;
                if (lj["q"] is not JsonValue qv || qv.GetValueKind() != JsonValueKind.Number) continue;
                var q = KitchenJson.Dbl(qv);
                // Lines with q at or below zero are dropped, a missing "nm" becomes empty, and "u"
                // follows JS truthiness.
                if (q > 0) lm[k] = new(q, KitchenJson.Str(lj, "nm") ?? "", KitchenJson.Truthy(lj["u"]));
            }
        }
        else if (o["fp"] is JsonArray fp)
        {
            foreach (var fv in fp)
            {
                if (fv is not JsonValue fj || fj.GetValueKind() != JsonValueKind.String) continue;
                var s = fj.GetValue<string>();
                // Splitting at the last '@' lets keys contain '@', so "a@b@2" gives key "a@b" and
                // quantity 2.
                var sep = s.LastIndexOf('@');
                // Skips strings with no '@' and strings with an empty key such as "@3".
                if (sep <= 0) continue;
                // Uses JS Number rules, so an empty quantity gives 0 and "x" gives NaN, and both
                // are skipped.
                var q = KitchenJson.JsNumber(JsonValue.Create(s[(sep + 1)..]));
                if (double.IsFinite(q) && q > 0) lm[s[..sep]] = new(q, "", false);
            }
        }
        // Defaults to 1 when "n" is missing or not a number.
        var n = o["n"] is JsonValue nv && nv.GetValueKind() == JsonValueKind.Number
            ? (int)KitchenJson.Dbl(nv) : 1;
        return new KitchenLedgerEntry(at, lm, n);
    }

    /// <summary>Always the {at,l:{…},n} shape. 300 cap: keep 300 most-recent by At.</summary>
    public string ToJson()
    {
        IEnumerable<KeyValuePair<string, KitchenLedgerEntry>> items = _m;
        // The cap applies only here, and the in-memory map keeps every entry. For equal At values,
        // the stable sort keeps map order.
        if (_m.Count > MaxEntries)
            items = _m.OrderByDescending(e => e.Value.At).Take(MaxEntries).ToList();
        var root = new JsonObject();
        foreach (var (k, e) in items) root[k] = EntryJson(e, withAt: true);
        return root.ToJsonString();
    }

    public static JsonObject EntryJson(KitchenLedgerEntry e, bool withAt)
    {
        var lj = new JsonObject();
        foreach (var (k, l) in e.L) lj[k] = l.ToJson();
        var o = new JsonObject();
        // Leaving out "at" produces only the "l" and "n" fields.
        if (withAt) o["at"] = e.At;
        o["l"] = lj;
        o["n"] = e.N;
        return o;
    }
}

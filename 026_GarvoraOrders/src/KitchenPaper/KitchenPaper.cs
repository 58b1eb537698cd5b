using System.Collections;
using System.Globalization;
using System.Text.Json.Nodes;
using static Garvora.Orders.KitchenPaper.KitchenJs;
using static Garvora.Orders.KitchenPaper.KitchenJson;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// JavaScript-style object map. In JS every plain object is a map, and an
/// integer-like key ("0", "12", …) enumerates BEFORE the other keys in
/// ascending numeric order; the legacy kitchen synced INGREDIENT NAMES as map
/// keys, so this ordering is load-bearing wherever a map is drained into a
/// table (inventory rows, ops, bill order — paper and screen must agree).
/// </summary>
public sealed class JsMap<TValue> : IEnumerable<KeyValuePair<string, TValue>>
{
    /// <summary>
    /// Ordinal comparer: keys differing only in case stay distinct. Assigning an existing key
    /// replaces its value in place, keeping its original position.
    /// </summary>
    private readonly OrderedDictionary<string, TValue> _d = new(StringComparer.Ordinal);

    public JsMap()
    {
    }

    /// <summary>
    /// With duplicate keys the last value wins, at the position where the key first appeared.
    /// </summary>
    public JsMap(IEnumerable<KeyValuePair<string, TValue>> items)
    {
        foreach (var (k, v) in items)
        {
            this[k] = v;
        }
    }

    public int Count => _d.Count;

    public TValue this[string key]
    {
        get => _d[key];
        set => _d[key] = value;
    }

    public bool TryGetValue(string key, out TValue value) => _d.TryGetValue(key, out value!);

    public bool ContainsKey(string key) => _d.ContainsKey(key);

    public bool Remove(string key) => _d.Remove(key);

    /// <summary>
    /// The copy has its own key order, but values are shared, not copied.
    /// </summary>
    public JsMap<TValue> Clone() => new(_d);

    public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator()
    {
        var ints = new List<KeyValuePair<string, TValue>>();
        var rest = new List<KeyValuePair<string, TValue>>();
        foreach (var kv in _d)
        {
            (IsArrayIndex(kv.Key) ? ints : rest).Add(kv);
        }

        // Keys that IsArrayIndex accepts sort as numbers, so "9" comes before "10". An ordinal
        // string sort would put "10" first.
        if (ints.Count > 1)
        {
            ints.Sort((a, b) => ulong.Parse(a.Key, CultureInfo.InvariantCulture)
                .CompareTo(ulong.Parse(b.Key, CultureInfo.InvariantCulture)));
        }

        foreach (var kv in ints)
        {
            yield return kv;
        }

        // Other keys keep insertion order and always follow every index-like key.
        foreach (var kv in rest)
        {
            yield return kv;
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// L[name] — one ledger line, sparse like legacy (q and nm always; the
/// undo flag only when present).
/// </summary>
public sealed record KitchenLedgerLine(double Q, string Nm, bool U = false)
{
    public JsonObject ToJson()
    {
        var n = new JsonObject { ["q"] = KitchenJson.Num(Q), ["nm"] = Nm };
        // A false undo flag is left off the wire, not written as 0.
        if (U) n["u"] = 1;
        return n;
    }
}

/// <summary>
/// E[] — one stock record: a timestamp, its ledger lines and a count. L keeps
/// JS map key order (int-like names first, ascending) for paper determinism.
/// </summary>
public sealed record KitchenLedgerEntry(long At, JsMap<KitchenLedgerLine> L, int N)
{
}

/// <summary>
/// One element of an order op's IT[] — fields in legacy literal order id, q,
/// nm; a js-undone op carries its element u:1. A null or empty Nm is left
/// off the wire.
/// </summary>
public sealed record KitchenCanonLine(string Id, double Q, string? Nm = null, bool U = false)
{
    public JsonObject ToJson()
    {
        var n = new JsonObject { ["id"] = Id, ["q"] = KitchenJson.Num(Q) };
        // An empty name is dropped the same as null.
        if (!string.IsNullOrEmpty(Nm)) n["nm"] = Nm;
        if (U) n["u"] = 1;
        return n;
    }
}

/// <summary>
/// One op of an orders day file. OpId is not a wire field — it carries the
/// source op's full uuid.
/// </summary>
public sealed record KitchenCanonOp(string OpId, string By, double N)
{
}

/// <summary>
/// O.¤[] — one orders day file, typed. Every other key of the source object
/// is a pass-through raw node that ToJson emits back unchanged. Ops/OpsRaw
/// are parallel. ToJson builds fresh nodes from the raw object plus n, and
/// each op's and line's raw clone — DeepClone only to a fresh node, never
/// JsonNode.Parse.
/// </summary>
public sealed record KitchenCanonEntry(
    double N,
    string At,
    string By,
    string? OpId,
    IReadOnlyList<KitchenCanonOp> Ops,
    IReadOnlyList<JsonObject> OpsRaw,
    IReadOnlyList<JsonObject> L,
    JsonObject Raw)
{
    public JsonObject ToJson()
    {
        // Cloning leaves Raw unchanged, so repeated calls give identical output. Any "n", "ops" or
        // "l" in Raw is overwritten below.
        var n = (JsonObject)Raw.DeepClone();
        n["n"] = KitchenJson.Num(N);
        n["ops"] = new JsonArray(OpsRaw.Select(x => (JsonNode?)x.DeepClone()).ToArray());
        n["l"] = new JsonArray(L.Select(x => (JsonNode?)x.DeepClone()).ToArray());
        return n;
    }
}

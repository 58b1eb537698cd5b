namespace Garvora.Tsd.Receiving;

/// <summary>Ordered quantities keyed by an order-stable key (insertion-ordered).</summary>
/// <remarks>
/// The planned composition of a purchase order: a dictionary read by key (range lookups,
/// seed of scan sessions), and the order of document lines for per-line printing.
/// Additions keep their first-encountered position. Raw order lines with one
/// ProductId/UnknownCode are summed by a constructor caller, not by the indexer
/// silently (an extra line must widen accounting, not disappear into a sum).
/// </remarks>
public sealed class OrderedQty : IReadOnlyDictionary<string, double>
{
    private readonly List<string> _order = new();
    private readonly Dictionary<string, double> _map = new(StringComparer.Ordinal);

    public OrderedQty() { }

    /// <summary>Seeds from <c>(ProductId, Qty)</c> pairs (a null source is treated as empty).</summary>
    public OrderedQty(IEnumerable<KeyValuePair<string, double>> from)
    {
        // A repeated key in the source replaces the earlier quantity rather than adding to it, so
        // callers must sum duplicate lines before passing them in.
        foreach (var (key, qty) in from ?? [])
            this[key] = qty;
    }

    /// <summary>Reading set and replacement (an unknown key throws).</summary>
    public double this[string key]
    {
        // Unlike Get, this throws KeyNotFoundException for a key never set.
        get => _map[key];
        set
        {
            // Only a key's first assignment records its position; re-setting an existing key
            // replaces the quantity but leaves its place in document order unchanged.
            if (!_map.ContainsKey(key)) _order.Add(key);
            _map[key] = value;
        }
    }

    /// <summary>Reading with a default of 0 (an absent key is "not ordered").</summary>
    public double Get(string key) => _map.GetValueOrDefault(key);

    public IEnumerable<string> Keys => _order;
    /// <summary>
    /// Values, Keys and enumeration all follow _order, so they list the same keys in document
    /// order; _map alone would give no order.
    /// </summary>
    public IEnumerable<double> Values => _order.Select(k => _map[k]);
    public int Count => _order.Count;
    public bool ContainsKey(string key) => _map.ContainsKey(key);
    public bool TryGetValue(string key, out double value) => _map.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<string, double>> GetEnumerator()
        => _order.Select(k => new KeyValuePair<string, double>(k, _map[k])).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

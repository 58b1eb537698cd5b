/*
 * Holds in-memory copies of product and stock snapshots, one per scope string, filled by applying
 * snapshot pages and queried through lookup methods. A single lock guards the scope dictionary and
 * every copy inside it, so readers never see an Apply that is only half done. Reads return fresh
 * lists, or null, zero or an empty list when the scope has no copy.
 */
namespace Garvora.Tsd;

public sealed class MemorySnapshotStore : ISnapshotStore
{
    readonly object _lock = new();
    readonly Dictionary<string, Copy> _copies = [];

    public string? Rev(string scope)
    {
        lock (_lock) return _copies.GetValueOrDefault(scope)?.Meta?.Rev;
    }

    public void Apply(string scope, TsdSnapshotPage page, long nowMs)
    {
        lock (_lock)
        {
            // A full page, or a scope seen for the first time, starts from an empty copy. Any
            // other page merges into the existing copy.
            if (page.Full || !_copies.TryGetValue(scope, out var c)) { c = new(); _copies[scope] = c; }
            if (page.BucketList.Count > 0)
            {
                var drop = page.BucketList.ToHashSet();
                // Products in the listed buckets are removed before the page's products are added,
                // so the page replaces those buckets. The ids are copied with ToList first because
                // removing from a dictionary while enumerating it throws.
                foreach (var id in c.Products.Values.Where(p => drop.Contains(p.Bucket)).Select(p => p.Id).ToList())
                    c.Products.Remove(id);
            }
            foreach (var p in page.ProductList) c.Products[p.Id] = p;
            // StockFull clears only stock rows; products are kept.
            if (page.StockFull) c.Stock.Clear();
            foreach (var r in page.StockList) c.Stock[r.ProductId] = r;
            var prev = c.Meta;
            // Warehouse, lots and cells keep their previous values when the page leaves them null.
            // This only happens on merged pages, since after a full page prev is null. Rev,
            // settings and menu always come from this page.
            c.Meta = new SnapshotMeta(scope, page.Rev, page.Warehouse ?? prev?.Warehouse, TsdSettings.FromJson(page.SettingsJson), TsdServerAvailability.ParseMenu(page.OperationsJson), nowMs, page.GeneratedAt, page.LotsJson ?? prev?.LotsJson, page.CellsJson ?? prev?.CellsJson);
        }
    }

    public SnapshotMeta? Meta(string scope)
    {
        lock (_lock) return _copies.GetValueOrDefault(scope)?.Meta;
    }

    public IReadOnlyList<TsdProduct> ProductsByCodes(string scope, IEnumerable<string> codes)
    {
        // Barcodes match exactly and case-sensitively; the set is built before taking the lock.
        var set = codes.ToHashSet(StringComparer.Ordinal);
        lock (_lock) return _copies.GetValueOrDefault(scope)?.Products.Values
            .Where(p => p.Barcodes.Any(set.Contains))
            .OrderBy(p => p.Id, StringComparer.Ordinal)
            .ToList()
            ?? [];
    }

    public TsdProduct? ProductByPlu(string scope, string plu)
    {
        // When several products share a PLU, the result follows dictionary enumeration order.
        lock (_lock) return _copies.GetValueOrDefault(scope)?.Products.Values.FirstOrDefault(p => p.Plu == plu);
    }

    public TsdProduct? Product(string scope, string id)
    {
        lock (_lock) return _copies.GetValueOrDefault(scope)?.Products.GetValueOrDefault(id);
    }

    public double? Stock(string scope, string productId)
    {
        lock (_lock) return _copies.GetValueOrDefault(scope)?.Stock.GetValueOrDefault(productId)?.Qty;
    }

    public int ProductCount(string scope)
    {
        lock (_lock) return _copies.GetValueOrDefault(scope)?.Products.Count ?? 0;
    }

    public IReadOnlyList<TsdProduct> Products(string scope)
    {
        lock (_lock) return _copies.GetValueOrDefault(scope)?.Products.Values
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .ThenBy(p => p.Id, StringComparer.Ordinal)
            .ToList()
            ?? [];
    }

    public IReadOnlyList<TsdStockRow> StockRows(string scope)
    {
        lock (_lock) return _copies.GetValueOrDefault(scope)?.Stock.Values.ToList() ?? [];
    }

    public IReadOnlyList<TsdProduct> SearchByName(string scope, string query, int limit = 30)
    {
        // Matching ignores case by lowercasing both the query and the names. Sorting happens
        // before Take, so the first limit names in ordinal order are kept.
        var q = query.Trim().ToLowerInvariant();
        if (q.Length == 0) return Array.Empty<TsdProduct>();
        lock (_lock) return _copies.GetValueOrDefault(scope)?.Products.Values
            .Where(p => p.Name.ToLowerInvariant().Contains(q, StringComparison.Ordinal))
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .Take(limit)
            .ToList()
            ?? [];
    }

    public void PurgeExcept(string keepPrefix)
    {
        lock (_lock)
            foreach (var k in _copies.Keys.Where(k => !k.StartsWith(keepPrefix, StringComparison.Ordinal)).ToList())
                _copies.Remove(k);
    }

    /// <summary>
    /// Holds one scope's data: products keyed by Id and stock rows keyed by ProductId.
    /// </summary>
    sealed class Copy
    {
        public SnapshotMeta? Meta;
        public readonly Dictionary<string, TsdProduct> Products = new();
        public readonly Dictionary<string, TsdStockRow> Stock = new();
    }
}

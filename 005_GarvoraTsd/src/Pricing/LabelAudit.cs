using System.Text.Json.Nodes;

namespace Garvora.Tsd.Pricing;

/// <summary>
/// Garvora.Tsd.LabelAudit<br/>
/// Label checks, kept per the product they accounted for. Pure.
/// </summary>
public static class LabelAudit
{
    /// <summary>The newest entry per product (by <c>atMs</c>, then <c>LineOpId</c>;
    /// newest first), skipping every <c>LineOpId</c> in <paramref name="rejected"/>.</summary>
    public static IReadOnlyList<AuditEntry> Latest(IEnumerable<AuditEntry> entries, IReadOnlySet<string>? rejected = null)
    {
        var order = new List<string>();
        var map = new Dictionary<string, AuditEntry>(StringComparer.Ordinal);
        // Sorting oldest first lets a later entry overwrite an earlier one for the same product;
        // ties on atMs fall to ordinal LineOpId, so the winner does not depend on input order.
        foreach (var e in entries.OrderBy(x => x.AtMs).ThenBy(x => x.LineOpId, StringComparer.Ordinal))
        {
            // A rejected entry is dropped before it can displace an older valid one for the same
            // product.
            if (rejected is not null && rejected.Contains(e.LineOpId)) continue;
            // Removing before re-adding moves the product to the end, so order tracks each
            // product's newest surviving check, e.g. A@1, B@2, A@3 yields A, B.
            order.Remove(e.ProductId);
            map[e.ProductId] = e;
            order.Add(e.ProductId);
        }
        return order.AsEnumerable().Reverse().Select(id => map[id]).ToList();
    }

    /// <summary>The entries flagged as a mismatch.</summary>
    public static IReadOnlyList<AuditEntry> Mismatches(IEnumerable<AuditEntry> entries)
        => entries.Where(e => e.Mismatch).ToList();
}

/// <summary>
/// Garvora.Tsd.LaterLabel<br/>
/// One product queued to be labelled later. Once per product.
/// </summary>
public sealed record LaterLabel(
    string ProductId, string Name, string Unit, string? Barcode, long? PriceMinor, long AddedAtMs)
{
    public JsonObject ToJson() => TsdJson.Obj(
        ("productId", ProductId), ("name", Name), ("unit", Unit),
        ("barcode", Barcode), ("priceMinor", PriceMinor), ("addedAtMs", AddedAtMs));

    public static LaterLabel? Parse(JsonObject o)
    {
        var id = TsdJson.Str(o, "productId");
        // Without a productId the entry cannot be keyed, so it yields null and ParseAll drops it.
        return id is null ? null
            : new LaterLabel(id, TsdJson.Str(o, "name") ?? "", TsdJson.Str(o, "unit") ?? "pcs",
                TsdJson.Str(o, "barcode"), TsdJson.Long(o, "priceMinor"), TsdJson.Long(o, "addedAtMs") ?? 0);
    }

    /// <summary>Arrival order, one per product, the choice recorded afresh most recent.</summary>
    public static IReadOnlyList<LaterLabel> Merge(IEnumerable<LaterLabel> queue, IEnumerable<LaterLabel> add)
    {
        var q = queue.ToList();
        foreach (var l in add)
        {
            // Dropping any queued copy first puts a re-added product at the end, as the newest
            // choice.
            q.RemoveAll(x => x.ProductId == l.ProductId);
            q.Add(l);
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var keep = new List<LaterLabel>();
        // Scanning backwards keeps the last occurrence of each product, which also collapses
        // duplicates already present in the queue or within one batch.
        for (var i = q.Count - 1; i >= 0; --i)
            if (seen.Add(q[i].ProductId)) keep.Insert(0, q[i]);
        return keep;
    }

    public static IReadOnlyList<LaterLabel> ParseAll(JsonArray? a)
        => (a ?? []).Select(n => Parse((n as JsonObject)!)).OfType<LaterLabel>().ToList();
}

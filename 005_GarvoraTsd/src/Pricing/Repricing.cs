using System.Text.Json.Nodes;
using Garvora.Scan;

namespace Garvora.Tsd.Pricing
{
    /// <summary>One price override: the offline op (<see cref="LineOpId"/> is its id) and the picked item's
    /// own data (priced items need no in-app snapshot). <see cref="ToMinor"/> is what the desk's reprice
    /// writes; null is a touched-but-unpriced line (shown for visibility, no write). Carried per pending
    /// line, persisted in the pack, reported on the session report. AtMs is the ISSUING clock.</summary>
    public sealed record RepricingEntry(string LineOpId, string ProductId, string Name, string Unit,
        string? Barcode, double? FromPrice, long? ToMinor, bool Overridden = false, long AtMs = 0)
    {
        /// <summary>
        /// Null FromPrice and ToMinor are written through, and Parse reads them back as null, so an
        /// unpriced line survives a round trip.
        /// </summary>
        public JsonObject ToJson() => TsdJson.Obj(("lineOpId", LineOpId), ("productId", ProductId),
            ("name", Name), ("unit", Unit), ("barcode", Barcode),
            ("fromPrice", FromPrice == null ? null : TsdJson.Number(FromPrice.Value)),
            ("toMinor", ToMinor), ("overridden", Overridden), ("atMs", AtMs));

        public static RepricingEntry? Parse(JsonObject o)
        {
            var opId = TsdJson.Str(o, "lineOpId");
            var pid = TsdJson.Str(o, "productId");
            // Entries without both ids are dropped: the op id drives rejection and ordering, and
            // the product id is the fold key. Other missing fields default to "", "pcs", false or
            // 0.
            if (opId == null || pid == null) return null;
            return new RepricingEntry(opId, pid, TsdJson.Str(o, "name") ?? "", TsdJson.Str(o, "unit") ?? "pcs",
                TsdJson.Str(o, "barcode"), TsdJson.Num(o, "fromPrice"), TsdJson.Long(o, "toMinor"),
                TsdJson.Bool(o, "overridden") ?? false, TsdJson.Long(o, "atMs") ?? 0);
        }
    }

    /// <summary>One product's EFFECTIVE price in a pack, folded from its overrides (the offline price-chain
    /// rule, final price only): create carries FromPrice, the last override wins ToMinor, and an unpriced
    /// override drops the product. Identity is the PRODUCT — one shelf per product per session.
    /// FromPrice is the ORIGINAL price, frozen across all later overrides — the one record
    /// of what the shelf had.</summary>
    public sealed record RepricedItem(string ProductId, string Name, string Unit, string? Barcode,
        double? FromPrice, long ToMinor, bool Overridden, IReadOnlyList<string> LineOpIds);

    /// <summary>The effective price set — for the IN-APP reprice: adopt on THIS desk with no desk-to-desk
    /// hop. One folder serves every caller: a whole pack, a session's packs, a
    /// selection. The product's ORIGINAL price (FromPrice) is carried through the fold — overrides stack,
    /// and the desk must know what the shelf HAD, not the last set price.</summary>
    public static class Repricing
    {
        /// <param name="rejected">Op ids the desk already rejected.</param>
        public static IReadOnlyList<RepricedItem> Effective(IEnumerable<RepricingEntry> entries,
            IReadOnlySet<string>? rejected = null)
        {
            var order = new List<string>();
            var map = new Dictionary<string, RepricedItem>(StringComparer.Ordinal);
            // Sorting by the issuing clock, with the op id as an ordinal tie-break, makes "last
            // wins" deterministic for equal AtMs, whatever order the caller supplies.
            foreach (var e in entries.OrderBy(x => x.AtMs).ThenBy(x => x.LineOpId, StringComparer.Ordinal))
            {
                // Rejected ops are skipped before the fold, so they neither supersede an earlier
                // price nor appear in LineOpIds.
                if (rejected != null && rejected.Contains(e.LineOpId)) continue;
                // Re-issue: a new op supersedes the same product's earlier one — dropped, never
                // summed (a price isn't additive).
                if (map.TryGetValue(e.ProductId, out var prev)) { map.Remove(e.ProductId); order.Remove(e.ProductId); }
                // An unpriced entry has already removed any earlier price for its product, so a
                // later unpriced override drops the product from the result rather than leaving
                // the old price in place.
                if (e.ToMinor is not { } minor) continue; // untouched / unpriced / unset: no price to write
                // FromPrice comes from the first surviving entry and passes through every later
                // override; an entry's own FromPrice is used only when nothing is kept for the
                // product. Example: 100 → 120 → 90 yields FromPrice 100, ToMinor 90.
                map[e.ProductId] = new RepricedItem(e.ProductId, e.Name, e.Unit, e.Barcode,
                    prev?.FromPrice ?? e.FromPrice, minor,
                    e.Overridden, prev?.LineOpIds.Concat(new[] { e.LineOpId }).ToArray() ?? [e.LineOpId]);
                order.Add(e.ProductId);
            }
            // order holds products in first-kept-to-last-kept sequence, so reversing it lists the
            // most recently priced product first. Every id in order has a map entry, because both
            // are removed and added together.
            return order.AsEnumerable().Reverse().Select(id => map[id]).ToList();
        }

        /// <summary>Does this item actually change the price? (Same → no-op, in-app and in a pack.)</summary>
        public static bool Changes(RepricedItem i) =>
            !PriceMath.Same(i.FromPrice, PriceMath.FromMinor(i.ToMinor));
    }

    /// <summary>Express mode's audit rows: each priced row's pick/scan reading against the read SYSTEM
    /// price, whether or not the operator overrode. Full history; no per-product fold here.</summary>
    public sealed record AuditEntry(string LineOpId, string ProductId, string Name, string Unit,
        string? Barcode, double? SystemPrice, long ShelfMinor, long AtMs)
    {
        /// <summary>No system price, or the shelf reading differs from it.</summary>
        public bool Mismatch =>
            SystemPrice == null || !PriceMath.Same(SystemPrice, PriceMath.FromMinor(ShelfMinor));

        public JsonObject ToJson() => TsdJson.Obj(("lineOpId", LineOpId), ("productId", ProductId),
            ("name", Name), ("unit", Unit), ("barcode", Barcode),
            ("systemPrice", SystemPrice == null ? null : TsdJson.Number(SystemPrice.Value)),
            ("shelfMinor", ShelfMinor), ("atMs", AtMs));

        public static AuditEntry? Parse(JsonObject o)
        {
            var opId = TsdJson.Str(o, "lineOpId");
            var pid = TsdJson.Str(o, "productId");
            // Rows without a shelf reading are dropped, because Mismatch and the audit itself need
            // ShelfMinor. A missing systemPrice is kept as null and counts as a mismatch.
            if (opId == null || pid == null || TsdJson.Long(o, "shelfMinor") is not { } sm) return null;
            return new AuditEntry(opId, pid, TsdJson.Str(o, "name") ?? "", TsdJson.Str(o, "unit") ?? "pcs",
                TsdJson.Str(o, "barcode"), TsdJson.Num(o, "systemPrice"), sm, TsdJson.Long(o, "atMs") ?? 0);
        }
    }
}

using Garvora.Scan.Classify;

namespace Garvora.Tsd.Stocktake;

/// <summary>
/// Maps a classified scan onto what the stocktake does with it, working straight off the
/// local snapshot.
///
/// Deliberately thin wiring, not classification logic: GS1 boxes classify through
/// <see cref="BoxMath.Classify"/>, and product lookup goes through <see cref="CodeResolver"/>,
/// so a catalogue item is never misreported as a box.
/// </summary>
public sealed class StocktakeScan
{
    private readonly ISnapshotStore store;
    private readonly string scope;
    private readonly Func<IReadOnlyDictionary<string, StProduct>> catalog;

    public StocktakeScan(ISnapshotStore store, string scope, Func<IReadOnlyDictionary<string, StProduct>> catalog)
    {
        this.store = store; this.scope = scope; this.catalog = catalog;
    }

    /// <summary>The catalogue entry when present, the snapshot row otherwise.</summary>
    private StProduct St(TsdProduct p) => catalog().TryGetValue(p.Id, out var s) ? s : StProduct.Of(p);

    /// <summary>
    /// Products of this scope reachable under a barcode — distinct BY PRODUCT, not by row,
    /// so several rows of one product never read as a conflict.
    /// </summary>
    private List<TsdProduct> ByCode(string code) =>
        store.ProductsByCodes(scope, CodeResolver.BarcodeCandidates(code)).DistinctBy(p => p.Id).ToList();

    /// <summary>Resolve one GS1 BOX GTIN against this snapshot, or null when it does not
    /// identify a product (then the caller reports it unknown).</summary>
    private (StProduct Product, double? PerBox)? BoxByGtin(BoxCode.Gtin g)
    {
        // The code itself when this snapshot knows IT as a product.
        var own = ByCode(g.Gtin14);
        // Only an exact single match counts as the box's own product; zero or several matches fall
        // through to the inner-GTIN path.
        if (own.Count == 1)
        {
            var self = St(own[0]);
            // A unit-level code is one unit; otherwise the product's pack size, or 1 when the pack
            // size is unset.
            return (self, g.UnitLevel ? 1 : self.PackSize ?? 1);
        }

        // Otherwise a box linked by its unit's code: counts as one pack of that product.
        if (g.UnitLevel || g.InnerGtin is null) return null;
        // Reached only for a non-unit box that names an inner GTIN; an unknown or ambiguous inner
        // code yields null.
        var byInner = ByCode(g.InnerGtin);
        if (byInner.Count != 1) return null;
        var prod = St(byInner[0]);
        // PerBox may stay null here when the product has no pack size, unlike the own-code path
        // which falls back to 1.
        return (prod, prod.PackSize);
    }

    /// <summary>Resolve a (non-box) code to exactly one product, or null when unknown/ambiguous.</summary>
    private StProduct? ByGtin(string gtin)
    {
        var all = ByCode(gtin);
        return all.Count == 1 ? St(all[0]) : null;
    }

    /// <summary>Single-scan mapping (auto mode): one code → added. SSCC takes <c>current</c>; a box
    /// identifies its own product.</summary>
    public StScan Single(ScanClass c, StProduct? current)
    {
        // SSCC: one pack of the current product, carrying the SSCC.
        if (c.Kind == ScanKind.DataMatrix)
        {
            // The SSCC field wins; the raw code stands in when classification left it empty.
            var sscc = c.Sscc ?? c.Code;
            // Without a current product the SSCC cannot be attributed, so the caller is asked for
            // one instead of counting.
            return current is null ? new StScan.SsccNeedsProduct() : new StScan.Item(current, current.PackSize, null, 1, sscc);
        }

        // A packed carton/pallet code carries its product's GTIN with its quantity —
        // the product is the GTIN, the figure the count.
        if (c.ContentGtin is { } contentGtin && c.Count is { } cn && cn > 0)
        {
            // An unresolvable content GTIN does not stop here; resolution continues through the
            // resolver below.
            if (ByGtin(contentGtin) is { } packed)
                return new StScan.Item(packed, cn, null, 1, null);
        }

        switch (CodeResolver.Resolve(store, scope, c))
        {
            case CodeMatch.Product p:
                // A marking code is exactly one unit, never a pack count.
                return new StScan.Item(St(p.Item), p.MarkingCode is not null ? 1 : p.Qty, p.MarkingCode, null, null);
            case CodeMatch.Ambiguous a:
                return new StScan.Ambiguous(a.Products.Select(x => x.Name).ToList());
            case CodeMatch.Label l:
                return new StScan.Label(l.Scan); // a printer label: its own outcome, never Unknown
            case CodeMatch.Unknown u:
                // Not a catalogue code — but a GS1 BOX may still identify a product:
                // classify it and resolve the product by its GTIN.
                if (BoxMath.Classify(c.Code, ScanWire.Wire(c.Kind), c.Sscc, c.Gtin, c.ContentGtin, c.Count) is BoxCode.Gtin bx
                    && !bx.UnitLevel
                    && BoxByGtin(bx) is var (product, perBox))
                    return new StScan.Item(product, perBox, null, 1, null);
                // Reached when the code is not a non-unit GS1 box or that box's GTIN resolves to
                // no single product.
                return new StScan.Unknown(u.Code);
        }

        // Any match kind not handled above ends as invalid.
        return new StScan.Invalid();
    }

    /// <summary>
    /// Tally mode (manual): fold raw buffered barcodes into the finished box count off the
    /// snapshot. SSCCs need a product, so those on an empty screen are only counted as odd.
    /// </summary>
    public BoxResult Tally(IReadOnlyList<ScanClass> codes, StProduct? current)
    {
        var acc = new Dictionary<string, Acc>(StringComparer.Ordinal);
        var order = new List<string>();

        void Add(StProduct p, double? per, string? sscc = null, string? mark = null)
        {
            // First sight of a product fixes its place in the output order; later scans only add
            // to its totals.
            if (!acc.TryGetValue(p.Id, out var a)) { acc[p.Id] = a = new Acc(p); order.Add(p.Id); }
            a.Boxes++; a.Per.Add(per);
            // Qty turns null once any scan has no per-box quantity and stays null, e.g. 6 + 6 =
            // 12, but 6 + null = null.
            a.Qty = a.Qty is { } q && per is { } pq ? q + pq : null;
            if (sscc is not null) a.Ssccs.Add(sscc);
            if (mark is not null) a.Marks.Add(mark);
        }

        var unknown = new List<string>();
        var oddSscc = 0;
        // Prefixes keep an SSCC and a marking code with the same text from deduplicating each
        // other.
        var seen = new HashSet<string>(StringComparer.Ordinal); // identical code counts ONCE per submit
        foreach (var c in codes)
        {
            switch (c.Kind)
            {
            case ScanKind.DataMatrix:
                {
                    var sscc = c.Sscc ?? c.Code;
                    if (seen.Add("sscc:" + sscc))
                        if (current is not null) Add(current, current.PackSize, sscc); else oddSscc++;
                    break;
                }
            case ScanKind.Marking: // unit mark → one unit of its product, the mark travels
                if (seen.Add("km:" + c.Code))
                    if (CodeResolver.Resolve(store, scope, c) is CodeMatch.Product p)
                        Add(St(p.Item), 1, mark: p.MarkingCode ?? c.Code);
                    else unknown.Add(c.Code);
                break;
            default:
                {
                    var res = Single(c, current);
                    // A missing quantity counts as 1 only when no pack count came with the item;
                    // otherwise the per-box figure stays unknown.
                    if (res is StScan.Item it) Add(it.Product, it.Qty ?? (it.Packs is null ? 1 : default(double?)));
                    else if (res is StScan.Unknown u) unknown.Add(u.Code);
                    else unknown.Add(c.Code);
                    break;
                }
            }
        }

        var tallies = order.Select(id => acc[id]).Select(a => new BoxTally(
            a.Product.Id, a.Boxes, a.Per.Count == 1 ? a.Per.First() : null,
            a.Qty is { } q ? StocktakeMath.Round6(q) : null,
            a.Ssccs.ToList())).ToList();
        var marks = order.Select(id => acc[id]).Where(a => a.Marks.Count > 0)
            .ToDictionary(a => a.Product.Id, a => (IReadOnlyList<string>)a.Marks.ToList(), StringComparer.Ordinal);

        return new BoxResult(tallies, unknown, oddSscc, marks);
    }

    private sealed class Acc
    {
        public StProduct Product { get; }
        public int Boxes;
        /// <summary>
        /// Starts at 0, not null, so the first known quantity is summed rather than lost.
        /// </summary>
        public double? Qty = 0;
        public readonly HashSet<double?> Per = new();
        public readonly List<string> Ssccs = new();
        public readonly List<string> Marks = new();
        public Acc(StProduct product) => Product = product;
    }
}

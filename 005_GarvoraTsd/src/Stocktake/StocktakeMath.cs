using System.Text.Json; using System.Text.Json.Nodes;
using Garvora.Core; using Garvora.Sync;

namespace Garvora.Tsd.Stocktake;

/// <summary>The inventory event projection — which events count.</summary>
public static class StocktakeMath
{
    public const string RuleSumZones    = "sum-zones";
    public const string RuleLastRecount = "last-recount";
    public static long Time(string? at) => Batches.LotDates.ParseInstant(at) ?? 0;
    /// <summary>
    /// Strips float noise before values are compared or stored, e.g. 0.1 + 0.2 gives 0.3, not
    /// 0.30000000000000004.
    /// </summary>
    public static double Round6(double v) => Math.Round(v * 1e6, MidpointRounding.AwayFromZero) / 1e6;

    /// <summary>
    /// Ties on time are broken by OpId, so the fold order never depends on input order. Events
    /// whose At does not parse get time 0 and sort first.
    /// </summary>
    static IEnumerable<StEvent> Sorted(IEnumerable<StEvent> ev) => ev.OrderBy(e => Time(e.At)).ThenBy(e => e.OpId, StringComparer.Ordinal);

    /// <summary>Dedupe by opId — a real event beats its pending copy; first-occurrence order kept.</summary>
    public static IReadOnlyList<StEvent> Dedupe(IEnumerable<StEvent> events)
    {
        var order = new List<string>();
        var map = new Dictionary<string, StEvent>(StringComparer.Ordinal);
        foreach (var e in events)
        {
            // The first copy of an OpId fixes its position. A later non-pending copy replaces a
            // pending one, and any other duplicate is dropped.
            if (!map.TryGetValue(e.OpId, out var hit)) { order.Add(e.OpId); map[e.OpId] = e; }
            else if (hit.Pending && !e.Pending) map[e.OpId] = e;
        }
        return order.Select(i => map[i]).ToList();
    }

    static List<((string, string, string), List<StEvent>)> Groups(IEnumerable<StEvent> events, string rule)
    {
        bool last = rule == RuleLastRecount;
        var keys = new List<(string, string, string)>();
        var map = new Dictionary<(string, string, string), List<StEvent>>();
        foreach (var e in Dedupe(events))
        {
            if (e.ProductId == null) continue;                      // unknown codes never count to a product
            // Under last-recount the zone is left out of the key, so every zone of a cell folds
            // together and the latest set wins. Under sum-zones each zone folds on its own and
            // Counted adds the zones up.
            var k = (e.ProductId, e.Cell ?? "", last ? "" : (e.Zone ?? ""));
            if (!map.TryGetValue(k, out var l)) { map[k] = l = new List<StEvent>(); keys.Add(k); }
            l.Add(e);
        }
        return keys.Select(k => (k, map[k])).ToList();
    }

    /// <summary>Fold one group in time order: a `set` overwrites the quantity and takes its baseRev;
    /// relative adds after it are summed.  No `set` → plain add-sum, no baseRev.</summary>
    static (double Qty, string? BaseRev) Fold(IEnumerable<StEvent> ev)
    {
        double qty = 0; string? baseRev = null;
        foreach (var e in Sorted(ev))
        {
            // A set always replaces baseRev, even with null, so an earlier set's baseRev is lost.
            if (e.Set is double s) { qty = s; baseRev = e.BaseRev; }
            else if (e.Add is double a) qty += a;
        }
        return (qty, baseRev);
    }

    /// <summary>Aggregate to (product, cell) counts, summed across zones.  Qty is in the ENTERED unit.</summary>
    public static IReadOnlyList<StCounted> Counted(IEnumerable<StEvent> events, string rule)
    {
        var order = new List<(string, string)>();
        var output = new Dictionary<(string, string), StCounted>();
        foreach (var (k, ev) in Groups(events, rule))
        {
            var (qty, baseRev) = Fold(ev);
            var id = (k.Item1, k.Item2);
            // An empty cell key stands for no cell and is turned back into null.
            if (!output.TryGetValue(id, out var cur)) { cur = new StCounted(k.Item1, k.Item2.Length == 0 ? null : k.Item2, 0, Array.Empty<string>()); order.Add(id); }
            output[id] = cur with
            {
                Qty = Round6(cur.Qty + qty),
                BaseRevs = baseRev != null && !cur.BaseRevs.Contains(baseRev) ? cur.BaseRevs.Append(baseRev).ToList() : cur.BaseRevs
            };
        }
        // BaseRevs are sorted ordinally, so the output does not depend on the order the events
        // arrived in.
        return order.Select(id => output[id] with { BaseRevs = output[id].BaseRevs.OrderBy(x => x, StringComparer.Ordinal).ToList() })
                    .OrderBy(c => c.ProductId, StringComparer.Ordinal).ThenBy(c => c.Cell ?? "", StringComparer.Ordinal).ToList();
    }

    /// <summary>Counted entered-unit quantity per product, summed across zones and cells.</summary>
    public static IReadOnlyDictionary<string, double> ByProduct(IEnumerable<StCounted> counted)
    {
        var byProduct = new Dictionary<string, double>(StringComparer.Ordinal);
        // Summing the already rounded per-cell values, then rounding again, keeps totals like 1.1
        // + 2.2 at 3.3.
        foreach (var c in counted) byProduct[c.ProductId] = Round6(byProduct.GetValueOrDefault(c.ProductId) + c.Qty);
        return byProduct;
    }

    /// <summary>Every distinct counted slot.  Selection filtering is the caller's;
    /// this only normalises + sorts.</summary>
    public static IReadOnlyList<StSlot> Slots(IEnumerable<StEvent> events, string rule) =>
        Groups(events, rule)
            .Select(g => { var (qty, _) = Fold(g.Item2);
                // The last value is the number of deduplicated events in the slot, not a quantity.
                return new StSlot(g.Item1.Item1, g.Item1.Item2.Length == 0 ? null : g.Item1.Item2,
                    g.Item1.Item3.Length == 0 ? null : g.Item1.Item3, Round6(qty), g.Item2.Where(e => e.Sub != null).Select(e => e.Sub!).ToHashSet(StringComparer.Ordinal), g.Item2.Count); })
            .OrderBy(s => s.ProductId, StringComparer.Ordinal).ThenBy(s => s.Cell ?? "", StringComparer.Ordinal).ThenBy(s => s.Zone ?? "", StringComparer.Ordinal)
            .ToList();

    /// <summary>Does an event already exist on this known slot?
    /// Cell/zone match with the legacy '' = none normalisation.</summary>
    public static bool SlotKnown(IEnumerable<StEvent> events, string rule, string productId, string? cell, string? zone)
    {
        bool last = rule == RuleLastRecount;
        // Uses the same key as Groups: zone is ignored under last-recount, and null and "" count
        // as equal.
        return Dedupe(events).Any(e => e.ProductId == productId && (e.Cell ?? "") == (cell ?? "")
            && (last || (e.Zone ?? "") == (zone ?? "")));
    }

    /// <summary>Per-unknown-code tally of the added quantities; codes whose total is zero are
    /// left out.  Summed across the whole basket.</summary>
    public static IReadOnlyDictionary<string, double> UnknownCodes(IEnumerable<StEvent> events)
    {
        var byCode = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var e in Dedupe(events))
            if (e.ProductId == null && e.UnknownCode is string code) byCode[code] = byCode.GetValueOrDefault(code) + (e.Add ?? 0);
        // Codes whose adds cancel out, e.g. +3 then −3, round to 0 and are dropped.
        return byCode.Select(kv => (kv.Key, Round6(kv.Value))).Where(x => Math.Abs(x.Item2) > 1e-9)
                     .ToDictionary(x => x.Item1, x => x.Item2, StringComparer.Ordinal);
    }
}

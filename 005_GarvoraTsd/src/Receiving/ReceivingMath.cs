/*
 * Computes receiving progress: MergedPlan sums order plans, Fact adds not-yet-applied local lines
 * to server totals, WithSubstitutes moves ordered quantities onto received-as products, and
 * Progress turns plan and fact into status rows with totals. Keys starting with '?' are unknown
 * scanned codes rather than product ids. Sums pass through Round6 so repeated additions stay
 * comparable under Eps. OrderOutcomes compares open orders before and after an operation to label
 * each order.
 */
using System.Globalization;
using Garvora.Scan.Classify;

namespace Garvora.Tsd.Receiving;

/// <summary>Чистая арифметика и классификация для приёмки: план, факт (серверные агрегаты плюс
/// неподтверждённые локальные строки) и сводка по позициям.</summary>
public static class ReceivingMath {
    /// <summary>
    /// Tolerance for every quantity comparison here, absorbing floating-point drift left after
    /// rounding.
    /// </summary>
    private const Double Eps = 1e-09;

    /// <summary>
    /// Keeps the last six characters, e.g. "ABCDEFGH" gives "#CDEFGH"; ids of six or fewer
    /// characters are kept whole.
    /// </summary>
    public static String ShortNo(String orderId) {
        if (orderId.Length <= 6) return "#" + orderId;
        return "#" + orderId[^6..];
    }

    public static IReadOnlyList<PoOrderOutcome> OrderOutcomes(
        IReadOnlyList<String> orderIds,
        IEnumerable<PurchaseOrderBasis> before,
        IEnumerable<PurchaseOrderBasis> openAfter) {
        // Duplicate ids keep their first occurrence.
        var was = before.GroupBy(o => o.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var now = openAfter.GroupBy(o => o.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        return orderIds.Select(id => {
            PurchaseOrderBasis after;
            // An order no longer among the open ones is treated as fully received.
            if (!now.TryGetValue(id, out after))
                return new PoOrderOutcome(id, ShortNo(id), "received");
            PurchaseOrderBasis old;
            // "unchanged" needs the order in the earlier list with equal outstanding quantity and
            // equal lines left; an order absent from that list counts as "partial".
            var excess = was.TryGetValue(id, out old) && Math.Abs(OutstandingQty(old) - OutstandingQty(after)) < Eps && old.LinesLeft == after.LinesLeft;
            return new PoOrderOutcome(id, ShortNo(id), excess ? "unchanged" : "partial");
        }).ToList();
    }

    /// <summary>
    /// Rounds to six decimals with midpoint away from zero, e.g. 0.1 + 0.2 = 0.30000000000000004
    /// becomes 0.3.
    /// </summary>
    public static Double Round6(Double n) => Math.Round(n * 1e6, MidpointRounding.AwayFromZero) / 1e6;

    /// <summary>Фактические количества ЗАКАЗА = серверный агрегат плюс ещё не учтённые сервером локальные
    /// записи — ДЕЛЬТОЙ; отклонённые записи не считаются.</summary>
    public static OrderedQty Fact(IReadOnlyDictionary<String, Double> serverTotals,
        IEnumerable<TsdLocalLine> local, IReadOnlySet<String> appliedOnServer) {
        var fact = new OrderedQty(serverTotals);
        foreach (var l in local) {
            if (l.State == "rejected") continue;
            // The applied-on-server check runs only when server totals exist; otherwise every
            // non-rejected local line is added.
            if (serverTotals != null && appliedOnServer.Contains(l.LineOpId)) continue;
            // Lines without a product are keyed as "?" plus the scanned code, e.g. "?4601".
            var key = l.ProductId ?? "?" + l.UnknownCode;
            fact[key] = Round6(fact.Get(key) + l.QtyDelta);
        }
        return fact;
    }

    public static OrderedQty MergedPlan(IEnumerable<PurchaseOrderBasis> orders) {
        var plan = new OrderedQty();
        foreach (var o in orders)
            foreach (var (p, q) in o.PlanByProduct())
                plan[p] = Round6(plan.Get(p) + q);
        return plan;
    }

    public static OrderedQty WithSubstitutes(IReadOnlyDictionary<String, Double> fact, IReadOnlyDictionary<String, String> substitutes) {
        // Ordered products with a substitute leave the result, and their quantity is added to the
        // received-as key: fact {A:3, B:1} with A→B gives {B:4}.
        var outFact = new OrderedQty(fact.Where(kv => !substitutes.ContainsKey(kv.Key)));
        foreach (var (ordered, receivedAs) in substitutes) {
            if (fact.TryGetValue(ordered, out var q)) outFact[receivedAs] = Round6(outFact.Get(receivedAs) + q);
        }
        return outFact;
    }

    /// <summary>
    /// Lists plan keys whose fact is still below plan, with a missing fact counted as 0; a null
    /// plan gives an empty list.
    /// </summary>
    public static IReadOnlyList<String> SubstituteOptions(IReadOnlyDictionary<String, Double> plan, IReadOnlyDictionary<String, Double> fact) => (plan ?? new OrderedQty())
        .Where(kv => fact.GetValueOrDefault(kv.Key) < kv.Value - Eps)
        .Select(kv => kv.Key).ToList();

    /// <summary>Сводка по позициям: статус каждой строки, сортировка по статусу (долг — вверху), итоги плана и факта.</summary>
    public static ReceivingProgress Progress(
        IReadOnlyDictionary<String, Double> plan, IReadOnlyDictionary<String, Double> fact) {
        List<ProgressRow> rows = [];
        List<String> keys = [];
        var seen = new HashSet<String>(StringComparer.Ordinal);
        // Plan keys come first, then fact-only keys, each once, which fixes the tie order for
        // sorting.
        foreach (var k in (plan?.Keys ?? []).Concat(fact.Keys))
            if (seen.Add(k)) keys.Add(k);
        var matched = 0;
        foreach (var k in keys) {
            var f = fact.GetValueOrDefault(k);
            Double? o = null;
            if (plan != null && plan.TryGetValue(k, out var v)) o = v;
            var unknown = k.StartsWith('?');
            // With a plan, known products outside it that have no fact produce no row.
            if (!unknown && o == null && plan != null && f <= Eps) continue;
            RowStatus st;
            if (unknown) st = RowStatus.Unknown;
            else if (plan == null) st = RowStatus.Match;
            else if (o == null) { if (f <= Eps) continue; st = RowStatus.Extra; }
            else if (f <= Eps) st = RowStatus.Waiting;
            else if (f < o - Eps) st = RowStatus.Short;
            else if (f > o + Eps) st = RowStatus.Over;
            else st = RowStatus.Match;
            // Over-received lines also count as matched.
            if (o != null && f >= o - Eps) matched++;
            // Without a plan, a known product with zero fact gets no row.
            if (plan != null || f > Eps || unknown)
                rows.Add(new(k, unknown ? null : k, unknown ? k[1..] : null, o, f, st));
        }
        // Stable sort by status, then first-seen order. Totals: plan lines with positive quantity,
        // matched lines, plan sum, and fact sum excluding unknown codes.
        return new ReceivingProgress(rows.Select((r, i) => (r, i)).OrderBy(x => StatusOrder(x.r.Status)).ThenBy(x => x.i).Select(x => x.r).ToList(),
            plan?.Count(kv => kv.Value > Eps) ?? 0, matched, plan?.Values.Sum() ?? 0, fact.Where(kv => !kv.Key.StartsWith('?')).Sum(kv => kv.Value));
    }

    /// <summary>Классификация на распознавании (до отправки) — по ТЕКУЩЕМУ факту.</summary>
    public static LocalEvent LocalEventFor(
        IReadOnlyDictionary<String, Double> plan, IReadOnlyDictionary<String, Double> fact, String productId, Double qty, Boolean blind) {
        if (blind || plan == null) return LocalEvent.Ok;
        if (!plan.TryGetValue(productId, out var o)) return LocalEvent.Extra;
        var after = fact.GetValueOrDefault(productId) + qty;
        // Plan 10 and fact 8: adding 2 gives 10, Ok; adding 3 gives 11, OverPlan.
        return after <= o + Eps ? LocalEvent.Ok : LocalEvent.OverPlan;
    }

    /// <summary>
    /// Whole values print without decimals (5.0 → "5"); others keep up to three decimals (1.23456 →
    /// "1.235").
    /// </summary>
    public static String FmtQty(Double q) => q % 1 == 0 ? ((Int64)q).ToString(CultureInfo.InvariantCulture) : q.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Остаток заказа: сумма положительных остатков строк.</summary>
    internal static Double OutstandingQty(PurchaseOrderBasis o) => o.Lines.Sum(l => l.Left > 0 ? l.Left : 0);

    /// <summary>Порядок статусов в сводке (долг вверху).</summary>
    internal static Int32 StatusOrder(RowStatus s) => s switch {
        RowStatus.Unknown => 0, RowStatus.Extra => 1, RowStatus.Over => 2, RowStatus.Short => 3, RowStatus.Waiting => 4, _ => 5,
    };
}

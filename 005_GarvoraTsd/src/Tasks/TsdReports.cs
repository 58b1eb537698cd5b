/*
 * Builds report lists from product, stock, session, command-queue and lot data. Stock joins stock
 * rows to products for display and is reused by Uncounted. OpenStocktakes merges session totals
 * with product ids taken from queued command payloads (via QueuedProducts) into an OpenStocktake,
 * which Uncounted and Discrepancies then compare against stock. Expiring reads lot JSON on its own
 * and ranks lots using DaysLeft. All methods are static and return fresh lists; the only shared
 * value is the Eps tolerance.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Tasks;

public static class TsdReports
{
    /// <summary>
    /// Tolerance for treating a quantity as zero or two quantities as equal, used by the stock
    /// filter, Uncounted, Discrepancies and the lot qty check.
    /// </summary>
    private const double Eps = 1e-9;

    /// <summary>
    /// Агрегований витяг: рядки залишку з назвою та одиницею продукту.
    /// Пошук по назві/штрихкоду. Відʼємні — окремою групою вгорі.
    /// </summary>
    public static IReadOnlyList<StockLine> Stock(
        IReadOnlyList<TsdProduct> products, IEnumerable<TsdStockRow> rows, string query = "")
    {
        var byId = new Dictionary<string, TsdProduct>(StringComparer.Ordinal);
        // TryAdd keeps the first product when an Id repeats.
        foreach (var p in products) byId.TryAdd(p.Id, p);
        // An empty or whitespace-only query leaves q empty, which turns the search filter off.
        var q = query.Trim().ToLowerInvariant();
        // Rows within Eps of zero are dropped, and rows sharing a ProductId are not merged, so
        // each yields its own line. Negative quantities then sort first, and each group is ordered
        // by lowercased name.
        return rows
            .Where(r => Math.Abs(r.Qty) > Eps)
            .Select(r =>
            {
                var p = byId.GetValueOrDefault(r.ProductId);
                // A row with no matching product still appears, named by its ProductId and given
                // the unit "pcs".
                var line = new StockLine(r.ProductId, p?.Name ?? r.ProductId, p?.Unit ?? "pcs", r.Qty);
                // The name match is case-insensitive because both sides are lowercased. Barcodes
                // are searched as stored, ordinally, against the lowercased query. A line that
                // fails both checks becomes null and is removed by OfType.
                if (q.Length > 0
                    && !line.Name.ToLowerInvariant().Contains(q, StringComparison.Ordinal)
                    && !(p is not null && p.Barcodes.Any(b => b.Contains(q, StringComparison.Ordinal))))
                    return null;
                return line;
            })
            .OfType<StockLine>()
            .OrderBy(l => l.Qty < 0 ? 0 : 1)
            .ThenBy(l => l.Name.ToLowerInvariant(), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Команди серверної черги цієї сесії (ще не застосованих сервером).</summary>
    public static IReadOnlyList<Garvora.Sync.CommandRecord> Queued(
        IEnumerable<Garvora.Sync.CommandRecord> all, string sessionId) =>
        all.Where(r => r.Entity == "tsd-session:" + sessionId
                       && !r.IsQuarantined
                       && r.State is Garvora.Sync.CommandState.Pending
                               or Garvora.Sync.CommandState.Submitted
                               or Garvora.Sync.CommandState.Uncertain)
            .ToList();

    /// <summary>Відкриті інвентаризації: лічильники з totals та позиції з черги команд.</summary>
    public static IReadOnlyList<OpenStocktake> OpenStocktakes(
        IEnumerable<TsdLocalSession> sessions,
        Func<string, IReadOnlyList<Garvora.Sync.CommandRecord>> queued) =>
        sessions
            .Where(s => s.Kind == TsdOperationKinds.Wire(TsdOperationKind.Stocktake)
                        && TsdSessionStatuses.FromWire(s.Status) is { } st
                        && !TsdSessionStatuses.IsClosed(st))
            .Select(s =>
            {
                // Keys are product ids compared ordinally; totals keys starting with '?' are left
                // out of the counted set.
                var counted = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (var (k, v) in TsdSessionClient.ParseTotals(s.TotalsJson))
                    if (!k.StartsWith('?')) counted[k] = v;
                // Commands for this session come from the caller-supplied lookup, usually Queued.
                var queue = queued(s.Id);
                // позиції з черги, яких ще нема в totals: лічені, але значення ще невідоме (NaN)
                foreach (var pid in queue.SelectMany(QueuedProducts))
                    counted.TryAdd(pid, double.NaN);
                // The third value counts commands, not products. A product in both totals and
                // queue keeps its total, because TryAdd never overwrites it.
                return new OpenStocktake(s, counted, queue.Count);
            })
            .ToList();

    /// <summary>Продукти рахуваної дії (payload властивості `counts`/`lines`).</summary>
    public static IReadOnlyList<string> QueuedProducts(Garvora.Sync.CommandRecord rec)
    {
        var p = TsdJson.ParseObject(rec.PayloadJson);
        // counts wins whenever Arr returns an array for it, even an empty one; lines is read only
        // when Arr yields null for counts.
        var lines = TsdJson.Arr(p, "counts") ?? TsdJson.Arr(p, "lines");
        // Entries for which Str yields no productId drop out and duplicates stay. A payload with
        // neither array yields an empty list.
        return (lines?.Select(n => TsdJson.Str(n as JsonObject, "productId")).OfType<string>().ToList())
               ?? [];
    }

    /// <summary>Позиції додатного залишку, яких нема в інвентаризації.</summary>
    public static IReadOnlyList<StockLine> Uncounted(
        OpenStocktake st, IReadOnlyList<TsdProduct> products, IEnumerable<TsdStockRow> rows) =>
        Stock(products, rows).Where(l => l.Qty > Eps && !st.Counted.ContainsKey(l.ProductId)).ToList();

    /// <summary>Розбіжності лічильника із залишком, найбільші — вгорі;
    /// позиції з ще невідомим значенням пропускаються.</summary>
    public static IReadOnlyList<DiffLine> Discrepancies(
        OpenStocktake st, IReadOnlyList<TsdProduct> products, IEnumerable<TsdStockRow> rows)
    {
        // The first product per Id wins, as in Stock.
        var byId = new Dictionary<string, TsdProduct>(StringComparer.Ordinal);
        foreach (var p in products) byId.TryAdd(p.Id, p);
        var stock = new Dictionary<string, double>(StringComparer.Ordinal);
        // For a repeated ProductId the last row's Qty wins. A counted product with no row is
        // compared against 0.
        foreach (var r in rows) stock[r.ProductId] = r.Qty;
        // NaN placeholders for queued-only products are skipped, since their count is not known
        // yet.
        return st.Counted
            .Where(kv => !double.IsNaN(kv.Value))
            .Select(kv =>
            {
                var s = stock.GetValueOrDefault(kv.Key);
                // Values equal within Eps are no discrepancy. For example, counted 10 against
                // stock 10.0000000001 is dropped, while counted 7 against stock 10 is kept.
                if (Math.Abs(kv.Value - s) <= Eps) return null;
                var p = byId.GetValueOrDefault(kv.Key);
                // Lines are later sorted by absolute Diff, so over- and under-counts of equal size
                // rank together.
                return new DiffLine(st.Session.Id, kv.Key, p?.Name ?? kv.Key, p?.Unit ?? "pcs", kv.Value, s);
            })
            .OfType<DiffLine>()
            .OrderByDescending(d => Math.Abs(d.Diff))
            .ToList();
    }

    /// <summary>
    /// Партії, строк яких сплив або спливає незабаром: за soonAt сервера, інакше —
    /// за ≤<paramref name="soonDays"/> днів. Межа сплину — effectiveAt (ексклюзивна),
    /// інакше початок дня після expiryDate/expiresAt, інакше daysLeft.
    /// Найгірші — вгорі, далі за назвою.
    /// </summary>
    public static IReadOnlyList<ExpiryLine> Expiring(
        string lotsJson, IReadOnlyList<TsdProduct> products, long nowMs, int soonDays = 3,
        TimeZoneInfo? zone = null)
    {
        // A null zone means local time, both for the date boundary and for counting days.
        zone ??= TimeZoneInfo.Local;
        var arr = TsdJson.ParseArray(lotsJson);
        // When ParseArray returns null, the result is an empty list rather than an error.
        if (arr is null) return Array.Empty<ExpiryLine>();
        var byId = new Dictionary<string, TsdProduct>(StringComparer.Ordinal);
        foreach (var p in products) byId.TryAdd(p.Id, p);
        var list = new List<ExpiryLine>();
        foreach (var n in arr)
        {
            if (n is not JsonObject o) continue;
            // Lots in state "closing" are never reported.
            if (TsdJson.Str(o, "state") == "closing") continue;
            var qty = TsdJson.Num(o, "qty");
            // Only a qty that is present and at or below Eps skips the lot; a missing qty passes
            // this check and is carried as null.
            if (qty is <= Eps) continue;
            var pid = TsdJson.Str(o, "productId");
            if (pid is null) continue;
            // Boundary precedence: a parseable effectiveAt is used as-is. Otherwise the first ten
            // characters of expiryDate (expiresAt only when expiryDate is absent), read as
            // yyyy-MM-dd, give the start of the next day in zone, so a lot dated day D stays valid
            // throughout D.
            long? inclusive;
            if (TsdTaskWire.ParseIso(TsdJson.Str(o, "effectiveAt")) is { } eff) inclusive = eff;
            else if ((TsdJson.Str(o, "expiryDate") ?? TsdJson.Str(o, "expiresAt")) is { } d
                     && d.Length >= 10 && DateOnly.TryParseExact(d[..10], "yyyy-MM-dd",
                         System.Globalization.CultureInfo.InvariantCulture,
                         System.Globalization.DateTimeStyles.None, out var exp))
                inclusive = ShiftWindows.StartOf(exp.AddDays(1), zone);
            else inclusive = null;
            // With a boundary, days come from DaysLeft; otherwise a numeric daysLeft field is
            // truncated to int, so 2.7 becomes 2.
            int? days = inclusive is { } x
                ? DaysLeft(x, nowMs, zone)
                : TsdJson.Num(o, "daysLeft") is { } dl ? (int)dl : (int?)null;
            // Lots with neither a boundary nor daysLeft are skipped.
            if (days is not { } left) continue;
            long? sAt = TsdTaskWire.ParseIso(TsdJson.Str(o, "soonAt"));
            // A parseable soonAt decides soon by time alone and overrides soonDays. With soonDays
            // 3 and left 2, a soonAt still in the future means not soon.
            var soon = (sAt is { } s) ? nowMs >= s : left <= soonDays;
            // Expired lots (left at or below 0) are listed whatever soon says.
            if (left <= 0 || soon)
            {
                var p = byId.GetValueOrDefault(pid);
                // The lot's own unit takes precedence over the product's, and the unit may end up
                // null.
                list.Add(new ExpiryLine(
                    pid, p?.Name ?? pid, TsdJson.Str(o, "lotCode"), qty,
                    TsdJson.Str(o, "unit") ?? p?.Unit, left));
            }
        }
        // Most urgent first: already expired (negative) before 0 and positive counts, with ties
        // ordered by lowercased name.
        return list
            .OrderBy(l => l.DaysLeft)
            .ThenBy(l => l.Name.ToLowerInvariant(), StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Цілі календарні дні (у зоні) до ексклюзивної межі <paramref name="boundaryMs"/>:
    /// 0 — у день сплину, після межі — не більше −1.</summary>
    public static int DaysLeft(long boundaryMs, long nowMs, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var today = ShiftWindows.DayOf(nowMs, zone);
        // Subtracting 1 ms makes lastDay the final calendar day before the exclusive boundary; for
        // a boundary at the start of day D+1 that day is D.
        var lastDay = ShiftWindows.DayOf(boundaryMs - 1, zone);
        var days = lastDay.DayNumber - today.DayNumber;
        // Before the boundary the plain day difference is returned, which is 0 on the last day. At
        // or after the boundary the result is at most -1. A boundary at noon on D checked later
        // that afternoon gives days 0, which is forced to -1.
        return nowMs < boundaryMs ? days : Math.Min(-1, days);
    }
}

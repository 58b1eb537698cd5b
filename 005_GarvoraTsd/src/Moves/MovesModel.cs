using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Tsd.Batches;

namespace Garvora.Tsd.Moves;

/// <summary>
/// Movement screen computation: grouping local lines by product into a
/// running total + pending/rejected counters + the last time, comparing
/// against the plan, and the photo rule. Loose lines
/// (<c>ProductId == null</c>) get their own group with no plan entry.
/// </summary>
public static class MovesModel
{
    private const double Eps = 1e-9;

    private sealed class Acc
    {
        public double Qty;
        public int Pending, Rejected;
        public string? Code;
        public long At;
        public string Name = "";
        public string? Unit, Pid, Unknown;
        public int Order;
    }

    /// <summary>
    /// The rendered groups, latest activity first, then in order of the first
    /// line into them; plan products with no lines are appended at the end.
    /// </summary>
    public static IReadOnlyList<MoveRow> Rows(
        IEnumerable<TsdLocalLine> lines, IReadOnlyList<PlanLine> plan, Func<string, string?> nameOf)
    {
        var planBy = new Dictionary<string, double>(StringComparer.Ordinal);
        var planFirstOrder = new List<string>();
        foreach (var p in plan)
        {
            if (!planBy.ContainsKey(p.ProductId)) { planFirstOrder.Add(p.ProductId); }
            // Duplicate plan entries for one product are summed, so plan lines of 2 and 3 give a
            // planned quantity of 5.
            planBy[p.ProductId] = planBy.GetValueOrDefault(p.ProductId) + p.Qty;
        }
        var acc = new Dictionary<string, Acc>(StringComparer.Ordinal);
        foreach (var l in lines)
        {
            // Loose lines are keyed by "?" plus their unknown code, so they never collide with a
            // product ID, and all lines with the same unknown code share one group.
            var key = l.ProductId ?? "?" + l.UnknownCode;
            if (!acc.TryGetValue(key, out var a))
            {
                a = new Acc { Pid = l.ProductId, Unknown = l.UnknownCode, Order = acc.Count };
                acc[key] = a;
            }
            a.Name = l.Name;
            if (l.Unit != null) { a.Unit = l.Unit; }
            a.At = Math.Max(a.At, l.AtMs);
            switch (l.State)
            {
                // Rejected lines are counted but their quantity is left out of the total, and the
                // group keeps the code of the last rejected line it saw.
                case "rejected": a.Rejected++; a.Code = l.Code; break;
                case "pending": a.Pending++; a.Qty += l.QtyDelta; break;
                default: a.Qty += l.QtyDelta; break;
            }
        }
        // A group stays visible when its net quantity is nonzero, anything is pending or rejected,
        // or its product is planned. Lines that cancel out, such as +3 and -3, on an unplanned
        // product drop the row.
        var rows = acc
            .Where(kv => Math.Abs(kv.Value.Qty) > Eps || kv.Value.Rejected > 0 || kv.Value.Pending > 0 || (kv.Value.Pid != null && planBy.ContainsKey(kv.Value.Pid)))
            .OrderByDescending(kv => kv.Value.At)
            .ThenBy(kv => kv.Value.Order)
            .Select(kv => new MoveRow(
                kv.Key,
                kv.Value.Pid,
                kv.Value.Unknown,
                (kv.Value.Pid != null ? nameOf(kv.Value.Pid) : null) ?? kv.Value.Name,
                kv.Value.Unit,
                Round(kv.Value.Qty),
                kv.Value.Pid != null && planBy.TryGetValue(kv.Value.Pid, out var po) ? po : null,
                kv.Value.Pending,
                kv.Value.Rejected,
                kv.Value.Code,
                kv.Value.At))
            .ToList();
        // Plan products with no row yet are appended in the order they first appear in the plan,
        // with quantity 0 and At 0.
        var seen = rows.Where(r => r.ProductId != null).Select(r => r.ProductId!).ToHashSet(StringComparer.Ordinal);
        foreach (var pid in planFirstOrder.Where(p => !seen.Contains(p)))
        {
            rows.Add(new MoveRow(pid, pid, null, nameOf(pid) ?? pid, null, 0, planBy[pid], 0, 0, null, 0));
        }
        return rows;
    }

    /// <summary>
    /// Compares the rows against the plan: shortages, surpluses, items outside
    /// the plan, and the number of plan products that match.
    /// </summary>
    public static Discrepancy DiscrepancyOf(IReadOnlyList<MoveRow> rows, IReadOnlyList<PlanLine> plan)
    {
        var expected = new Dictionary<string, double>(StringComparer.Ordinal);
        var planOrder = new List<string>();
        foreach (var p in plan)
        {
            if (!expected.ContainsKey(p.ProductId)) { planOrder.Add(p.ProductId); }
            expected[p.ProductId] = expected.GetValueOrDefault(p.ProductId) + p.Qty;
        }
        var factual = new Dictionary<string, double>(StringComparer.Ordinal);
        var rowOrder = new List<string>();
        foreach (var r in rows)
        {
            if (!factual.ContainsKey(r.Key)) { rowOrder.Add(r.Key); }
            // Factual totals are keyed by row key, and only plan products can match it, so loose
            // rows can only show up as extra.
            factual[r.Key] = factual.GetValueOrDefault(r.Key) + r.Qty;
        }
        var missing = new List<(string, double)>();
        var surplus = new List<(string, double)>();
        var extra = new List<(string, double)>();
        var equal = 0;
        foreach (var pid in planOrder)
        {
            // Rounding before the Eps test stops float noise from being reported. For example,
            // 0.1+0.2-0.3 rounds to 0 and counts as equal.
            var delta = Round(factual.GetValueOrDefault(pid) - expected[pid]);
            if (delta < -Eps) { missing.Add((pid, -delta)); } else if (delta > Eps) { surplus.Add((pid, delta)); } else { equal++; }
        }
        foreach (var pid in rowOrder)
        {
            // Only positive unplanned quantities count as extra. Net-negative or zero unplanned
            // rows are not reported anywhere.
            if (!expected.ContainsKey(pid) && factual[pid] > Eps) { extra.Add((pid, Round(factual[pid]))); }
        }
        return new Discrepancy(missing, surplus, extra, equal);
    }

    /// <summary>
    /// Product IDs that exceed the photo limit and still have no photo:
    /// known price and threshold &gt; 0.
    /// </summary>
    public static IReadOnlyList<string> PhotoNeeded(
        IReadOnlyList<MoveRow> rows, double thresholdMinor, Func<string, double?> priceOf, IReadOnlySet<string> withPhoto)
    {
        // A threshold of zero or below turns the photo rule off.
        if (thresholdMinor <= 0) { return Array.Empty<string>(); }
        var ids = new List<string>();
        foreach (var r in rows)
        {
            var pid = r.ProductId;
            // Rows with a zero or negative quantity never need a photo.
            if (pid == null || r.Qty <= Eps || withPhoto.Contains(pid)) { continue; }
            // The threshold is in minor units, while price times quantity is in major units, hence
            // the factor of 100. For example, 3 × 12.50 × 100 = 3750 exceeds a threshold of 3000.
            // A product with no known price never needs a photo.
            if (priceOf(pid) is double unit && r.Qty * unit * 100 > thresholdMinor + Eps) { ids.Add(pid); }
        }
        return ids;
    }

    /// <summary>
    /// Would adding this quantity to the product make it exceed the photo
    /// limit, given the accumulated total and the price — so the photo flow
    /// can open before the line is added?
    /// </summary>
    public static bool PhotoNeededFor(
        string productId, double addQty, IReadOnlyList<MoveRow> rows, double thresholdMinor, double? price,
        IReadOnlySet<string> withPhoto)
    {
        if (thresholdMinor <= 0 || price == null || withPhoto.Contains(productId)) { return false; }
        // Only the first row with this product ID is used. A product with no row yet starts from
        // 0.
        var had = rows.FirstOrDefault(r => r.ProductId == productId)?.Qty ?? 0;
        return (had + addQty) * price.Value * 100 > thresholdMinor + Eps;
    }

    /// <summary>
    /// Client-side expiry check for the withdrawal form: expired first,
    /// then — closest to expiry first.
    /// </summary>
    public static IReadOnlyList<LotHint> ExpiredLots(string lotsJson, long nowMs)
    {
        var arr = TsdJson.ParseArray(lotsJson);
        if (arr == null) { return Array.Empty<LotHint>(); }
        var today = DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs).UtcDateTime);
        var hints = new List<LotHint>();
        foreach (var n in arr)
        {
            // Lots in the "closing" state and entries without a productId are skipped.
            if (n is not JsonObject o || TsdJson.Str(o, "state") == "closing") { continue; }
            if (TsdJson.Str(o, "productId") is not string pid) { continue; }
            string? urgency;
            var at = LotDates.ParseInstant(TsdJson.Str(o, "effectiveAt"));
            // Expiry is an exclusive instant, so one millisecond is subtracted before taking the
            // UTC date. A lot ending at midnight UTC is therefore "today" on the day before, not
            // on the day it ends.
            if (at != null && nowMs >= at.Value) { urgency = "expired"; }
            else if (at != null && DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(at.Value - 1).UtcDateTime) == today) { urgency = "today"; }
            else { urgency = TsdJson.Str(o, "urgency"); }
            if (urgency is not ("expired" or "today")) { continue; }
            var expiry = TsdJson.Str(o, "expiryDate")
                         ?? (TsdJson.Str(o, "expiresAt") is { Length: >= 10 } exp && LotDates.IsIsoDate(exp[..10]) ? exp[..10] : null);
            // When a lot has no id, productId:lotCode is used in its place.
            hints.Add(new LotHint(TsdJson.Str(o, "id") ?? pid + ":" + TsdJson.Str(o, "lotCode"),
                pid, TsdJson.Str(o, "lotCode"), expiry, TsdJson.Num(o, "qty"), TsdJson.Str(o, "unit"), urgency));
        }
        // Expired lots come first. Within each urgency, ISO date strings sort chronologically
        // under ordinal comparison, and lots with no date sort first.
        return hints.OrderBy(h => h.Urgency == "expired" ? 0 : 1).ThenBy(h => h.Expiry ?? "", StringComparer.Ordinal).ToList();
    }

    /// <summary>Batch data for the extra: keys with values only, null when both are empty.</summary>
    public static JsonObject? BatchJson(string? lot, string? expiry)
    {
        // Whitespace-only values count as empty and are stored as null.
        if (string.IsNullOrWhiteSpace(lot) && string.IsNullOrWhiteSpace(expiry)) { return null; }
        return TsdJson.Obj(
            ("lot", string.IsNullOrWhiteSpace(lot) ? null : lot),
            ("expiry", string.IsNullOrWhiteSpace(expiry) ? null : expiry));
    }

    /// <summary>Per-line "extra" — reason/batch/photo-key; only present keys, null = none.</summary>
    public static JsonObject? LineExtra(string? reason = null, JsonObject? batch = null, string? photoKey = null,
        string? writeoffReasonId = null)
    {
        var o = TsdJson.Obj(
            ("reason", reason),
            ("writeoffReasonId", writeoffReasonId),
            ("batch", batch?.DeepClone()),
            ("photoKey", photoKey));
        // When every argument is null, null is returned instead of an empty object.
        return o.Count > 0 ? o : null;
    }

    public static (string UploadUrl, string PhotoKey)? ParsePresign(JsonObject o)
        => TsdJson.Str(o, "url") is { } u && TsdJson.Str(o, "photoKey") is { } k ? (u, k) : null;

    /// <summary>Floor(x+0.5) at six decimals.</summary>
    public static double Round(double v) => Math.Floor(v * 1_000_000 + 0.5) / 1_000_000;
    /// <summary>
    /// Whole numbers print with no decimal point. Other values print with up to three decimals, so
    /// 1.23456 prints as "1.235".
    /// </summary>
    public static string FmtQty(double v) => v % 1 == 0 ? ((long)v).ToString(CultureInfo.InvariantCulture) : v.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>
/// The plan + doc metadata of the current session: needed to restore it
/// into the resume form, to show the plan mode and the discrepancy report
/// on close.
/// </summary>
public sealed record MoveSessionMeta(
    string SessionId,
    IReadOnlyList<PlanLine>? Plan = null,
    string? CounterpartWarehouseId = null,
    string? TransferId = null,
    string? SupplierId = null,
    string? SupplierName = null,
    string? PurchaseOrderId = null,
    string? ReasonId = null,
    string? CustomReason = null,
    IReadOnlySet<string>? PhotoProducts = null,
    string? AccountReasonId = null)
{
    public IReadOnlyList<PlanLine> PlanList => Plan ?? Array.Empty<PlanLine>();
    /// <summary>
    /// A null photo set is treated as empty, so equality and JSON output treat null and empty the
    /// same way.
    /// </summary>
    public IReadOnlySet<string> PhotoSet => PhotoProducts ?? new HashSet<string>();

    /// <summary>
    /// Value equality, comparing the plan as a sequence and the photo
    /// products as a set.
    /// </summary>
    public bool Equals(MoveSessionMeta? o)
        => o != null && SessionId == o.SessionId && PlanList.SequenceEqual(o.PlanList)
           && CounterpartWarehouseId == o.CounterpartWarehouseId && TransferId == o.TransferId
           && SupplierId == o.SupplierId && SupplierName == o.SupplierName && PurchaseOrderId == o.PurchaseOrderId
           && ReasonId == o.ReasonId && CustomReason == o.CustomReason && PhotoSet.SetEquals(o.PhotoSet)
           && AccountReasonId == o.AccountReasonId;

    /// <summary>
    /// Only fields that Equals compares exactly are hashed, so records that are equal always get
    /// equal hashes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(SessionId, TransferId, ReasonId);

    public JsonObject ToJson() => TsdJson.Obj(
        ("sessionId", SessionId),
        ("plan", new JsonArray(PlanList.Select(p => p.ToJson()).ToArray<JsonNode?>())),
        ("counterpartWarehouseId", CounterpartWarehouseId),
        ("transferId", TransferId),
        ("supplierId", SupplierId),
        ("supplierName", SupplierName),
        ("purchaseOrderId", PurchaseOrderId),
        ("reasonId", ReasonId),
        ("customReason", CustomReason),
        ("accountReasonId", AccountReasonId),
        ("photoProducts", new JsonArray(PhotoSet.OrderBy(x => x, StringComparer.Ordinal).Select(x => (JsonNode?)x).ToArray())));

    /// <summary>
    /// A record with no sessionId parses to null.
    /// </summary>
    public static MoveSessionMeta? Parse(JsonObject o)
        => TsdJson.Str(o, "sessionId") is { } id ? new MoveSessionMeta(
            id, PlanLine.ParseAll(o["plan"]),
            TsdJson.Str(o, "counterpartWarehouseId"), TsdJson.Str(o, "transferId"),
            TsdJson.Str(o, "supplierId"), TsdJson.Str(o, "supplierName"), TsdJson.Str(o, "purchaseOrderId"),
            TsdJson.Str(o, "reasonId"), TsdJson.Str(o, "customReason"),
            TsdJson.Strings(TsdJson.Arr(o, "photoProducts")).ToHashSet(), TsdJson.Str(o, "accountReasonId")) : null;
}

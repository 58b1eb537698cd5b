namespace Garvora.Pos.Money;

/// <summary>
/// Pure refund arithmetic over a sale receipt + its refund receipts (no I/O): signed rounded
/// line totals and remaining quantities per original line.
/// </summary>
public static class ReceiptsMath
{
    /// <summary>Per original-line remaining refundable qty: original − what its prior refund
    /// receipts already returned (their items' RefIdx in the sale's line space). Rounded to
    /// 3 decimals, never below 0.</summary>
    public static IReadOnlyDictionary<int, double> RemainingByLine(Receipt sale, IEnumerable<Receipt> allReceipts)
    {
        var refunded = new Dictionary<int, double>();
        foreach (var receipt in allReceipts)
        {
            // Counts only refund receipts tied to this sale; other sales' refunds never reduce its
            // lines.
            if (receipt.Type != "refund" || receipt.OriginalReceiptId != sale.Id) continue;
            foreach (var i in receipt.Items)
                if (i.RefIdx is int refIdx)
                    refunded[refIdx] = (refunded.GetValueOrDefault(refIdx)) + (-i.Qty); // refund qtys are ≤ 0
        }
        var remaining = new Dictionary<int, double>();
        foreach (var i in sale.Items)
            remaining[i.Idx] = Math.Max(0, Round3(i.Qty - refunded.GetValueOrDefault(i.Idx)));
        return remaining;
    }

    public static RefundState RefundStateOf(Receipt sale, IEnumerable<Receipt> allReceipts)
    {
        var remaining = RemainingByLine(sale, allReceipts);
        var left = 0.0; var total = 0.0;
        foreach (var i in sale.Items) { total += i.Qty; left += remaining.GetValueOrDefault(i.Idx); }
        // Full when almost nothing is left, None when nearly everything is, Partial otherwise; a
        // sale with no items counts as Full.
        return left <= 1e-6 ? RefundState.Full
             : left < total - 1e-6 ? RefundState.Partial
             : RefundState.None;
    }

    /// <summary>"Full refund" iff the wanted quantities equal the full remaining quantities for
    /// EVERY original line.</summary>
    public static bool IsFullRefund(Receipt sale, IReadOnlyDictionary<int, double> wanted,
        IReadOnlyDictionary<int, double> remaining) =>
        sale.Items.All(i => Math.Abs(wanted.GetValueOrDefault(i.Idx) - remaining.GetValueOrDefault(i.Idx)) < 1e-9);

    /// <summary>First wanted line whose qty exceeds what's still refundable (Submit's gate),
    /// with a 1e-9 slack against float residue.</summary>
    public static int? LineExceedingRemaining(
        IReadOnlyDictionary<int, double> wanted, IReadOnlyDictionary<int, double> remaining)
    {
        // Wanted lines that are not on the sale have a remaining of 0, so any positive quantity
        // there is flagged.
        foreach (var (idx, want) in wanted)
            if (want > remaining.GetValueOrDefault(idx) + 1e-9) return idx;
        return null;
    }

    /// <summary>
    /// Refund total: the sum of each wanted line's rounded unit price × qty, rounded to 2 decimals.
    /// A full refund with no prior refunds on file takes the sale's own total instead.
    /// </summary>
    public static double RefundTotal(
        Receipt sale,
        IReadOnlyDictionary<int, double> wanted,
        bool full,
        bool hadPriorRefunds)
    {
        var items = new Dictionary<int, ReceiptItem>();
        foreach (var i in sale.Items) items[i.Idx] = i;
        var total = 0.0;
        foreach (var (idx, qty) in wanted)
        {
            // Zero or negative quantities and unknown line indexes add nothing.
            if (qty <= 0 || !items.TryGetValue(idx, out var it)) continue;
            // Each line is rounded before summing so the total equals the sum of the printed line
            // totals.
            total += CashShiftMath.Round2(it.UnitPrice * qty);
        }
        total = CashShiftMath.Round2(total);
        // A whole-sale refund with nothing refunded before is exactly what was taken.
        if (!full || hadPriorRefunds) return total;
        // Using the sale's own total makes a whole first refund exactly the amount taken, not a
        // sum of rounded lines.
        return CashShiftMath.Round2(sale.Total);
    }

    /// <summary>The provisional negative refund receipt: a type "refund" receipt whose
    /// total = -refundTotal. The Items get Idx = 0..N-1 (fresh receipt line space) and carry
    /// RefIdx → the original receipt's line index. Service fee and tip are returned only on a
    /// full refund with no prior refunds.</summary>
    public static Receipt ProvisionalRefund(
        Receipt sale,
        IReadOnlyDictionary<int, double> wanted,
        bool full,
        bool hadPriorRefunds,
        string opId,
        string payMethod,
        string shiftId,
        string? reason,
        ReceiptAudit? audit,
        CashierRef cashier,
        string nowIso)
    {
        var items = new Dictionary<int, ReceiptItem>();
        foreach (var i in sale.Items) items[i.Idx] = i;
        var lines = new List<ReceiptItem>();
        // Ordering by original index keeps the new Idx 0..N-1 in the sale's line order.
        foreach (var (idx, qty) in wanted.OrderBy(kv => kv.Key))
        {
            if (qty <= 0 || !items.TryGetValue(idx, out var it)) continue;
            var lt = CashShiftMath.Round2(it.UnitPrice * qty);
            // RefIdx keeps the sale's line index, which RemainingByLine later adds up for this
            // line.
            lines.Add(it with { Idx = lines.Count, Qty = -qty, LineTotal = -lt, RefIdx = idx });
        }
        var refundTotal = RefundTotal(sale, wanted, full, hadPriorRefunds);
        var fullQuick = full && !hadPriorRefunds;
        // Fee and tip go back only on a whole first refund; any partial or later refund returns 0
        // for both.
        var fee = fullQuick ? -sale.ServiceFee : 0;
        var tip = fullQuick ? -sale.Tip : 0;
        var subtotal = CashShiftMath.Round2(lines.Sum(i => -i.LineTotal));
        return new Receipt
        {
            Id = opId,
            Number = 0,
            Type = "refund",
            LocationId = sale.LocationId,
            OrderId = sale.OrderId,
            OrderNumber = sale.OrderNumber,
            ShiftId = shiftId,
            Cashier = cashier,
            IssuedAt = nowIso,
            Date = nowIso.Length >= 10 ? nowIso[..10] : nowIso,
            Currency = sale.Currency,
            Subtotal = -subtotal, ServiceFee = fee, Tip = tip, Total = -refundTotal,
            PayMethod = payMethod,
            OriginalReceiptId = sale.Id,
            Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            Items = lines,
            Audit = audit,
            Pending = true,
            TableLabel = sale.TableLabel,
        };
    }

    /// <summary>Parse a typed refund qty: negatives/garbage → 0.</summary>
    public static double ParseRefundQty(string? input) =>
        CashShiftMath.ParseAmount(input) is { } v && v >= 0 ? v : 0;

    /// <summary>The 3 decimals a refund qty carries — float dust would otherwise shave a
    /// "full" a hair under remaining (15/11 × 11 = 14.999999999999998) and produce a tiny
    /// partial refund instead of a full one. Half away from zero; -0 → +0.</summary>
    static double Round3(double value)
    {
        if (!double.IsFinite(value)) return value;
        var scaled = value * 1000;
        // Rounds halves away from zero: 2.0005 → 2.001, -2.0005 → -2.001.
        var res = (scaled < 0
            ? -Math.Floor(-scaled + 0.5)
            : Math.Floor(scaled + 0.5)) / 1000;
        // Turns -0 into +0, so a fully refunded line never shows as "-0".
        return res == 0 ? 0 : res;
    }
}

/// <summary>
/// The wire `kind` string for each approval kind, so the screen and its gate share the
/// exact value the contract requires.
/// </summary>
public static class ApprovalKinds
{
    /// <summary>The wire `kind` string; anything unlisted is a debt-limit approval.</summary>
    public static string Wire(this ApprovalKind k) => k switch
    {
        ApprovalKind.Discount => "discount",
        ApprovalKind.Void => "void",
        ApprovalKind.Refund => "refund",
        ApprovalKind.Reprint => "reprint",
        ApprovalKind.Restriction => "restriction",
        _ => "debt_limit",
    };
}

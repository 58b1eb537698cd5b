/*
 * Turns the cashier's per-line quantity text into one immutable snapshot of a refund. The snapshot
 * holds the quantities still refundable after earlier refund receipts, the parsed requested
 * quantities, whether they form a full refund, the total, the first line asking for more than
 * remains, the restock choice and the default payout method. Confirmation needs an idle form, at
 * least one requested line and no over-limit line.
 */
namespace Garvora.Pos.Money;

public sealed record RefundForm(
    IReadOnlyDictionary<int, double> Remaining,
    IReadOnlyDictionary<int, double> Wanted,
    bool Full,
    bool HadPriorRefunds,
    double Total,
    int? ExceededLine,
    bool Restock,
    ReceiptPayMethod DefaultMethod)
{
    public bool CanConfirm(bool busy) => !busy && Wanted.Count > 0 && ExceededLine == null;

    /// Build the form from what the cashier typed (keyed by original line index).
    public static RefundForm Of(
        Receipt target,
        IReadOnlyList<Receipt>? receipts,
        IReadOnlyDictionary<int, string> qtyText,
        bool? restockManual = null,
        Func<string, string>? catalogItemType = null)
    {
        var receipts0 = receipts ?? Array.Empty<Receipt>();
        var remaining = ReceiptsMath.RemainingByLine(target, receipts0);
        var wanted = new Dictionary<int, double>();
        foreach (var (index, text) in qtyText)
        {
            var qty = ReceiptsMath.ParseRefundQty(text);
            // Only positive quantities are kept, so a field that parses to zero or less leaves
            // that line out of the refund.
            if (qty > 0) wanted[index] = qty;
        }

        // An empty request is never full, whatever IsFullRefund would report.
        var full = wanted.Count > 0 && ReceiptsMath.IsFullRefund(target, wanted, remaining);
        var hadPrior = ReceiptsMath.RefundStateOf(target, receipts0) != ReceiptsMath.RefundState.None;
        var total = ReceiptsMath.RefundTotal(target, wanted, full, hadPrior);
        var exceeded = ReceiptsMath.LineExceedingRemaining(wanted, remaining);
        // An explicit restock choice wins; otherwise it is derived from the target receipt and the
        // selected line indices.
        var restock = restockManual ?? RefundRestock.DefaultFor(target, wanted.Keys.ToHashSet(), catalogItemType);
        // Any pay method other than card defaults the payout to cash.
        var defaultMethod = ReceiptWire.PayMethodOf(target.PayMethod) == ReceiptPayMethod.Card
            ? ReceiptPayMethod.Card
            : ReceiptPayMethod.Cash;

        return new RefundForm(remaining, wanted, full, hadPrior, total, exceeded, restock, defaultMethod);
    }
}

namespace Garvora.Orders.Pay;

/// Pure: deterministic PHP-price partition (same arithmetic as the device) + eligibility from rest `target` axis.
public sealed record RestSalePlan(
    bool RestMode,
    IReadOnlyList<ReceiptItemInput> Items,
    long TargetMinor,
    long GoodsMinor,
    long ServiceFeeMinor,
    long TipMinor)
{
    /// The goods amount above the target once the service fee is set aside (rest mode only, never negative).
    public long CheckDiscountMinor => RestMode ? Math.Max(0, GoodsMinor - (TargetMinor - ServiceFeeMinor)) : 0;

    /// True ⇒ the caller must NOT emit (rest mode with nothing to bill).
    public bool NothingToFiscalize => RestMode && (TargetMinor <= 0 || Items.Count == 0);
}

/*
 * Classifies prepayment receipts by client-key prefix as gift card, gift card load or membership,
 * decides whether a refund is blocked, and turns a refunded minor-unit amount into a per-item
 * refund plan. RefundableMinor values the remaining quantities at unit price. Plan spreads a
 * refunded amount over items in receipt order, and Partial compares that plan with the receipt
 * total. Scale from Decimals converts between minor and major units.
 */
namespace Garvora.Pos.Money;

public abstract record StoredValueKind
{
    public sealed record GiftCard(string CardId) : StoredValueKind;
    public sealed record GiftCardLoad : StoredValueKind;
    public sealed record Membership(string MembershipId) : StoredValueKind;
}

public sealed record StoredValueRefundPlan(
    IReadOnlyDictionary<int, double> Items,
    bool Full,
    double AmountMajor);

public static class StoredValueRefund
{
    public static StoredValueKind? KindOf(Receipt receipt) =>
        receipt.Type != "prepayment" ? null : KindOfClientKey(receipt.ClientKey);

    /// <summary>
    /// A null key is treated as empty and yields null; "gcs_" and "mbs_" need an id after the
    /// prefix, while "gcl_" does not.
    /// </summary>
    public static StoredValueKind? KindOfClientKey(string clientKey)
    {
        var k = clientKey ?? "";
        if (k.StartsWith("gcs_", StringComparison.Ordinal) && k.Length > 4) return new StoredValueKind.GiftCard(k[4..]);
        if (k.StartsWith("gcl_", StringComparison.Ordinal)) return new StoredValueKind.GiftCardLoad();
        if (k.StartsWith("mbs_", StringComparison.Ordinal) && k.Length > 4) return new StoredValueKind.Membership(k[4..]);
        return null;
    }

    public static string RefundKey(StoredValueKind kind, string receiptId) =>
        (kind is StoredValueKind.Membership ? "mbsr_" : "gcr_") + receiptId;

    /// <summary>
    /// Checks run in order: a load is blocked even when online, and an exchange is blocked before
    /// being online is considered.
    /// </summary>
    public static StoredValueRefundBlock? Block(StoredValueKind kind, bool online, bool exchange) =>
        kind is StoredValueKind.GiftCardLoad ? StoredValueRefundBlock.Load :
        exchange ? StoredValueRefundBlock.Exchange :
        online ? null : StoredValueRefundBlock.Offline;

    public static long RefundableMinor(Receipt receipt, IReadOnlyDictionary<int, double> remainingByIdx)
    {
        var scale = Scale(receipt.Currency);
        var value = receipt.Items.Sum(it => Math.Max(0, remainingByIdx.GetValueOrDefault(it.Idx))
            * it.UnitPrice);
        return Math.Max(0L, (long)Math.Round(value * scale, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Greedy allocation in which whole items are taken while money remains. The first item that
    /// does not fit gets remaining divided by unit, floored to six decimals. For example, 1500
    /// minor in USD is 15.00; items 2×5 and 3×4 give 2 and then 1.25, with Full false.
    /// </summary>
    public static StoredValueRefundPlan? Plan(Receipt receipt, IReadOnlyDictionary<int, double> remainingByIdx, long refundedMinor)
    {
        var scale = Scale(receipt.Currency);
        var remaining = Math.Max(0L, refundedMinor) / scale;
        if (remaining <= 0) return null;
        var items = new Dictionary<int, double>();
        var full = true;
        foreach (var item in receipt.Items)
        {
            var qty = Math.Max(0, remainingByIdx.GetValueOrDefault(item.Idx));
            var unit = item.UnitPrice;
            if (qty <= 0.000000001 || unit <= 0) continue;
            // Items still unpaid once the money runs out make the plan partial.
            if (remaining <= 0.000000001) { full = false; continue; }
            var value = qty * unit;
            if (value <= remaining + 0.000000001) { items[item.Idx] = qty; remaining -= value; continue; }
            var units = Math.Floor(remaining / unit * 1_000_000) / 1_000_000;
            if (units > 0) items[item.Idx] = units;
            full = false;
            remaining = 0;
        }
        if (items.Count == 0) return null;
        var amount = items.Sum(kv => kv.Value * (receipt.Items.FirstOrDefault(i => i.Idx == kv.Key)?.UnitPrice ?? 0));
        return new StoredValueRefundPlan(items, full, Math.Round(amount * scale, MidpointRounding.AwayFromZero) / scale);
    }

    /// <summary>
    /// Symbols are matched as well as codes; anything else gets 2 decimals.
    /// </summary>
    public static int Decimals(string currency) => (currency ?? "").Trim().ToUpperInvariant() switch
    {
        "JPY" or "KRW" or "VND" or "CLP" or "ISK" or "UGX" or "XAF" or "XOF" or "PYG" or "¥" or "₩" or "₫" => 0,
        "TND" or "JOD" or "LYD" or "BHD" or "KWD" or "OMR" or "IQD" => 3,
        _ => 2,
    };

    private static double Scale(string currency) => Math.Pow(10, Decimals(currency));
    /// <summary>
    /// The 0.005 margin keeps rounding differences from marking a full refund partial.
    /// </summary>
    public static bool Partial(StoredValueRefundPlan plan, Receipt receipt) => plan.AmountMajor + 0.005 < receipt.Total;
}

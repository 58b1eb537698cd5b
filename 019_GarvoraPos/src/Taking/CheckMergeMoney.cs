using System.Text.Json.Nodes;

namespace Garvora.Pos.Taking;

/// <summary>
/// The money figures of one side of a check merge, in minor currency units.
/// </summary>
public sealed record MergeMoneySide(
    long ItemsMinor,
    long CheckDiscountMinor,
    long CouponMinor,
    long ServiceChargeMinor)
{
    /// <summary>
    /// Writes all four figures exactly as held, zeros and negatives included; the caller decides
    /// whether any money moved before asking for JSON.
    /// </summary>
    public JsonObject ToJson(string? currency = null)
    {
        var o = new JsonObject
        {
            ["itemsMinor"] = ItemsMinor,
            ["checkDiscountMinor"] = CheckDiscountMinor,
            ["couponMinor"] = CouponMinor,
            ["serviceChargeMinor"] = ServiceChargeMinor,
        };
        // The currency key is left out rather than written as null, so an entry without a currency
        // has no "currency" property at all.
        if (currency != null) o["currency"] = currency;
        return o;
    }
}

/// <summary>
/// The money side of merging one open check into another: the fields to write,
/// the source and merged figures, and the currency they are given in.
/// </summary>
public sealed record MergeMoneyPlan(
    JsonObject Fields,
    MergeMoneySide Source,
    MergeMoneySide Merged,
    string Currency)
{
    /// <summary>True when the source had any discount, coupon or service charge that must travel.</summary>
    public bool MovedMoney =>
        Source.CheckDiscountMinor > 0 || Source.CouponMinor > 0 || Source.ServiceChargeMinor > 0;

    /// <summary>The source's money as JSON, or null when no money moved.</summary>
    public JsonObject? MergedFromMoney() =>
        MovedMoney ? Source.ToJson(Currency) : null;
}

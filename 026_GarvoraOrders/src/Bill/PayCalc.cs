using Garvora.Core.Models;
using Garvora.Orders.Pay;

namespace Garvora.Orders.Bill;

/// <summary>
/// Full settle-time quote: catalog items, discounts, service fee, fiscal packaging,
/// delivery, tip, location AddOnTax plus fully-paid detection. Pure (no I/O).
/// </summary>
public sealed record PayQuote(
    string  Currency,
    double  Subtotal,
    double  OrderDiscount,
    double  ServiceFee,
    double  DeliveryFee,
    double  Tip,
    double  BillTotal,
    double  CashDiscount,
    double  ChargedTotal,
    double  Paid,
    double  Due,
    bool    FullyCovered,
    /// <summary>Only an actual AddOnTax service's receipt line (tax folded in).</summary>
    double  Tax = 0,
    AddOnTaxAmount? AddOnTax = null,
    /// <summary>Gross packaging amount (unit × quantity).</summary>
    double  Packaging = 0,
    int     PackagingQty = 0,
    double  PackagingUnit = 0,
    /// <summary>Cash rounding added to the charged total (a cash payment's adjustment).</summary>
    double  CashRounding = 0)
{
    public string? TaxCaption => AddOnTax?.Caption;

    /// <summary>Fiscal "Paketleme" line (MajorUnitPrice × Quantity = gross Packaging).</summary>
    public FiscalPackagingLine? PackagingLine(string name) =>
        Packaging > 0 && PackagingQty > 0 && PackagingUnit > 0
            ? new FiscalPackagingLine(name, PackagingQty, PackagingUnit)
            : null;

    /// <summary>Closed fiscal check line-sum minus charged charge = residual checkout OD (never negative).</summary>
    public long FiscalCheckDiscountMinor(IReadOnlyList<ReceiptItemInput> items)
    {
        // Each line total converts to minor units on its own, so the line sum matches what a
        // fiscal device adds up rather than a rounded sum of doubles.
        var checkLines = items.Sum(i => Minor(i.LineTotal));
        // Take out every non-item charge so only the item share of the charged total is left; the
        // gap between the lines and that share is the check discount.
        var charged    = Minor(ChargedTotal) - Minor(Tip) - Minor(ServiceFee) - Minor(DeliveryFee)
                         - Minor(Packaging) - Minor(Tax);
        // If the charged item share is larger than the line sum, the result clamps to zero, so no
        // negative discount is ever reported.
        return Math.Max(0, checkLines - charged);
    }

    /// <summary>Fiscal delivery line (gross DeliveryFee); 0/absent ⇒ none (pickup/summary).</summary>
    public FiscalDeliveryLine? DeliveryLine(string name) =>
        DeliveryFee > 0 ? new FiscalDeliveryLine(name, DeliveryFee) : null;

    // Major amount to minor units; non-finite ⇒ 0.
    internal static long Minor(double v)
        => double.IsFinite(v) ? BillMoney.RoundLong(v * 100) : 0;
}

public static class PayCalc
{
    /// <summary>Service charge on the discounted subtotal.</summary>
    public static double ServiceCharge(double subtotal, ServiceFee? fee)
    {
        // A disabled or missing fee, or a value of zero or less, adds nothing whatever the type
        // is.
        if (fee is not { Enabled: true } || fee.Value <= 0) return 0;
        // Only the exact string "fixed" takes the value as a flat amount; any other type reads it
        // as a percentage, e.g. 200 at 10 gives 20.
        return fee.Type == "fixed"
            ? fee.Value
            : subtotal * fee.Value / 100d;
    }

    /// <summary>Cash-method discount on a rounded base.</summary>
    public static double CashDiscount(double @base, double percent)
    {
        if (percent <= 0 || @base <= 0) return 0;
        // The base times the percent is rounded to a whole number and then divided by 100, e.g.
        // 123.45 at 5 gives 617.25, then 617, then 6.17.
        return BillMoney.RoundLong(@base * percent) / 100d;
    }

    /// <summary>
    /// Manual check discount as quoted: a percentage of the catalog subtotal, else the
    /// amount. Client and cashier must apply the same rule or "Total" drifts.
    /// </summary>
    public static double CheckDiscountOf(OrderFile order, double subtotal, string? currency)
    {
        // Only a "pct" discount with a finite positive value goes down the percentage path;
        // anything else uses the flat amount.
        if (order.CheckDiscount is { Type: "pct" } pct
            && pct.Value is { } p && double.IsFinite(p) && p > 0)
        {
            // Cap at 100 so a percentage discount can never exceed the subtotal.
            var percent = Math.Min(100, p);
            // Work in the currency's minor units, e.g. 123.45 at 10% gives 12345 × 10 / 100 =
            // 1234.5, rounded by RoundLong and then converted back.
            return BillMoney.FromMinor(BillMoney.RoundLong(BillMoney.ToMinor(subtotal, currency) * percent / 100d), currency);
        }
        // A negative flat amount is clamped to zero, so it can never raise the bill.
        return Math.Max(0, order.DiscountAmount ?? 0);
    }

    /// <summary>The single quote shared by desktop settle, KDS bridge and Web Pay.</summary>
    public static PayQuote Quote(
        OrderFile order,
        string? currency,
        string? method = null,
        double extraTip = 0,
        double cashDiscountPercent = 0)
    {
        // Only active items count toward the subtotal; cancelled and rejected lines are left out.
        var subtotal = BillBuilder.ActiveItems(order).Sum(i => i.TotalPrice);
        var tip      = Math.Max(0, order.TipAmount)
                     + Math.Max(0, double.IsFinite(extraTip) ? extraTip : 0);
        // Check + coupon discount are both deducted from the subtotal (Web Shared OrderPricing parity).
        var orderDiscount = CheckDiscountOf(order, subtotal, currency) + Math.Max(0, order.CouponDiscount ?? 0);
        // The service charge is worked out on this clamped, rounded base, so a discount larger
        // than the subtotal leaves no negative fee.
        var afterDiscount = BillMoney.Round2(Math.Max(0, subtotal - orderDiscount));
        var serviceFee    = ServiceCharge(afterDiscount, order.ServiceFee);
        var deliveryFee   = order.OrderType == "delivery" && order.Delivery?.Fee is { } fee && double.IsFinite(fee) && fee > 0
            ? fee
            : 0;
        // AddOnTax folds into the total only when Stamped (merchant Web parity); else stays summary.
        var aot           = AddOnTax.OfStamp(order.Tax, subtotal, orderDiscount, serviceFee, currency);
        // Tax is zero unless OfStamp returns an amount, so summary-only tax never reaches the bill
        // total.
        var tax           = aot?.Amount ?? 0;
        // Packaging is fiscal and included once in BillTotal; delivery is folded into the same BillTotal.
        var packaging    = order.PackagingFee?.Line();
        var packagingAmount = BillMoney.FromMinor(order.PackagingFee?.AmountMinorOrZero() ?? 0, currency);
        // The bill total is clamped at zero and rounded once here; BillTotal, Due and FullyCovered
        // all depend on this value.
        var billTotal     = BillMoney.Round2(Math.Max(0,
            subtotal - orderDiscount + serviceFee + tax + tip + deliveryFee + packagingAmount));
        // Corporate meal is authorized cloud-side and already collected,
        // so it counts as covered portion beside cashier partials (Web parity).
        var corporateCoveredMinor = order.Corporate?.ActiveMinor ?? 0;
        // No cash discount is given once a corporate meal has covered part of the bill.
        var cashDiscount  = method == "cash" && corporateCoveredMinor <= 0
            ? CashDiscount(subtotal - orderDiscount, cashDiscountPercent) : 0;
        // The cash discount comes off the bill total, which includes tip and fees, even though it
        // was worked out on the discounted subtotal alone.
        var charged       = BillMoney.Round2(Math.Max(0, billTotal - cashDiscount));
        // Minor domain = BillMoney.RoundLong(x * 100): aligns with Web 2-dp and PaymentMath.
        var chargedMinor  = BillMoney.ToMinor(charged, currency);
        var billTotalMinor = BillMoney.ToMinor(billTotal, currency);
        // Corporate coverage is added to cashier payments so that Paid and Due include it.
        var coveredMinor  = BillBuilder.CoveredMinor(order.PosPayment?.Partials, order.PaidAmountMinor)
                          + corporateCoveredMinor;
        // Despite its name, chargedO is the rounded item subtotal and is stored in the quote's
        // Subtotal field.
        var chargedO      = BillMoney.Round2(subtotal);
        var orderDiscountO = BillMoney.Round2(orderDiscount);
        var serviceFeeO   = BillMoney.Round2(serviceFee);
        var deliveryFeeO  = BillMoney.Round2(deliveryFee);
        var tipO          = BillMoney.Round2(tip);
        var billTotalO    = billTotal;
        var cashDiscountO = cashDiscount;
        var chargedTotalO = charged;
        var paidO         = BillMoney.FromMinor(coveredMinor, currency);
        // Due is measured against the charged total after the cash discount and never goes below
        // zero.
        var dueO          = BillMoney.FromMinor(Math.Max(0, chargedMinor - coveredMinor), currency);
        // Fully-paid ⇔ covered ≥ charged total − 1 minor (Web MoneyGuard.isFullyPaid).
        var fullyCovered  = billTotalMinor > 0 && coveredMinor + 1 >= chargedMinor;
        var taxO          = tax;
        var packagingO   = BillMoney.Round2(packagingAmount);
        // With no packaging line, a non-zero amount is shown as a single unit priced at the whole
        // amount.
        var packagingQty = packagingAmount > 0 ? (packaging is { } pl ? pl.Item1 : 1) : 0;
        var packagingUnitO = packagingAmount > 0
            ? (packaging is { } pl2 ? BillMoney.FromMinor(pl2.Item2, currency) : BillMoney.Round2(packagingAmount))
            : 0;
        return new PayQuote(currency,
            chargedO, orderDiscountO, serviceFeeO, deliveryFeeO, tipO,
            billTotalO, cashDiscountO, chargedTotalO,
            paidO, dueO, fullyCovered, taxO, aot, packagingO, packagingQty, packagingUnitO);
    }
}

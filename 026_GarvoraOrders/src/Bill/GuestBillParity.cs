/*
 * Works out which adjustments make a guest pre-receipt differ from the fiscal total, then turns
 * them into one caveat line. Diffs checks an order and a location tax flag and lists the reasons
 * in a fixed order. Caveat joins the text for each reason and returns null when the list is empty.
 */
using Garvora.Core.Models;

namespace Garvora.Orders.Bill;

/// <summary>What the guest pre-receipt omits versus the KKT total.</summary>
public enum GuestBillDiff { TaxOnTop, ManualDiscount, Coupon, Delivery }

public sealed record GuestCaveatText(string AmountMayDiffer, string Tax, string ManualDiscount, string Coupon, string Delivery);

public static class GuestBillParity
{
    public static IReadOnlyList<GuestBillDiff> Diffs(OrderFile order, bool locationTaxOnTop)
    {
        var diffs = new List<GuestBillDiff>();
        // A null Tax makes the lifted comparison false, and a null Inclusive counts as not
        // inclusive.
        bool taxOnTop = order.Tax?.Rate > 0 && order.Tax?.Inclusive != true;
        if (locationTaxOnTop || taxOnTop) diffs.Add(GuestBillDiff.TaxOnTop);
        if ((order.DiscountAmount ?? 0) > 0) diffs.Add(GuestBillDiff.ManualDiscount);
        if ((order.CouponDiscount ?? 0) > 0) diffs.Add(GuestBillDiff.Coupon);
        // The comparison with "delivery" is exact and case-sensitive.
        if ((order.Delivery?.Fee ?? 0) > 0 && order.OrderType != "delivery") diffs.Add(GuestBillDiff.Delivery);
        return diffs;
    }

    /// <summary>The amount line names the reason; returns null when there is none to name.</summary>
    public static string? Caveat(IReadOnlyList<GuestBillDiff> diffs, GuestCaveatText s)
    {
        if (diffs.Count == 0) return null;
        // Any value not matched above, including Delivery, maps to the delivery text.
        string reasons = string.Join("; ", diffs.Select(d => d switch
        {
            GuestBillDiff.TaxOnTop => s.Tax,
            GuestBillDiff.ManualDiscount => s.ManualDiscount,
            GuestBillDiff.Coupon => s.Coupon,
            _ => s.Delivery
        }));
        // Every "{reasons}" placeholder is replaced; a template without one comes back unchanged.
        return s.AmountMayDiffer.Replace("{reasons}", reasons);
    }
}

namespace Garvora.Orders.Bill;

/// <summary>
/// A reason the guest bill differs.
/// </summary>
public enum GuestBillDiff { TaxOnTop, ManualDiscount, Coupon, Delivery, }

using System;
using System.Collections.Generic;

namespace Garvora.Pos.Kiosk;

/// <summary>
/// The kiosk's cash-desk view of the backend order: paid, still open and unpaid,
/// cancelled, or not readable at all.
/// </summary>
public enum KioskServerOrder { Paid, OpenUnpaid, Cancelled, Unreadable }

public static class KioskServerOrders
{
    static readonly HashSet<string> PaidStatuses = new() { "paid", "completed", "closed" };
    static readonly HashSet<string> CancelledStatuses = new()
        { "cancelled", "canceled", "rejected", "superseded", "voided" };

    /// Classifies the backend's order and payment status. A failed read is Unreadable;
    /// a cancelled status wins over any payment status.
    public static KioskServerOrder Of(string? status, string? paymentStatus, bool read = true)
    {
        if (!read) return KioskServerOrder.Unreadable;
        // Null statuses become empty strings, which match no set and so end as OpenUnpaid.
        var s = status?.Trim().ToLowerInvariant() ?? "";
        var p = paymentStatus?.Trim().ToLowerInvariant() ?? "";
        // Checked before payment, so status "cancelled" with payment "paid" is Cancelled.
        if (CancelledStatuses.Contains(s)) return KioskServerOrder.Cancelled;
        // Refunded and partially refunded orders still count as Paid.
        if (PaidStatuses.Contains(s) || p is "paid" or "refunded" or "partially_refunded")
            return KioskServerOrder.Paid;
        return KioskServerOrder.OpenUnpaid;
    }
}

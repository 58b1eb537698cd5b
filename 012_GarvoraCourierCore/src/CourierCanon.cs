using Garvora.Auth.Canon;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>
/// Canon for a courier's OWN order: the rules behind `takeVerdict`, `pickedUpVerdict`,
/// `codPaidVerdict` and `deliveredVerdict`. The courier-specific value is the HOLDER check
/// (a different colleague holds the order). The PAYMENT method is compared AS-GIVEN and
/// never defaulted: an unknown `expected` simply never matches, so a paid order with a
/// different method refutes rather than silently settling.
/// </summary>
public static class CourierCanon
{
    /// <summary>
    /// Statuses that mean the order has left the kitchen side; a holder seen with one of these has
    /// taken it.
    /// </summary>
    private static readonly HashSet<string> OnTheWayOrDone = ["delivering", "delivered", "completed"];
    /// <summary>
    /// Only these count as finished; "delivering" is on the way but not done.
    /// </summary>
    private static readonly HashSet<string> Done = ["delivered", "completed"];
    private static readonly HashSet<string> Dropped = ["cancelled", "rejected"];

    /// <summary>
    /// A missing courier or Sub reads as "", so an empty holder means nobody holds the order.
    /// </summary>
    private static string Holder(OrderFile det) => det.Courier?.Sub?.Trim() ?? "";
    /// <summary>
    /// Trimmed and lower-cased so "Delivered " and "delivered" match the sets above; null becomes
    /// "".
    /// </summary>
    private static string StatusLc(OrderFile det) => (det.Status?.Trim() ?? "").ToLowerInvariant();

    /// <summary>The dropped-status set (exposed for the raw-status path).</summary>
    public static bool IsDroppedStatus(string? status) =>
        status != null && Dropped.Contains(status.Trim().ToLowerInvariant());

    public static CanonVerdict TakeVerdict(OrderFile det, string mySub)
    {
        var holder = Holder(det);
        if (Dropped.Contains(StatusLc(det))) return CanonVerdict.Superseded;
        // Any non-empty holder other than me refutes; an empty holder leaves the take open.
        if (holder.Length > 0 && holder != mySub) return CanonVerdict.Superseded;
        if (holder == mySub && OnTheWayOrDone.Contains(StatusLc(det))) return CanonVerdict.Confirmed;
        return CanonVerdict.Pending;
    }

    /// <summary>
    /// `pickedUpAt` set on my order. Pending while unknown; a dropped order or another
    /// courier's hold refutes it.
    /// </summary>
    public static CanonVerdict PickedUpVerdict(OrderFile det, string mySub)
    {
        var holder = Holder(det);
        if (Dropped.Contains(StatusLc(det))) return CanonVerdict.Superseded;
        if (holder.Length > 0 && holder != mySub) return CanonVerdict.Superseded;
        // Whitespace-only pickedUpAt counts as unset.
        return string.IsNullOrWhiteSpace(det.Courier?.PickedUpAt)
            ? CanonVerdict.Pending
            : CanonVerdict.Confirmed;
    }

    /// <summary>Confirmed once the order has no holder and is neither on the way nor done.</summary>
    public static CanonVerdict ReturnedVerdict(OrderFile det, string mySub)
    {
        var holder = Holder(det);
        if (Dropped.Contains(StatusLc(det))) return CanonVerdict.Superseded;
        if (holder.Length > 0 && holder != mySub) return CanonVerdict.Superseded;
        if (holder.Length == 0 && !OnTheWayOrDone.Contains(StatusLc(det))) return CanonVerdict.Confirmed;
        return CanonVerdict.Pending;
    }

    /// <summary>
    /// `paymentStatus paid`, with the exact method when one is expected. The method is
    /// AS-GIVEN, never defaulted: a paid order with another method refutes.
    /// </summary>
    public static CanonVerdict CodPaidVerdict(OrderFile det, string? expectedMethod = null)
    {
        // Compared after trim and lower-casing, so "PAID" counts as paid.
        var paidNow = det.PaymentStatus?.Trim().ToLowerInvariant() == "paid";
        var wantMethod = expectedMethod?.Trim().ToLowerInvariant();
        // No expected method: any paid order settles.
        if (paidNow && wantMethod == null) return CanonVerdict.Confirmed;
        if (paidNow && det.PaymentMethod?.Trim().ToLowerInvariant() == wantMethod) return CanonVerdict.Confirmed;
        // Paid with a different method, or with no method on the order, refutes instead of staying
        // open.
        if (paidNow) return CanonVerdict.Superseded;
        // An unpaid order refutes only once dropped; otherwise payment may still arrive.
        return Dropped.Contains(StatusLc(det)) ? CanonVerdict.Superseded : CanonVerdict.Pending;
    }

    /// <summary>
    /// `delivered` by me. Another courier's hold, a dropped order, or a done order with an
    /// empty Sub disproves it. When an expected `takenAt` is given, a different live
    /// `takenAt` also refutes it (a pull/re-take of the same order).
    /// </summary>
    public static CanonVerdict DeliveredVerdict(OrderFile det, string mySub, string? expectedTakenAt = null)
    {
        var holder = Holder(det);
        var taken = det.Courier?.TakenAt?.Trim() ?? "";
        var status = StatusLc(det);
        // The holder check runs first, so another courier's hold refutes whatever the status.
        if (holder.Length > 0 && holder != mySub) return CanonVerdict.Superseded;
        // Only applies when both an expected and a live takenAt exist; an empty live value does
        // not refute.
        if (!string.IsNullOrWhiteSpace(expectedTakenAt) && taken.Length > 0 && taken != expectedTakenAt)
            return CanonVerdict.Superseded;
        if (Dropped.Contains(status)) return CanonVerdict.Superseded;
        // Done but with no holder means it was not delivered as mine, e.g. "delivered" with an
        // empty Sub refutes.
        if (Done.Contains(status) && holder.Length == 0) return CanonVerdict.Superseded;
        if (Done.Contains(status)) return CanonVerdict.Confirmed;
        return CanonVerdict.Pending;
    }
}

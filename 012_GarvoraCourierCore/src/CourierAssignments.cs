using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>
/// Pure relations between a courier surface's own authority and the live
/// fleet's canonical files (ESPEC-COURIER-001 §10.2/§12) — the shell obtains
/// validity from the single <see cref="CourierLifecycle"/> oracle, never by
/// re-implementing holder comparison.
/// </summary>
public static class CourierAssignments
{
    /// <summary>
    /// Resolves a PoD surface's target by its stored <c>OrderId</c> THROUGH
    /// the canonical holder view (ESPEC-DELIVERY-CORE-001 §6.3) — NOT a flat
    /// take-time comparison, so a visibly-orphaned order (canon ``taker_sub``
    /// empty, empty-guarded) or one with no dispatchable holder resolves
    /// EXACTLY as <c>GET /mode</c> decides, closing the PoD finder↔server
    /// divergence STR-COURIER-REAUDIT-POD-ORPHAN-001. Holder-invalid → no
    /// dispatchable target (<c>HolderStale</c>): the shell shows the
    /// "세션이 바뀜" notice and the take-selection finder is NOT
    /// auto-selected.
    /// </summary>
    public static PodTarget PodTargetOf(string? podOrderId,
        IReadOnlyList<CourierOrder> orders, string mySub, long nowMs)
    {
        var target = podOrderId is null
            ? null
            : orders.FirstOrDefault(o => o.OrderId == podOrderId);
        // A null id or an id absent from the list yields no target and no stale notice; only a
        // holder that is orphaned or changed sets the stale flag.
        if (target is null) return new PodTarget(null, false);
        var view = CourierLifecycle.HolderViewOf(target, mySub, nowMs);
        if (view.Mode is CourierLifecycle.HolderMode.NotMine)
            return new PodTarget(null, true);
        return new PodTarget(target, false);
    }

    /// <summary>
    /// Freezes a courier's OWN takenAt into the surface authority the instant
    /// it is seen the holder, so that the surface keeps that authority even
    /// after canon later changes - the canonical SUBJECT-1 freeze shape
    /// (<c>Garvora.Auth.Canon.CanonicalCore.CanonicalPipelineCore.FreezeTakenAt</c>)
    /// transferred to this surface slice.
    /// Non-holder / blank-sub → null ("no own assignment").
    /// </summary>
    public static OpenedAssignment? OpenedAssignmentOf(CourierOrder? order, string mySub)
    {
        if (order == null) return null;
        // Both sides are trimmed so surrounding whitespace never decides ownership; a blank own
        // sub never matches, even against a blank holder.
        var self = mySub?.Trim() ?? "";
        var holder = order.CourierSub?.Trim() ?? "";
        if (self.Length == 0 || holder != self) return null;
        // A missing takenAt is frozen as an empty string, not null.
        return new OpenedAssignment(order.OrderId, holder, order.TakenAt?.Trim() ?? "");
    }

    /// <summary>
    /// Per-fetch reconciliation of the OPEN surface against the live canon
    /// list — ONE derivation from ``(prev, openId, orders, mySub)``, no
    /// abandoned branch point (the canonical ``closeSurfaceAangeLei``
    /// precedent): a held authority lost reports WHY, and an open surface
    /// whose order left ``orders`` entirely keeps its frozen authority with
    /// ``None``. The adopt-on-open authored inside the fetch that OPENED the
    /// surface arrives as a NEW ``openId`` against a not-yet-frozen authority
    /// and simply re-freezes here.
    /// </summary>
    public static OpenOrderWatch WatchOpenOrder(
        OpenedAssignment? prev, string? openId, IReadOnlyList<CourierOrder> orders, string mySub)
    {
        if (openId is null) return new OpenOrderWatch(null, AssignmentLoss.None);
        var live = orders.FirstOrDefault(o => o.OrderId == openId);
        // A new or first open id re-freezes from the live row, so the adopt-on-open case never
        // reports a loss on the fetch that opened the surface.
        if (prev is null || prev.OrderId != openId)
            return new OpenOrderWatch(OpenedAssignmentOf(live, mySub), AssignmentLoss.None);
        // An order that left the list keeps the frozen authority; absence alone is not a loss.
        if (live == null) return new OpenOrderWatch(prev, AssignmentLoss.None);
        var curHolder = live.CourierSub?.Trim() ?? "";
        // Compared with the frozen sub, not with mySub, so a refreshed takenAt under the same
        // holder keeps the authority; the fallback to prev covers a holder that matches prev but
        // not mySub.
        if (curHolder == prev.Sub)
            return new OpenOrderWatch(
                OpenedAssignmentOf(live, mySub) ?? prev, AssignmentLoss.None);
        // Any other holder drops the authority: a non-blank holder is a handover, a blank one
        // means the order went back to open.
        return new OpenOrderWatch(null,
            curHolder.Length > 0 ? AssignmentLoss.HandedOver : AssignmentLoss.Unassigned);
    }

    /// <summary>
    /// One-shot notice basis when a held row disappears from a REDUCED fetch:
    /// a LIVE order now taken by someone else (``HandedOver``, naming skip) or
    /// one that went back to open (``Unassigned``). ``None`` when the order is
    /// simply absent / handed back with the same holder — nothing to say.
    /// </summary>
    public static AssignmentLoss LostAssignmentNotice(CourierOrder? live, string mySub)
    {
        if (live == null) return AssignmentLoss.None;
        var curHolder = live.CourierSub?.Trim() ?? "";
        var me = mySub?.Trim() ?? "";
        // Blank holder is checked apart so an order returned to open reports Unassigned, not
        // HandedOver, even when mySub is blank.
        if (curHolder.Length > 0 && curHolder != me) return AssignmentLoss.HandedOver;
        if (curHolder.Length == 0) return AssignmentLoss.Unassigned;
        return AssignmentLoss.None;
    }
}

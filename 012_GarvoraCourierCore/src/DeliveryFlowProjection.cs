using System.Globalization;
using Garvora.Delivery.Format;
using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Models;
using Garvora.Delivery.Tracking;

namespace Garvora.Courier.Core;

/// <summary>The screen's derived view — computed once per (order, state) so every renderer reads
/// the same facts instead of re-deriving phase, holder, nav and CoD logic over the raw state.
/// Core-owned so the render path never reaches back into core-internal UI state (#100).</summary>
public sealed record CourierDeliveryFlowView
{
    public required CourierOrder Order { get; init; }
    public required CourierLifecycle.HolderView Holder { get; init; }
    public required CourierFlowStep Step { get; init; }
    public bool CanTake { get; init; }
    /// <summary>Non-null <i>is</i> the "still publishing location" banner.</summary>
    public TrackPublishStatus? TrackBanner { get; init; }
    public IReadOnlyList<CourierMapStop> Stops { get; init; } = Array.Empty<CourierMapStop>();

    // ---- Lifecycle holder/attempt (null Holder.Mode == Open → the plain UI) ----
    public CourierLifecycle.ActionState? LifecycleAction { get; init; }
    public bool LifecycleBusy { get; init; }
    public bool CanRecheckLifecycle { get; init; }
    public bool CanDismissLifecycle { get; init; }
    public bool Unavailable { get; init; }
    public string? WaitUntil { get; init; }
    public bool Overdue { get; init; }
    public string? VenuePhone { get; init; }
    public bool ReturningCancelled { get; init; }

    // ---- Navigation ----
    public CourierLifecycle.VenueNav VenueNav { get; init; } = new(false, null, false);
    public bool ShowAddress { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    public bool CustomerContact { get; init; }
    public string? Phone { get; init; }

    // ---- CoD (display only — anti-steal; marking cash collected stays money truth) ----
    public CodCollection? Cod { get; init; }
    /// <summary>The collect line's amount, formatted once — a renderer appends the
    /// "Satın aldıklarını kasadan al" tail it owns.</summary>
    public string? CodAmountText { get; init; }

    // ---- Action visibility ----
    public bool ShowComplete { get; init; }
    public bool ShowLifecycleButtons { get; init; }
    public bool ShowLegacyReturn { get; init; }

    /// <summary>Who map-nav opens: the Return back at the venue, the customer while the delivery
    /// is the courier's own, otherwise nothing.</summary>
    public CourierNavTarget? Nav { get; init; }
    /// <summary>Optimistic claim/hand-back queued for the network (pending-actions).</summary>
    public CourierPending.Entry? Pending { get; init; }
    public bool Queued { get; init; }
}

public static class CourierReasons
{
    /// <summary>
    /// These wire codes are sent as they stand. A renderer localizes them, so renaming one changes
    /// what is sent.
    /// </summary>
    public static readonly IReadOnlyList<string> Return =
        ["customer_unavailable", "refused", "courier_issue", "other"];

    /// <summary>Active reason codes by availability polarity.</summary>
    public static IReadOnlyList<string> For(bool unavailable) =>
        unavailable ? CourierLifecycle.AttemptReasons : Return;

    /// <summary>The optional neutral-reason note, trimmed and bounded at 280 characters.</summary>
    public static string ClampNote(string? note) =>
        (note ?? "").Trim() is { Length: > 280 } n ? n[..280] : (note ?? "").Trim();
}

/// <summary>The one place the order-detail screen's visible facts are derived — over (order, ui,
/// now). Holder/cap/CoD/action rules are core's Delivery contract; this just shapes the result
/// for rendering.</summary>
public static class DeliveryFlowProjection
{
    /// <summary>The derived screen view of one order, or null when the order is not visible/loaded
    /// in the state (the card no longer resolves). Holder/cap/CoD/action rules are
    /// <see cref="CourierLifecycle"/>'s, stated once; this shapes the result for rendering.
    /// Every renderer reads this value instead of re-deriving phase, holder, nav, stops and CoD
    /// over the raw state.</summary>
    public static CourierDeliveryFlowView? Of(CourierUiState ui, string orderId, long nowMs)
    {
        // An unresolved order yields null. Callers treat that as the card no longer resolving.
        var o = ui.OrderById(orderId);
        if (o is null) return null;
        var me = ui.MySub;
        var mine = DeliveryAssignment.IsMyDelivery(o, me);
        var pickedUp = o.PickedUpAt is not null;
        var holder = CourierLifecycle.HolderViewOf(o, me, nowMs);
        // A Return counts as the courier's own delivery.
        var isReturn = holder.Mode == CourierLifecycle.HolderMode.Returning;
        // A Returning holder counts as owning the delivery even when the assignment check says
        // otherwise, so the flow never shows Take for it.
        var ownDelivery = mine || isReturn;
        var venue = ui.Locations.GetValueOrDefault(o.LocationId);
        var nav = CourierLifecycle.VenueNavOf(venue?.Lat, venue?.Lng, CourierFeed.VenueAddress(venue));
        var ls = ui.LifecycleActions.GetValueOrDefault(o.OrderId)?.State;
        // Busy covers only the two in-flight phases. Unconfirmed and Unknown offer a recheck, and
        // Rejected offers a dismiss, so the same phase never enables two of
        // these.
        var busy = ls?.Phase is CourierLifecycle.ActionPhase.Sending or CourierLifecycle.ActionPhase.Waiting;
        // Step precedence runs from not own, to Take, to Return, and only then to the pickup
        // state. A Return is always Returning, whatever PickedUpAt says.
        var step = !ownDelivery ? CourierFlowStep.Take
            : isReturn ? CourierFlowStep.Returning
            : !pickedUp ? CourierFlowStep.PickUp
            : CourierFlowStep.Deliver;
        var stops = new List<CourierMapStop>();
        // Stop IDs "rest" and "me" are fixed keys, so a renderer can tell these stops apart from
        // the customer stop, which is keyed by order ID. The venue stop is added only when both
        // coordinates are present.
        if (venue is { Lat: { } vLat, Lng: { } vLng }) stops.Add(new CourierMapStop("rest", vLat, vLng, CourierMapStopKind.Restaurant));
        // A Return goes back to the venue, so the customer pin is left off the map. Order: venue,
        // then customer, then courier, and only the stops with coordinates appear.
        if (o is { Lat: { } cLat, Lng: { } cLng } && !isReturn)
            stops.Add(new CourierMapStop(o.OrderId, cLat, cLng, CourierMapStopKind.Order,
                o.OrderNumber?.ToString(CultureInfo.InvariantCulture), o.Status));
        if (ui.LastLocation is { } me2) stops.Add(new CourierMapStop("me", me2.Lat, me2.Lng, CourierMapStopKind.Courier));
        // A Return carries no cash to collect, so the CoD plan is skipped. A null Cod then leaves
        // CodAmountText null as well.
        var cod = isReturn ? null : o.CodCollectionPlan();
        return new CourierDeliveryFlowView
        {
            Order = o,
            Holder = holder,
            Step = step,
            CanTake = CourierFeed.Claimable(o.Status),
            TrackBanner = CourierLifecycle.TrackBannerVisible(
                holder.Mode, mine, o.Status, ui.PublishState.NeedsAttention)
                ? ui.PublishState.Status : null,
            Stops = stops,
            LifecycleAction = ls,
            LifecycleBusy = busy,
            CanRecheckLifecycle = ls?.Phase is CourierLifecycle.ActionPhase.Unconfirmed
                or CourierLifecycle.ActionPhase.Unknown,
            CanDismissLifecycle = ls?.Phase is CourierLifecycle.ActionPhase.Rejected,
            Unavailable = holder.Mode == CourierLifecycle.HolderMode.Unavailable,
            WaitUntil = holder.WaitUntil,
            Overdue = holder.Overdue,
            VenuePhone = string.IsNullOrWhiteSpace(venue?.Phone) ? null : venue!.Phone,
            ReturningCancelled = isReturn && holder.Cancelled,
            VenueNav = nav,
            ShowAddress = !isReturn,
            Notes = new[] { o.DeliveryNotes, o.OrderNotes }.Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!).ToList(),
            CustomerContact = holder.CustomerContact,
            Phone = holder.CustomerContact && !string.IsNullOrWhiteSpace(o.Phone) ? o.Phone : null,
            Cod = cod,
            CodAmountText = cod switch
            {
                CodCollection.Collect c => DeliveryFormat.FormatPrice(c.Amount, o.Currency),
                CodCollection.Nothing { Paid: true } => DeliveryFormat.FormatPrice(o.Total, o.Currency),
                _ => null,
            },
            ShowComplete = step == CourierFlowStep.Deliver && holder.Mode != CourierLifecycle.HolderMode.Unavailable,
            ShowLifecycleButtons = step == CourierFlowStep.Deliver && holder.Mode == CourierLifecycle.HolderMode.InTransit,
            ShowLegacyReturn = mine && holder.CanLegacyReturn,
            Nav = step switch
            {
                CourierFlowStep.Returning => nav.CanNavigate
                    ? new CourierNavTarget(venue?.Lat, venue?.Lng, nav.AddressText)
                    : null,
                CourierFlowStep.PickUp or CourierFlowStep.Deliver
                    => new CourierNavTarget(o.Lat, o.Lng, o.Address),
                _ => null,
            },
            Pending = ui.PendingActions.GetValueOrDefault(o.OrderId),
            Queued = ui.QueuedActions.ContainsKey(o.OrderId),
        };
    }

    /// <summary>The localized-failure-reason form's required snapshot, resolved from state for a
    /// pre-submit wire value (null while the order is no longer resolvable — the caller closes
    /// the form with a refresh instead). Core's constructor is the single validity contract.</summary>
    public static CourierLifecycle.DecisionSnapshot? ReasonFormSnapshot(CourierUiState ui, string orderId, long nowMs)
    {
        var o = ui.OrderById(orderId);
        // Returns null rather than a partial snapshot, so the form can close with a refresh.
        return o is null ? null : CourierLifecycle.SnapshotOf(o, ui.MySub, nowMs);
    }
}

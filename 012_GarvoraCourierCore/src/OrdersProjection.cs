/*
 * Builds the immutable view model for the courier's orders screen from the current UI state and a
 * clock value in milliseconds. `Of` reads the precomputed sections and notice, turns each order
 * into a card through `Card`, and adds the settlement cash, snapshot and live-socket flags. `Card`
 * combines the holder view from `CourierLifecycle` with the location lookup, pending and queued
 * actions, and the route selection held in the UI state. The small `*Of` helpers map raw status
 * and payment strings to display enums.
 */
using Garvora.Core.Net;
using Garvora.Delivery;
using Garvora.Delivery.Format;
using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>Overview'da gövdenin hazır gelmesi.</summary>
public sealed record CourierOrdersView
{
    public bool Empty { get; init; }
    public EmptyKind EmptyKind { get; init; }
    /// <summary>
    /// Null whenever Empty is set, even if the notice carries an alert.
    /// </summary>
    public FeedAlert? Alert { get; init; }
    public bool AlertHintIncomplete { get; init; }
    public bool HistoryPartial { get; init; }
    /// <summary>
    /// Count of deferred history entries, copied unchanged from the notice.
    /// </summary>
    public int HistoryDeferred { get; init; }
    public bool HistoryStandalone { get; init; }
    /// <summary>
    /// Holds one section per non-empty bucket, in the order MyActive, Ready, Preparing; stays empty
    /// when Empty is set.
    /// </summary>
    public IReadOnlyList<CourierOrderSection> Sections { get; init; } = [];
    public IReadOnlyList<CourierOrderCard> DeliveredToday { get; init; } = [];
    /// <summary>
    /// Cash total of today's delivered orders; the text form is set only when this is above zero.
    /// </summary>
    public double CashToSettle { get; init; }
    public string? CashToSettleText { get; init; }
    public bool SnapshotBanner { get; init; }
    /// <summary>
    /// Last fetch time from the capability, or null when there is no capability.
    /// </summary>
    public long? SnapshotAtMs { get; init; }
    public bool TrackingGrantCta { get; init; }
    /// <summary>WS canlı mı — "üzerimdeki siparişleri göster" satırı.</summary>
    public bool Live { get; init; }
}

/// <summary>Struct domain → CourierOrderCard. Bütün kurallar burada, tek kez.</summary>
public static class OrdersProjection
{
    /// <summary>
    /// Both "ready" and "awaiting_pickup" map to AwaitingPickup, and "rejected" and "refunded"
    /// count as Cancelled. Any unlisted string falls back to New, so an unknown status shows like a
    /// fresh order.
    /// </summary>
    public static CourierStatusKind StatusOf(string status) => status switch
    {
        "new" => CourierStatusKind.New,
        "awaiting_pickup" or "ready" => CourierStatusKind.AwaitingPickup,
        "in_progress" => CourierStatusKind.InProgress,
        "delivering" => CourierStatusKind.Delivering,
        "delivered" => CourierStatusKind.Delivered,
        "returning" => CourierStatusKind.Returning,
        "cancelled" or "rejected" or "refunded" => CourierStatusKind.Cancelled,
        _ => CourierStatusKind.New,
    };

    /// <summary>
    /// Cancelled, new and in-progress statuses, and any unknown status, all get the Neutral accent;
    /// only "returning" gets Warn.
    /// </summary>
    public static CourierAccent AccentOf(string status) => status switch
    {
        "awaiting_pickup" or "ready" => CourierAccent.AwaitingPickup,
        "delivering" => CourierAccent.Delivering,
        "returning" => CourierAccent.Warn,
        "delivered" => CourierAccent.Delivered,
        _ => CourierAccent.Neutral,
    };

    /// <summary>
    /// Only "online" looks at PaymentStatus, and only the exact value "paid" counts as paid. Every
    /// other method string, including null, shows as Cash.
    /// </summary>
    public static CourierPaymentBadge PaymentOf(CourierOrder o) =>
        o.PaymentMethod switch
        {
            "online" => o.PaymentStatus == "paid"
                ? CourierPaymentBadge.OnlinePaid : CourierPaymentBadge.OnlinePending,
            "card-on-delivery" => CourierPaymentBadge.CardOnDelivery,
            _ => CourierPaymentBadge.Cash,
        };

    /// <summary>
    /// Unavailable mode picks WaitOver or WaitUntil based on Overdue, and Returning mode splits on
    /// Cancelled; all other modes show no lifecycle line.
    /// </summary>
    public static CourierLifecycleLine LifecycleLineOf(CourierLifecycle.HolderView h) =>
        h.Mode switch
        {
            CourierLifecycle.HolderMode.Unavailable => h.Overdue ? CourierLifecycleLine.WaitOver
                : CourierLifecycleLine.WaitUntil,
            CourierLifecycle.HolderMode.Returning => h.Cancelled ? CourierLifecycleLine.ReturningCancelled
                : CourierLifecycleLine.Returning,
            _ => CourierLifecycleLine.None,
        };

    /// <summary>
    /// Builds one card. The holder view decides whether the card shows the customer or the venue,
    /// whether the phone is exposed, and whether the primary action is Take. The stale flag
    /// switches a claimable order's take state to NeedsFreshData.
    /// </summary>
    public static CourierOrderCard Card(CourierUiState ui, CourierOrder order, long nowMs,
        bool inRoute, bool stale)
    {
        var h = CourierLifecycle.HolderViewOf(order, ui.MySub, nowMs);
        // Returning mode means the order is headed back, so the card shows the venue instead of the
        // customer address and navigates there.
        var returning = h.Mode == CourierLifecycle.HolderMode.Returning;
        // A missing location leaves loc null, so every venue field below is read null-safely and
        // the venue name resolves to null.
        ui.Locations.TryGetValue(order.LocationId, out var loc);
        var venue = CourierLifecycle.VenueNavOf(loc?.Lat, loc?.Lng, loc?.Address);
        var claimable = CourierFeed.Claimable(order.Status);
        // Urgency is shown only for active orders not being returned to a facility; an OnTime
        // result becomes null, so the card carries urgency only when it differs from the default.
        var urgency = order.IsActive && !returning
            ? DeliveryUrgencies.Of(order, nowMs) is var u && u != DeliveryUrgency.OnTime ? (DeliveryUrgency?)u : null
            : null;
        // Joins the preview names and appends the hidden count. For example, a preview of
        // ["Pizza","Cola"] with ItemsCount 5 gives "Pizza · Cola …+3"; an empty preview gives
        // null.
        var items = order.ItemsPreview.Count == 0 ? null
            : string.Join(" · ", order.ItemsPreview)
              + (order.ItemsCount > order.ItemsPreview.Count
                  ? $" …+{order.ItemsCount - order.ItemsPreview.Count}" : "");

        // Primary is Take only when the order isn't this courier's and isn't already "delivering";
        // otherwise the card opens the order.
        return new CourierOrderCard
        {
            Order = order,
            Status = StatusOf(order.Status),
            Urgency = urgency,
            Accent = AccentOf(order.Status),
            Elapsed = DeliveryFormat.FormatElapsed(nowMs, order.CreatedAt),
            Lifecycle = LifecycleLineOf(h),
            WaitUntil = h.WaitUntil,
            LifecycleAction = ui.LifecycleActions.GetValueOrDefault(order.OrderId)?.State,
            Returning = returning,
            VenueName = returning ? loc?.DisplayName?.Trim() is { Length: > 0 } v ? v : null : null,
            VenueAddress = returning ? venue.AddressText : null,
            VenueNoCoords = returning && venue.ShowNoCoordsHint,
            Address = returning ? null : order.Address,
            DistanceKm = returning ? null : order.DistanceKm,
            NoCoords = !order.HasCoords && order.IsActive && !returning,
            Notes = new[] { order.DeliveryNotes, order.OrderNotes }
                .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!).ToList(),
            CustomerName = order.CustomerName,
            Payment = PaymentOf(order),
            TotalText = DeliveryFormat.FormatPrice(order.Total, order.Currency),
            ItemsPreview = items,
            Stale = stale,
            Active = order.IsActive,
            Primary = order.Status != "delivering" && h.Mode == CourierLifecycle.HolderMode.NotMine
                ? CourierPrimaryAction.Take : CourierPrimaryAction.Open,
            TakeState = !claimable ? CourierTakeState.Preparing
                : stale ? CourierTakeState.NeedsFreshData : CourierTakeState.Enabled,
            Nav = !returning ? new CourierNavTarget(order.Lat, order.Lng, order.Address)
                : venue.CanNavigate ? new CourierNavTarget(loc?.Lat, loc?.Lng, venue.AddressText) : null,
            Phone = h.CustomerContact && !string.IsNullOrWhiteSpace(order.Phone) ? order.Phone : null,
            CanAddToRoute = CourierFeed.CanAddToRoute(order, loc),
            InRoute = inRoute,
            Pending = ui.PendingActions.GetValueOrDefault(order.OrderId),
            Queued = ui.QueuedActions.ContainsKey(order.OrderId),
        };
    }

    /// <summary>
    /// Assembles the screen view. When the notice reports Empty, sections, delivered cards, the
    /// alert and the standalone history flag are cleared. The cash totals are still computed from
    /// DeliveredToday either way.
    /// </summary>
    public static CourierOrdersView Of(CourierUiState ui, long nowMs)
    {
        var s = ui.Sections;
        var notice = s.Notice;
        // Marks a card InRoute only when the caller allows route membership and the order id is in
        // the current route selection. Staleness comes from the section's StaleIds set.
        CourierOrderCard Card(CourierOrder o, bool route) =>
            OrdersProjection.Card(ui, o, nowMs, route && ui.RouteSelection.Contains(o.OrderId), s.StaleIds.Contains(o.OrderId));
        var sections = new List<CourierOrderSection>();
        void Add(CourierSectionKind k, IReadOnlyList<CourierOrder> list)
        {
            // Empty buckets add no section, so the UI never receives a section with zero cards.
            if (list.Count > 0) sections.Add(new CourierOrderSection(k, list.Select(o => Card(o, true)).ToList()));
        }
        // The call order fixes the on-screen order of the sections.
        Add(CourierSectionKind.MyActive, s.MyActive);
        Add(CourierSectionKind.Ready, s.Ready);
        Add(CourierSectionKind.Preparing, s.Preparing);
        // Computed before the Empty check, so CashToSettle reflects the delivered orders even when
        // the view is empty.
        var cash = DeliveryFormat.CashToSettle(s.DeliveredToday);
        // The currency comes from the first delivered order only; with no deliveries it is null,
        // and cash is then zero, so no text is formatted.
        var cashCur = s.DeliveredToday.FirstOrDefault()?.Currency;

        return new CourierOrdersView
        {
            Empty = notice.Empty,
            EmptyKind = notice.EmptyKind,
            Alert = notice.Empty ? null : notice.Alert,
            AlertHintIncomplete = notice.AlertHintIncomplete,
            HistoryPartial = notice.HistoryPartial,
            HistoryDeferred = notice.HistoryDeferred,
            HistoryStandalone = !notice.Empty && notice.HistoryStandalone,
            Sections = notice.Empty ? [] : sections,
            DeliveredToday = notice.Empty ? [] : s.DeliveredToday.Select(o => Card(o, false)).ToList(),
            CashToSettle = cash,
            CashToSettleText = cash > 0 ? DeliveryFormat.FormatPrice(cash, cashCur) : null,
            SnapshotBanner = ui.Capability?.ShowSnapshotBanner == true,
            SnapshotAtMs = ui.Capability?.LastFetchMs,
            TrackingGrantCta = CourierCapability.ShowTrackingGrantCta(ui.Capability,
                ui.TrackingBlocked, ui.Online),
            Live = ui.Socket == WsState.Connected,
        };
    }
}

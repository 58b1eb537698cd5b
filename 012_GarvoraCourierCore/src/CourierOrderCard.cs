using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>
/// One order, fully prepared for display: every label, colour key and display string is
/// already formatted. Renderer-agnostic — the desktop and the Android app draw the same card.
/// </summary>
/// <param name="Accent">
/// The colour family for the status chip — NOT the phone's accent: red is the payment colour
/// everywhere (the phone's old card coloured pay-now red, freshness amber and cashout blue).
/// </param>
/// <param name="Urgency">Set only when the expectation is blown — the “passed Nmin” chip.</param>
/// <param name="Elapsed">How long since the order was placed, as designed (“7m ago”).</param>
/// <param name="WaitUntil">The “Niet eerder” deadline line, or null when irrelevant.</param>
/// <param name="LifecycleAction">The courier's single state-advancing button for this order.</param>
/// <param name="Returning">True when this tour is going back for a confirmed item.</param>
/// <param name="VenueName">The courier's convenient destination label.</param>
/// <param name="VenueAddress">The courier's convenient destination address.</param>
/// <param name="VenueNoCoords">The convenient destination cannot be routed.</param>
/// <param name="Address">The physical customer address.</param>
/// <param name="DistanceKm">Straight-line distance, or null when this order cannot be measured.</param>
/// <param name="NoCoords">This order has no pin, so it cannot be sorted by distance.</param>
/// <param name="Notes">Free-text notes, trimmed; shown as given — never summarised.</param>
/// <param name="Payment">The payment badge, pre-labelled.</param>
/// <param name="TotalText">The order total, or null when unpriced.</param>
/// <param name="ItemsPreview">
/// Short line items for confirmation. Full text remains in Order.Items.
/// </param>
/// <param name="Stale">Ignored ~10+ minutes — shown, never auto-removed.</param>
/// <param name="Active">
/// True when this order is a live tour stop — drawn with a red edge rather than an amber state.
/// A one-order tour shows this way immediately while geometry is building.
/// </param>
/// <param name="TakeState">Whether Take works, and where the courier was pointed instead.</param>
/// <param name="Pending">The undelivered write bound to this order, if any.</param>
/// <param name="Queued">
/// True when this order was queued to ride the live route. The renderer shows a queued card
/// in the Taken section, dimmed, with its position — every one of the courier's orders is
/// on exactly one side.
/// </param>
public sealed record CourierOrderCard
{
    /// <summary>
    /// The source order stays attached so full item text and raw fields remain reachable behind the
    /// formatted values.
    /// </summary>
    public required CourierOrder Order { get; init; }

    public required CourierStatusKind Status { get; init; }
    public required CourierAccent Accent { get; init; }
    public DeliveryUrgency? Urgency { get; init; }

    /// <summary>
    /// Empty until the builder formats it; a renderer drawing a default card shows no age label.
    /// </summary>
    public string Elapsed { get; init; } = "";
    /// <summary>
    /// The default lifecycle line carries no phase and an empty local event, so a card built
    /// without one still renders without null checks on its parts.
    /// </summary>
    public CourierLifecycleLine Lifecycle { get; init; } = CourierLifecycleLine.None;
    public string? WaitUntil { get; init; }
    public CourierLifecycle.ActionState LifecycleAction { get; init; }
    public bool Returning { get; init; }

    public string VenueName { get; init; } = "";
    public string VenueAddress { get; init; } = "";
    public bool VenueNoCoords { get; init; }
    public string? Address { get; init; }
    public double? DistanceKm { get; init; }
    public bool NoCoords { get; init; }

    /// <summary>
    /// Defaults to an empty list, so renderers can iterate notes without a null check.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = [];
    public string? CustomerName { get; init; }

    /// <summary>
    /// Defaults to the no-badge value, so a card without payment data shows no payment chip.
    /// </summary>
    public CourierPaymentBadge Payment { get; init; } = CourierPaymentBadge.Cash;
    /// <summary>
    /// Defaults to an empty string, so an unset total renders as blank text rather than null.
    /// </summary>
    public string TotalText { get; init; } = "";

    public string? ItemsPreview { get; init; }

    public bool Stale { get; init; }
    public bool Active { get; init; }

    public CourierPrimaryAction Primary { get; init; }
    public CourierTakeState TakeState { get; init; }
    public CourierNavTarget Nav { get; init; }
    public string? Phone { get; init; }
    /// <summary>
    /// Derived on every read from Phone rather than stored, so the call and chat links can never
    /// disagree with the number shown; a null Phone is passed through to the formatter as is.
    /// </summary>
    public string? TelUri => Delivery.Format.DeliveryIntents.TelUri(Phone);
    public string? WhatsAppUrl => Delivery.Format.DeliveryIntents.WhatsAppUrl(Phone);

    /// <summary>
    /// True when this order has a place the courier can work on — a pin or a venue address to
    /// route to. Both routing back-ends need only coordinates later; a phone line cannot be
    /// routed on, which is why the distance queue's requirement is a pin, not a name.
    /// </summary>
    public bool CanAddToRoute { get; init; }

    /// <summary>
    /// True when this order is in the live route's queue — the card shows a queued mark and
    /// stays there, and the menu swaps the add entry for a remove one.
    /// </summary>
    public bool InRoute { get; init; }

    /// <summary>
    /// Null when no write is outstanding for this order.
    /// </summary>
    public CourierPending.Entry? Pending { get; init; }
    /// <summary>
    /// Independent of InRoute; the two flags are set separately by whoever builds the card.
    /// </summary>
    public bool Queued { get; init; }
}

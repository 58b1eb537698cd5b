using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Business.Notify;

/// <summary>
/// Which business layer a push notification speaks for.
/// </summary>
public enum PushKind
{
    Reservation,
    Order,
    /// <summary>The lead layer: a callback request or a website-widget form.</summary>
    Lead,
}

/// <summary>
/// Translates a push message's payload into something a cashier can read, for
/// the <c>business</c> layer's notifications (the layered notification
/// system, PRD §8.4 — reservation created / order placed / order ready, and
/// new leads).
///
/// Every type <c>ReservationEvents.sendRsv</c> (backend/src/lib/push.ts) and
/// <c>OrderEvents</c> (backend/src/lib/orderEvents.ts) publish is mapped here.
/// Anything else is an internal event (an agent no-answer) that must
/// never arrive on a staff phone as a "notification" — those simply are not
/// mapped.
///
/// The wording is deliberately distinct from the customers' own pushes (which
/// the backend words as "จอง…/ออเดอร์…" for the person who made the request):
/// these are alerts about the business doing something, not messages about
/// the customer.
/// </summary>
public static class PushPresenter
{
    /// <summary>
    /// A new reservation — from the public booking wizard, or a reschedule
    /// (the backend folds a reschedule into this same type).
    /// </summary>
    public const string TypeRsvNew = "reservation:new";

    public const string TypeRsvCancelled = "reservation:cancelled";
    public const string TypeRsvMoved = "reservation:moved";

    public const string TypeOrderNew = "order:new";
    public const string TypeOrderReady = "order:ready";
    public const string TypeOrderAwaitingPickup = "order:awaiting_pickup";

    /// <summary>Order-level layered event: ready/awaiting pickup/shipped/delivered.</summary>
    public const string TypeOrderUpdate = "order:update";

    /// <summary>The backend data-event type a new lead is published as.</summary>
    public const string TypeLeadNew = "lead:new";

    /// <summary>Catalogue event name for a new lead (keeps sync with the publish site).</summary>
    public const string EventLeadNew = "lead.new";

    /// <summary><c>CallbackRequests</c> is a backend tab, not a page of its
    /// own (frontend/src/pages/CustomersPage.tsx <c>?tab=callbacks</c>) — the
    /// only deep link this view ever had. Kept as a named constant the
    /// backend <c>buildNotification()</c> (JS) and the test suite both
    /// reference, so a rename here has one place to land.</summary>
    public const string LeadPathCallbacks = "/customers?tab=callbacks";

    /// <summary>The fallback lead path: opens the leads page when the payload
    /// carries no usable deep link and the lead is not a callback request.</summary>
    public const string LeadPathLeads = "/leads";

    /// <summary>
    /// True only for the lead layer — never for reservation/order — decided
    /// structurally by the event type (the same rule the backend and the
    /// device's layerOf() apply), NOT by the presence of a specific field.
    /// A lead counts when <c>type</c> is <see cref="TypeLeadNew"/> or
    /// <see cref="EventLeadNew"/>, or when <c>t</c> is <see cref="EventLeadNew"/>.
    /// </summary>
    public static bool IsLead(IReadOnlyDictionary<string, string>? d) =>
        d != null && (d.GetValueOrDefault("type") == TypeLeadNew ||
                      d.GetValueOrDefault("type") == EventLeadNew ||
                      d.GetValueOrDefault("t") == EventLeadNew);

    /// <summary>
    /// Resolve the LINE in-app alert link for a lead from the push <c>data</c>
    /// payload — the same route logic the background push uses (an
    /// <c>admin:…</c> deep link wins; otherwise callbacks → Callback
    /// Requests, widget leads → Leads). Keep in step with
    /// <see cref="Present"/> and the backend <c>buildNotification()</c>.
    /// </summary>
    public static string LeadAdminPath(IReadOnlyDictionary<string, string>? d) =>
        LineAlertPush.SafeAdminPath(d.GetValueOrDefault("link"))
        ?? (((d.GetValueOrDefault("source") ?? "").Trim() == "callback")
            ? LeadPathCallbacks
            : LeadPathLeads);

    /// <summary>
    /// The store-facing text for a push message's data payload, or null when
    /// its type is not a layered business notification (internal events, an
    /// agent-disabled ping, a payload without a known type).
    ///
    /// Every field the wording needs comes from the payload and is the data
    /// event's own description; this never fetches and never guesses.
    /// Title from the payload wins when present, so a future
    /// backend edit to the wording shows at once without a mobile release.
    /// </summary>
    public static PushNotice? Present(IReadOnlyDictionary<string, string>? d,
        NotifyLabels n)
    {
        // A null payload is read as an empty type and blank title and body, so it falls through to
        // the null result below.
        var type = d?.GetValueOrDefault("type") ?? "";
        var title = NonBlank(d?.GetValueOrDefault("title"));
        var body = NonBlank(d?.GetValueOrDefault("body"));

        // Checked before the type switch because a lead can be flagged by "t" alone while "type"
        // names no mapped kind.
        if (IsLead(d))
        {
            return Lead(d, title, body, n);
        }

        // Any type not listed here yields null, which keeps unmapped events from ever being shown.
        return type switch
        {
            TypeRsvNew or TypeRsvCancelled or TypeRsvMoved => new PushNotice(
                PushKind.Reservation,
                title ?? type switch
                {
                    TypeRsvCancelled => n.CancelledReservation,
                    TypeRsvMoved => n.MovedReservation,
                    _ => n.NewReservation,
                },
                body ?? n.OpenToView,
                NonBlank(d.GetValueOrDefault("reservationId"))),
            TypeOrderNew or TypeOrderReady or TypeOrderAwaitingPickup => new PushNotice(
                PushKind.Order,
                title ?? (type == TypeOrderNew ? n.NewOrder : n.OrderReady) + " · " +
                OrderLabel(d, n),
                body ?? OrderSummary(d, n),
                NonBlank(d.GetValueOrDefault("orderId"))),
            _ => null,
        };
    }

    /// <summary>The lead layer's text. The backend builder
    /// (backend/src/lib/data-notifications.ts) already words "ลูกค้าขอให้โทรกลับ"
    /// vs "มีลีดจากเว็บไซต์ใหม่" itself; this only differs by `source` when a
    /// payload carries no body, never re-wording what shipped.</summary>
    private static PushNotice Lead(IReadOnlyDictionary<string, string>? d, string? title,
        string? body, NotifyLabels n)
    {
        // Trimmed here to match the callback test in LeadAdminPath, so the body wording and the
        // admin link agree.
        var source = (d.GetValueOrDefault("source") ?? "").Trim();
        var callback = source == "callback";
        // A whitespace-only id counts as absent, so the notice then has no target.
        var number = NonBlank(d.GetValueOrDefault("leadId"))?.Trim();
        // The target is prefixed with the source when one exists, for example source "callback"
        // with leadId "42" gives "callback:42", and a lead without a source gives just "42".
        return new PushNotice(
            PushKind.Lead,
            title ?? n.NewLead,
            body ?? (callback ? n.LeadCallback : n.LeadWebsite),
            number == null ? null : (source.Length == 0 ? number : $"{source}:{number}"),
            LeadAdminPath(d));
    }

    /// <summary>
    /// The order's number, or a fallback word — never a customer's
    /// name (the alert goes to every staff member).
    /// </summary>
    private static string OrderLabel(IReadOnlyDictionary<string, string>? d, NotifyLabels n)
    {
        // Only the order number is used, so a payload with no number shows the fallback word
        // rather than anything else from the payload.
        var number = NonBlank(d.GetValueOrDefault("orderNumber"));
        return number == null ? n.OrderFallback : "#" + number;
    }

    /// <summary>
    /// Items and total from the payload. Falls back to the "open" prompt when
    /// neither is present (an older backend, a cancel) so the alert still
    /// says something useful.
    /// </summary>
    private static string OrderSummary(IReadOnlyDictionary<string, string>? d, NotifyLabels n)
    {
        // Count is added before total, so with both present the body reads, for example, "Items: 3
        // · Total: 250".
        var parts = new System.Collections.Generic.List<string>();
        var count = NonBlank(d.GetValueOrDefault("itemCount"));
        if (count != null) parts.Add(n.SummaryItems + ": " + count);
        var total = NonBlank(d.GetValueOrDefault("totalAmount"));
        if (total != null) parts.Add(n.SummaryTotal + ": " + total);

        // An empty list means neither field was present, and in that case the body prompts staff
        // to open the order.
        return parts.Count ==0 ? n.OpenOrder : string.Join(" · ", parts);
    }

    /// <summary>
    /// Whitespace-only values count as missing, so a blank payload field falls back to the label
    /// instead of showing empty text.
    /// </summary>
    private static string? NonBlank(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s;
}

/*
 * Works out whether a reservation's dine-in ticket is held as a preorder, and which held lines to
 * release. Only reservations with no service item and no resource qualify. Pending or confirmed
 * status keeps the hold, while seated or completed allows an automatic release. Release goes one
 * course at a time: ReleaseLineIds picks the live held lines of the lowest course, and
 * ReleasePayload turns them into unheld item changes. The remaining helpers parse times for
 * scheduling and the banner, and sort order statuses into settled or void.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

public static class ReservationPreorder
{
    public const int VisitOrderMaxAttempts = 6;

    private static readonly HashSet<string> PreorderStatuses = new() { "pending", "confirmed" };

    public static bool Eligible(Reservation? r) => r != null && string.IsNullOrEmpty(r.ServiceItemId) && string.IsNullOrEmpty(r.ResourceId);

    public static bool Phase(Reservation? r) => Eligible(r) && PreorderStatuses.Contains(r!.Status);

    // Guests actually arrived — seated or checked out.
    public static bool GuestsArrived(Reservation? r) => Eligible(r) && (r!.Status == "seated" || r.Status == "completed");

    /// <summary>
    /// A zero or negative quantity counts as cancelled, just like a cancelled or rejected workflow
    /// status.
    /// </summary>
    public static bool Cancelled(TicketLine l) => l.Quantity <= 0 || l.WorkflowStatus is "cancelled" or "rejected";

    /// <summary>
    /// An empty list also passes, because All over no lines is true, so HoldActive can hold for an
    /// empty ticket.
    /// </summary>
    public static bool Unreleased(IReadOnlyList<TicketLine> saved) => saved.All(l => Cancelled(l) || l.Held);

    public static bool HasHeld(IReadOnlyList<TicketLine> saved) => saved.Any(l => l.Held && !Cancelled(l));

    public static bool HoldActive(Reservation? r, string orderType, IReadOnlyList<TicketLine> saved)
        => orderType == "dine-in" && Phase(r) && Unreleased(saved);

    public static int? FirstHeldCourse(IReadOnlyList<TicketLine> saved)
    {
        int? first = null;
        foreach (var l in saved)
            if (l.Held && !Cancelled(l))
                first = first is { } f && f < CourseOf(l) ? f : CourseOf(l);
        return first;
    }

    public static IReadOnlyList<string> ReleaseLineIds(IReadOnlyList<TicketLine> saved)
    {
        if (FirstHeldCourse(saved) is not { } course) return Array.Empty<string>();
        // Only lines of that single lowest course are released, so later held courses stay held
        // until a further call.
        return [.. saved.Where(l => l.Held && !Cancelled(l) && CourseOf(l) == course).Select(l => l.LineId)];
    }

    public static bool ShouldAutoRelease(Reservation? r, string orderType, IReadOnlyList<TicketLine> saved)
        => orderType == "dine-in" && GuestsArrived(r) && Unreleased(saved) && HasHeld(saved);

    // A future expected time becomes the scheduled moment. Null when there's
    // no time to hand off, or it has already gone by — a walk-in fires now,
    // it isn't scheduled into the past.
    public static string? DefaultScheduleAt(string? start, long nowMs)
    {
        if (string.IsNullOrWhiteSpace(start)
            || !DateTimeOffset.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when))
            return null;
        var ms = when.ToUnixTimeMilliseconds();
        // A time equal to now is treated as already gone, so nothing is scheduled for the current
        // instant.
        if (ms <= nowMs) return null;
        // The result is normalised to UTC with millisecond precision, so an input at a +02:00
        // offset comes out two hours earlier with a Z suffix.
        return DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    // The visit order is V+rsvId; later attempts carry an R suffix.
    public static string VisitOrderId(string rsvId, int attempt = 0) => attempt <= 0 ? "V" + rsvId : $"V{rsvId}R{attempt + 1}";

    public static bool Settled(string? status, string? paymentStatus)
    {
        var s = (status ?? "").ToLowerInvariant();
        var p = (paymentStatus ?? "").ToLowerInvariant();
        // Either field alone can mark the order settled. Matching ignores case, and a null field
        // matches nothing.
        return p is "paid" or "refunded" or "partially_refunded" or "refund_pending"
            || s is "paid" or "completed" or "delivered" or "refunded";
    }

    public static bool Void(string? status)
    {
        var s = (status ?? "").ToLowerInvariant();
        return s is "cancelled" or "canceled" or "rejected" or "voided";
    }

    public static JsonObject ReleasePayload(IReadOnlyList<string> lineIds, bool clearSchedule)
    {
        var changes = new JsonArray();
        foreach (var id in lineIds)
            changes.Add(new JsonObject { ["lineId"] = id, ["held"] = false });
        var payload = new JsonObject { ["itemChanges"] = changes };
        // The schedule part is added only on request; otherwise the payload carries just the line
        // changes.
        if (clearSchedule) payload["dineIn"] = new JsonObject { ["scheduledFor"] = "" };
        return payload;
    }

    public static JsonObject ReservationRef(string rsvId, string locationId)
        => new() { ["rsvId"] = rsvId, ["locationId"] = locationId };

    // Expected time for the banner: same day reads as the bare time,
    // otherwise dd.MM + time, both in the given zone.
    public static string? BannerTime(string? iso, DateTimeOffset now, TimeZoneInfo zone)
    {
        if (string.IsNullOrWhiteSpace(iso)
            || !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when))
            return null;
        var d = TimeZoneInfo.ConvertTime(when, zone);
        // Both instants are converted to the zone before comparing dates, so an evening time that
        // falls on the next local day shows with its date.
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        var time = d.ToString("HH:mm", CultureInfo.InvariantCulture);
        return d.Date == today ? time : d.ToString("dd.MM", CultureInfo.InvariantCulture) + " " + time;
    }

    /// <summary>
    /// The banner needs an attached preorder, plus either an active hold or a release the user can
    /// make.
    /// </summary>
    public static bool BannerVisible(TakingUi ui) => ui.Preorder != null && (ui.PreorderHold || ui.PreorderCanRelease);

    private static int CourseOf(TicketLine l) => l.Course is { } c && c > 0 ? c : 1;
}

public sealed record PreorderContext(Reservation Reservation, string LocationId, string OrderId, bool Supplement = false);

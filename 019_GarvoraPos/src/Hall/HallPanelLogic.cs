/*
 * Turns session roles, reservations, orders and waiter assignments into the flags, filtered lists
 * and lookup maps the Hall screen binds to, and keeps no state of its own. ReadOnly builds on
 * CanHallAdmin, and its result drives both InitialTab and ReservationActions. Order lists are
 * first narrowed to one location. OpenOrders yields the open orders that HallStatuses and
 * ReadyElementIds take, and ReadyElementIds filters table statuses such as those HallStatuses
 * returns. Times are epoch milliseconds, compared against ISO strings parsed by
 * HallLogic.ParseIsoMillis.
 */
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;

namespace Garvora.Pos.Hall;

/// <summary>
/// Actions available on a reservation for the current operator. Every flag
/// already accounts for read-only mode, so a view binds a command to it with
/// no further permission check.
/// </summary>
public sealed record HallReservationActions(
    bool ShowPhone,
    bool CanAssignTable,
    bool CanOpenTicket,
    bool CanConfirm,
    bool CanSeat,
    bool CanComplete,
    bool CanNoShow,
    bool CanCancel);

/// <summary>
/// Pure decisions behind the Hall screen: who can edit the layout, which
/// orders a waiter sees (their location only), which reservations are visible
/// and actionable, which table carries which status and the initials of the
/// waiter on it.
/// </summary>
public static class HallPanelLogic
{
    /// <summary>
    /// Statuses after which a booking takes no more actions. The default string comparer matches
    /// them exactly and case-sensitively.
    /// </summary>
    static readonly HashSet<string> Finished = ["completed", "cancelled", "no-show"];

    /// <summary>
    /// An owner or manager session, or an operator with the manager role,
    /// edits the layout.
    /// </summary>
    public static bool CanHallAdmin(string? sessionRole, string? operatorRole)
        => sessionRole is "owner" or "manager" || operatorRole == "manager";

    /// <summary>
    /// Read-only unless this is a cash register or the operator may edit the
    /// layout.
    /// </summary>
    public static bool ReadOnly(bool isCashRegister, string? sessionRole, string? operatorRole)
        => !isCashRegister && !CanHallAdmin(sessionRole, operatorRole);

    /// <summary>Opening read-only lands on the map (a waiter cannot manage).</summary>
    public static HallTab? InitialTab(bool readOnly) => readOnly ? HallTab.Scheme : null;

    /// <summary>
    /// A status outside the set, including an unknown one, counts as unfinished. So a booking with
    /// an unknown status stays visible and can still be assigned a table.
    /// </summary>
    public static bool IsFinished(string status) => Finished.Contains(status);

    /// <summary>
    /// The reservation lists: past (ended more than a minute ago) and finished
    /// bookings are hidden unless "All" is on. Earliest first.
    /// </summary>
    public static IReadOnlyList<Reservation> VisibleReservations(
            IEnumerable<Reservation> reservations, bool showPast, long now)
        => reservations
            .Where(r => showPast || !IsFinished(r.Status)
                     && !(HallLogic.ParseIsoMillis(r.Start) is { } start
                          && start + r.DurationMinutes * 60000L < now - 60000L))
            .OrderBy(r => HallLogic.ParseIsoMillis(r.Start) ?? long.MaxValue)
            .ToList();

    /// <summary>
    /// The Reservations screen's action set for one row: phone shows when one
    /// is set; table assignment on any unfinished booking; Open ticket on a
    /// seated booking that has a table; each status transition by the current
    /// status. Read-only keeps only Open ticket.
    /// </summary>
    public static HallReservationActions ReservationActions(Reservation r, bool readOnly)
    {
        // Both conditions are needed: a seated booking with a null or empty CodeId offers no Open
        // ticket, because there is no ticket to open.
        bool seatedWithTicket = r.Status == "seated" && !string.IsNullOrEmpty(r.CodeId);
        // Read-only returns early, so the phone and every status transition stay hidden whatever
        // the status.
        if (readOnly)
            return new(false, false, seatedWithTicket, false, false, false, false, false);
        // No-show and cancel apply only before seating. Once a booking is seated, completing it is
        // the only way forward.
        bool cancellable = r.Status is "pending" or "confirmed";
        // The transitions form a chain: pending can be confirmed, confirmed can be seated, and
        // seated can be completed. For a finished status every action flag is false, and only the
        // phone may still show.
        return new(
            ShowPhone: !string.IsNullOrWhiteSpace(r.Phone),
            CanAssignTable: !IsFinished(r.Status),
            CanOpenTicket: seatedWithTicket,
            CanConfirm: r.Status == "pending",
            CanSeat: r.Status == "confirmed",
            CanComplete: r.Status == "seated",
            CanNoShow: cancellable,
            CanCancel: cancellable);
    }

    /// <summary>
    /// A waiter works one location: only that location's orders count.
    /// </summary>
    public static IReadOnlyList<OrderSummary> LocationOrders(
            IEnumerable<OrderSummary> orders, string locationId)
        => orders.Where(o => o.LocationId == locationId).ToList();

    /// <summary>
    /// The location's orders whose status counts as open.
    /// </summary>
    public static IReadOnlyList<OrderSummary> OpenOrders(
            IEnumerable<OrderSummary> orders, string locationId)
        => orders
            .Where(o => o.LocationId == locationId
                     && HallLogic.IsOpenOrderStatus(o.Status))
            .ToList();

    /// <summary>
    /// The location's waiter calls that are still valid, oldest first.
    /// </summary>
    public static IReadOnlyList<OrderSummary> ActiveCalls(
            IEnumerable<OrderSummary> orders, string locationId, long now)
        => orders
            .Where(o => o.LocationId == locationId
                     && OrderDisplay.IsWaiterCallValid(now, o))
            .OrderBy(o => o.UpdatedAt ?? o.SessionStart ?? "", StringComparer.Ordinal)
            .ToList();

    /// <summary>Whole minutes since one call's ISO time, floored at 0.</summary>
    public static long? CallElapsedMinutes(string? iso, long now)
        => HallLogic.ParseIsoMillis(iso) is { } t ? Math.Max(0L, (now - t) / 60000L) : null;

    /// <summary>
    /// The call's elapsed label: "3 min ago" once a call is a minute old,
    /// "just now" under that, empty when the time does not parse.
    /// </summary>
    public static string CallElapsedLabel(PosText text, string? iso, long now)
        => CallElapsedMinutes(iso, now) is not { } m ? ""
         : m >= 1 ? PosText.Fill(text["PosHallCallMinAgo", "{m} min ago"],
             ("m", m))
         : text["PosHallCallJustNow", "just now"];

    /// <summary>
    /// The per-table status map for one hall, keyed by element id (the last
    /// status wins per element).
    /// </summary>
    public static IReadOnlyDictionary<string, TableStatusInfo> HallStatuses(
            HallPlan hall, IEnumerable<OrderSummary> openOrders,
            IEnumerable<Reservation> reservations, long now)
    {
        // Wraps the single hall in a one-hall plan so the location-wide HallLogic.TableStatuses
        // can compute it. GroupBy keeps the source order inside each group, so Last picks the
        // status produced last for each element.
        LocationFloorPlan source = new() { Halls = [hall] };
        return HallLogic.TableStatuses(source, openOrders, reservations,
                new HashSet<string>(), now)
            .GroupBy(s => s.ElementId)
            .ToDictionary(g => g.Key, g => g.Last());
    }

    /// <summary>
    /// Tables whose current order is fully ready (the Ready filter's set),
    /// matched by the order's QR code.
    /// </summary>
    public static IReadOnlySet<string> ReadyElementIds(
            IEnumerable<TableStatusInfo> statuses, IEnumerable<OrderSummary> openOrders)
    {
        // Indexes open orders by QR code. Orders without a code are skipped, and when two orders
        // share a code, the later one replaces the earlier.
        Dictionary<string, OrderSummary> byCode = new();
        foreach (OrderSummary o in openOrders)
            if (!string.IsNullOrEmpty(o.QrCode)) byCode[o.QrCode!] = o;
        // Only occupied or calling tables qualify. Their CodeId must match an open order's QR
        // code, and that order must be fully ready, so a table with no matching order is left out.
        return statuses
            .Where(i => i.Status is TableStatus.Occupied or TableStatus.WaiterCall)
            .Where(i => i.CodeId is { } c && byCode.TryGetValue(c, out OrderSummary? o)
                        && HallLogic.IsOrderFullyReady(o))
            .Select(i => i.ElementId)
            .ToHashSet();
    }

    /// <summary>
    /// Which waiter claimed each table - uppercase initials, keyed by table
    /// code id.
    /// </summary>
    public static IReadOnlyDictionary<string, string> WaiterInitials(TableWaitersFile waiters)
    {
        // Maps table code id to initials. An assignment whose name is null or blank gets no entry,
        // so it shows no initials.
        Dictionary<string, string> map = new();
        foreach ((string codeId, TableWaiterAssignment a) in waiters.Assignments)
        {
            // Trimming first means a whitespace-only name ends up empty and is skipped. For
            // example, " anna maria lopez " gives "AM".
            string name = a.Name?.Trim() ?? "";
            if (name.Length > 0) map[codeId] = InitialsOf(name);
        }
        return map;
    }

    /// <summary>Initials: up to two words, first letter each, uppercased.</summary>
    public static string InitialsOf(string name)
        => string.Concat(name.Trim().Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)
            .Take(2)
            .Select(w => char.ToUpperInvariant(w[0])));

    /// <summary>
    /// Returns the first table whose Id equals codeId, or null when none matches.
    /// </summary>
    public static string? TableName(IEnumerable<TableCode> tables, string? codeId)
        => tables.FirstOrDefault(t => t.Id == codeId)?.Name;
}

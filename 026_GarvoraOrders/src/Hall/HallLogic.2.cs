/*
 * Classifies order and reservation statuses, time windows and table overlaps for a hall view, and
 * derives one status per table from a floor plan. ISO timestamps are parsed into epoch
 * milliseconds by ParseIsoMillis, and reservation windows and overlaps are compared in those
 * milliseconds. TableStatuses joins open orders keyed by QR code, currently active blocking
 * reservations keyed by table and code id, and waiter calls into a status for each bindable
 * element.
 */
using Garvora.Core.Models;

namespace Garvora.Orders.Hall;

/// <summary>Per-table status info.</summary>
public sealed record TableStatusInfo(
    string? ElementId, string? CodeId, string? Label,
    TableStatus Status, string? OrderId = null, string? ReservationId = null);

/// <summary>
/// Hall/tables + reservation logic.
/// </summary>
public static class HallLogic
{
    /// <summary>
    /// Lookups are ordinal, so callers trim and lowercase first; both spellings of cancelled are
    /// listed.
    /// </summary>
    private static readonly HashSet<string> Terminal = new(StringComparer.Ordinal)
    {
        "completed", "paid", "closed", "delivered", "cancelled", "rejected", "canceled", "superseded",
    };

    /// <summary>
    /// A null or blank status becomes an empty string, which is not in the set, so it counts as
    /// open.
    /// </summary>
    public static bool IsOpenOrderStatus(string? status) =>
        !Terminal.Contains((status ?? "").Trim().ToLowerInvariant());

    /// <summary>Epoch ms of an ISO-8601 timestamp, or null.</summary>
    public static long? ParseIsoMillis(string? iso) =>
        string.IsNullOrWhiteSpace(iso)
        || !DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? null : d.ToUnixTimeMilliseconds();

    /// <summary>
    /// Zero duration means 120 minutes; any other value, including a negative one, is used
    /// unchanged.
    /// </summary>
    private static int Dur(int d) => d == 0 ? 120 : d;

    public static bool IsReservationActiveAt(string? startIso, int durationMinutes, long now)
    {
        if (ParseIsoMillis(startIso) is not { } start) return false;
        const long eligible = 45 * 60000L;             // arriving-early window
        // The window runs from 45 minutes before the start to start plus duration, both ends
        // inclusive; a start at 18:00 with duration 0 is active from 17:15 through 20:00.
        return now >= start - eligible && now <= start + Dur(durationMinutes) * 60000L;
    }

    public static long ReservationTodayEnd(long now, TimeZoneInfo zone)
    {
        var ld = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(now), zone);
        // At 22:00 local on day D the day ends at 06:00 on D+1; at 02:00 on D it ends at 00:00 on
        // D+1.
        var cutoffHour = ld.Hour >= 6 ? 6 : 0;        // past 06:00 → still today
        var next = new DateTime(ld.Year, ld.Month, ld.Day).AddDays(1).AddHours(cutoffHour);
        // The offset is taken at the computed local time, so a daylight-saving change before the
        // cutoff is applied.
        return new DateTimeOffset(next, zone.GetUtcOffset(next)).ToUnixTimeMilliseconds();
    }

    public static bool IsReservationUpcomingToday(string? startIso, int durationMinutes, long now, TimeZoneInfo zone)
    {
        // Upcoming means strictly in the future, not yet inside the active window (more than 45
        // minutes away) and starting before today's end.
        if (ParseIsoMillis(startIso) is not { } start || start <= now) return false;
        if (IsReservationActiveAt(startIso, durationMinutes, now)) return false;
        return start < ReservationTodayEnd(now, zone);
    }

    public static bool TableOverlaps(
        IEnumerable<Reservation> reservations, string? tableId, string? codeId,
        string? startIso, int durationMinutes, string? excludeId = null)
    {
        // With neither id set, no reservation can match.
        if (string.IsNullOrEmpty(tableId) && string.IsNullOrEmpty(codeId)) return false;
        if (ParseIsoMillis(startIso) is not { } start) return false;
        // The candidate gets the same 120-minute default as the existing reservations below.
        long end = start + Dur(durationMinutes) * 60000L;

        foreach (var r in reservations)
        {
            // When excludeId is null, reservations whose Id is null are skipped as well.
            if (r.Id == excludeId) continue;
            if (!((!string.IsNullOrEmpty(tableId) && r.TableId == tableId)
                || (!string.IsNullOrEmpty(codeId) && r.CodeId == codeId))) continue;
            if (!ReservationStatus.Blocking.Contains(r.Status)) continue;
            if (ParseIsoMillis(r.Start) is not { } s) continue;
            long rEnd = s + Dur(r.DurationMinutes) * 60000L;
            // Ranges are half-open: an existing 18:00–20:00 booking and a candidate starting at
            // 20:00 do not overlap.
            if (start < rEnd && end > s) return true;
        }
        return false;
    }

    public static IReadOnlyList<TableStatusInfo> TableStatuses(
        LocationFloorPlan? plan, IEnumerable<OrderSummary> orders,
        IEnumerable<Reservation> reservations, IReadOnlySet<string> waiterCalls, long now)
    {
        if (plan is null) return Array.Empty<TableStatusInfo>();

        var openByCode = new Dictionary<string, OrderSummary>();
        foreach (var o in orders)
            if (!string.IsNullOrEmpty(o.QrCode) && IsOpenOrderStatus(o.Status))
                openByCode[o.QrCode!] = o;

        var active = new Dictionary<string, Reservation>();
        foreach (var r in reservations)
        {
            if (!ReservationStatus.Blocking.Contains(r.Status)) continue;
            if (!IsReservationActiveAt(r.Start, r.DurationMinutes, now)) continue;
            // TryAdd keeps the first active reservation per key; each one is indexed under both
            // its table id and its code id.
            if (!string.IsNullOrEmpty(r.TableId)) active.TryAdd(r.TableId!, r);
            if (!string.IsNullOrEmpty(r.CodeId)) active.TryAdd(r.CodeId!, r);
        }

        return plan.Halls.SelectMany(h => h.Elements)
            .Where(e => e.IsBindable)
            .Select(el =>
            {
                var order = el.CodeId is { } c ? openByCode.GetValueOrDefault(c) : null;
                var res = active.GetValueOrDefault(el.Id)
                          ?? (el.CodeId is { } k ? active.GetValueOrDefault(k) : null);
                // Priority is Calling, then Occupied, then Reserved, then Free.
                TableStatus status = (el.CodeId is { } c2 && waiterCalls.Contains(c2))
                    || (order?.WaiterCallActive ?? false) ? TableStatus.Calling
                    : order is not null ? TableStatus.Occupied
                    : res is not null ? TableStatus.Reserved
                    : TableStatus.Free;
                return new TableStatusInfo(el.Id, el.CodeId, el.Label, status, order?.OrderId, res?.Id);
            })
            .ToList();
    }

    public static Reservation? NextTableReservation(
        IEnumerable<Reservation> reservations, string codeId, long now, int withinMinutes = 180)
    {
        if (codeId.Length == 0) return null;
        long horizon = now + withinMinutes * 60000L;
        // The earliest start wins among reservations that are either active now or start within
        // the horizon (180 minutes by default).
        return reservations
            .Where(r => r.CodeId == codeId
                        && r.Status is "pending" or "confirmed")
            .Select(r => (r, s: ParseIsoMillis(r.Start)))
            .Where(x => x.s is not null
                        && (x.s > now && x.s <= horizon || IsReservationActiveAt(x.r.Start, x.r.DurationMinutes, now)))
            .OrderBy(x => x.s)
            .Select(x => x.r)
            .FirstOrDefault();
    }

    /// <summary>
    /// An order with no items is never fully ready.
    /// </summary>
    public static bool IsOrderFullyReady(OrderSummary order) =>
        order.ItemIds.Count > 0 && order.ItemIds.All(r => r.S == "ready");
}

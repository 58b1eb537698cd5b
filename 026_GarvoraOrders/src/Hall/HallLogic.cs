/*
 * Derives a per-table status row for a floor plan from orders, reservations and the set of paged
 * waiter codes, and answers timing questions about reservations. Every method takes the clock as a
 * `now` argument in Unix milliseconds, and the only shared state is the read-only `Terminal` set.
 * `ParseIsoMillis` turns reservation start strings into milliseconds for the timing checks.
 * `TableStatuses` builds lookups of open orders and of active or upcoming reservations, keyed by
 * table id or QR code id, then walks each bindable element of the plan to pick its status.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Orders.Hall;

/// <summary>
/// One row per bindable element; `ReservationsToday` is the larger of the counts found under the
/// element id and under its code id.
/// </summary>
public sealed record TableStatusInfo(
    string ElementId,
    string? CodeId,
    string Label,
    TableStatus Status,
    string? OrderId = null,
    string? ReservationId = null,
    string? UpcomingReservationId = null,
    int ReservationsToday = 0);

/// <summary>
/// Floor-plan / table-status logic. All functions are pure; the caller
/// supplies the clock (<c>now</c> in Unix ms) and, for "upcoming today", the
/// business time zone.
/// </summary>
public static class HallLogic
{
    static readonly HashSet<string> Terminal = new()
    {
        "completed", "paid", "closed", "delivered", "cancelled", "rejected", "canceled", "superseded",
    };

    public static bool IsOpenOrderStatus(string? status)
    {
        var s = (status ?? "").Trim().ToLowerInvariant();
        // Null or blank statuses count as open, and matching ignores case and surrounding spaces,
        // so " Paid " becomes "paid" and is closed.
        return s.Length == 0 || !Terminal.Contains(s);
    }

    public static long? ParseIsoMillis(string? iso)
    {
        // A string without an offset is read as UTC; blank or unparseable input gives null, which
        // every caller here treats as no match.
        if (string.IsNullOrWhiteSpace(iso)
            || !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var dto))
            return null;
        return dto.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// A zero duration means a 120-minute slot; any other value, negative included, is used as
    /// given.
    /// </summary>
    static int Dur(int d) => d == 0 ? 120 : d;

    // Active from 45 min before start (pre-arrival visibility) until slot end,
    // end inclusive.
    public static bool IsReservationActiveAt(string startIso, int durationMinutes, long now)
    {
        if (ParseIsoMillis(startIso) is not { } start) return false;
        // Example: a 19:00 start with duration 0 is active from 18:15 through 21:00 inclusive.
        return now >= start - 45 * 60_000 && now <= start + Dur(durationMinutes) * 60_000L;
    }

    // End boundary of the booking day: next day at 06:00, or next midnight before 06:00.
    public static long ReservationTodayEnd(long now, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(now), zone);
        // Example: at 23:30 local the booking day ends at 06:00 next morning; at 02:00 it ends at
        // the coming midnight.
        int boundaryHour = local.Hour >= 6 ? 6 : 0;
        var boundary = new DateTime(local.Year, local.Month, local.Day, 0, 0, 0, DateTimeKind.Unspecified)
                           .AddDays(1).AddHours(boundaryHour);
        // The offset is taken at the boundary's own local time, so a daylight-saving change
        // between now and the boundary is reflected.
        return new DateTimeOffset(boundary, zone.GetUtcOffset(boundary)).ToUnixTimeMilliseconds();
    }

    public static bool IsReservationUpcomingToday(string startIso, int durationMinutes, long now, TimeZoneInfo zone)
    {
        if (ParseIsoMillis(startIso) is not { } start || start <= now) return false;
        // Starts within the 45-minute pre-arrival window are already active, so a reservation is
        // never both active and upcoming.
        if (IsReservationActiveAt(startIso, durationMinutes, now)) return false;
        return start < ReservationTodayEnd(now, zone);
    }

    public static bool TableOverlaps(IEnumerable<Reservation> reservations, string? tableId,
        string? codeId, string startIso, int durationMinutes, string? excludeId = null)
    {
        // With neither a table nor a code given there is nothing to collide with, so no overlap is
        // reported.
        if (string.IsNullOrEmpty(tableId) && string.IsNullOrEmpty(codeId)) return false;
        if (ParseIsoMillis(startIso) is not { } a) return false;
        long b = a + Dur(durationMinutes) * 60_000L;
        foreach (var r in reservations)
        {
            if (r.Id == excludeId) continue;
            bool sameBinding = (!string.IsNullOrEmpty(tableId) && r.TableId == tableId)
                            || (!string.IsNullOrEmpty(codeId) && r.CodeId == codeId);
            if (!sameBinding || !ReservationStatus.Blocking.Contains(r.Status)) continue;
            if (ParseIsoMillis(r.Start) is not { } c) continue;
            // Slots are half-open: an existing 18:00 booking of 120 minutes covers [18:00, 20:00),
            // so a new 20:00 booking does not overlap it.
            if (a < c + Dur(r.DurationMinutes) * 60_000L && b > c) return true; // half-open
        }
        return false;
    }

    /// <summary>Status priority: waiterCalled > served > reservedNow > free.
    /// <paramref name="waiterCalls"/> (active paged codes) or an open order's waiter call
    /// gives <c>waiterCalled</c>; upcoming bookings are reported through
    /// <see cref="TableStatusInfo.UpcomingReservationId"/>.</summary>
    public static IReadOnlyList<TableStatusInfo> TableStatuses(LocationFloorPlan? plan,
        IEnumerable<OrderSummary> orders, IEnumerable<Reservation> reservations,
        IReadOnlySet<string> waiterCalls, long now, TimeZoneInfo? zone = null)
    {
        if (plan is null) return Array.Empty<TableStatusInfo>();
        var biz = zone ?? TimeZoneInfo.Local;

        var openByCode = new Dictionary<string, OrderSummary>();
        foreach (var o in orders)
            if (!string.IsNullOrEmpty(o.QrCode) && IsOpenOrderStatus(o.Status))
                openByCode[o.QrCode!] = o;

        var active = new Dictionary<string, Reservation>();
        var upcoming = new Dictionary<string, Reservation>();
        var today = new Dictionary<string, int>();  // per-key count of active or
                                                    // upcoming-today blocking bookings
        // Chronological order so "first" is the earliest reservation.
        foreach (var r in reservations.Where(r => ReservationStatus.Blocking.Contains(r.Status))
                                      .OrderBy(r => ParseIsoMillis(r.Start) ?? long.MaxValue))
        {
            Dictionary<string, Reservation> target;
            if (IsReservationActiveAt(r.Start, r.DurationMinutes, now)) target = active;
            else if (IsReservationUpcomingToday(r.Start, r.DurationMinutes, now, biz)) target = upcoming;
            else continue;
            // `Distinct` keeps a reservation from being counted twice when its table id equals its
            // code id.
            foreach (var key in new[] { r.TableId, r.CodeId }.Where(k => !string.IsNullOrEmpty(k)).Distinct())
            {
                // `TryAdd` keeps the first, and so earliest, reservation per key thanks to the
                // chronological ordering.
                target.TryAdd(key!, r);
                today[key!] = today.GetValueOrDefault(key!) + 1;
            }
        }

        var list = new List<TableStatusInfo>();
        foreach (var el in plan.Halls.SelectMany(h => h.Elements).Where(e => e.IsBindable))
        {
            var code = el.CodeId;
            var open = code is not null ? openByCode.GetValueOrDefault(code) : null;
            // A reservation found under the element id takes precedence over one found under the
            // code id.
            var act = active.GetValueOrDefault(el.Id) ?? (code is not null ? active.GetValueOrDefault(code) : null);
            var up = upcoming.GetValueOrDefault(el.Id) ?? (code is not null ? upcoming.GetValueOrDefault(code) : null);
            // The maximum is taken, not the sum, because a reservation bound by both table and
            // code is counted under each key.
            int n = Math.Max(today.GetValueOrDefault(el.Id), code is not null ? today.GetValueOrDefault(code) : 0);
            // A waiter call beats an open order, which beats an active reservation; upcoming
            // bookings never change the status.
            var status = code is not null && waiterCalls.Contains(code)
                         || open?.WaiterCallActive == true
                ? TableStatus.WaiterCall
                : open is not null ? TableStatus.Occupied
                : act is not null ? TableStatus.Reserved
                : TableStatus.Free;
            list.Add(new TableStatusInfo(el.Id, code, el.Label, status,
                open?.OrderId, act?.Id, up?.Id, n));
        }
        return list;
    }

    // Self-QR routing by code: the pending/confirmed reservation at this code that
    // is either active now or starts within `withinMinutes` (default 3 h); earliest first.
    public static Reservation? NextTableReservation(IEnumerable<Reservation> reservations,
        string? codeId, long now, int withinMinutes = 180)
    {
        if (string.IsNullOrEmpty(codeId)) return null;
        long horizon = now + withinMinutes * 60_000L;
        // Only starts strictly after now and no later than the horizon qualify, unless the
        // reservation is already active, which covers its 45-minute lead-in and its whole slot;
        // unparseable starts are dropped.
        return reservations
            .Where(r => r.CodeId == codeId && r.Status is "pending" or "confirmed")
            .Select(r => (r, start: ParseIsoMillis(r.Start)))
            .Where(x => x.start is { } st && (st > now && st <= horizon
                || IsReservationActiveAt(x.r.Start, x.r.DurationMinutes, now)))
            .OrderBy(x => x.start)
            .Select(x => x.r)
            .FirstOrDefault();
    }

    /// <summary>
    /// True iff the order has at least one line and every line carries the status <c>ready</c>.
    /// </summary>
    public static bool IsOrderFullyReady(OrderSummary order)
        => order.ItemIds.Count > 0 && order.ItemIds.All(r => r.S == "ready");
}

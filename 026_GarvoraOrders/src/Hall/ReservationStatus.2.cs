using System.Collections.Generic;

namespace Garvora.Orders.Hall;

/// <summary>Wire-status strings of a reservation, and booking limits.</summary>
public static class ReservationStatus
{
    /// <summary>
    /// These strings are the stored status values, compared exactly, including the hyphen in
    /// "no-show". Renaming one breaks the match against data already saved.
    /// </summary>
    public const string Pending = "pending";
    public const string Confirmed = "confirmed";
    /// <summary>
    /// Only Confirmed and Seated are in Blocking. Pending, Completed, Cancelled and NoShow never
    /// hold a table, so a pending booking does not block an overlapping one.
    /// </summary>
    public const string Seated = "seated";
    /// <summary>
    /// Completed and NoShow end a booking just as Cancelled does. None of the three is in Blocking,
    /// so each frees the table for other bookings.
    /// </summary>
    public const string Completed = "completed";
    public const string Cancelled = "cancelled";
    public const string NoShow = "no-show";

    /// <summary>Default length of a reservation when no duration is given, in minutes.</summary>
    public const int DefaultDurationMin = 120;

    /// <summary>How long before a reservation its table is held, in minutes.</summary>
    public const int HoldBeforeMin = 45;

    /// <summary>The hour the service day ends: 06:00. Service days straddle midnight, so clock
    /// times before this hour count as the previous evening's service.</summary>
    public const int ServiceDayEndHour = 6;

    /// <summary>The shortest reservation a guest may book, in minutes.</summary>
    public const int MinDurationMin = 30;

    /// <summary>The longest reservation a guest may book, in minutes (ten hours).</summary>
    public const int MaxDurationMin = 600;

    /// <summary>The largest party a guest may book for.</summary>
    public const int MaxParty = 50;

    /// <summary>Statuses that hold their table and block overlapping bookings.</summary>
    public static readonly IReadOnlySet<string> Blocking = new HashSet<string> { Confirmed, Seated };
}

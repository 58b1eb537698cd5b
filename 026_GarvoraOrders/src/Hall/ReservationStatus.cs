namespace Garvora.Orders.Hall;

/// <summary>
/// The reservation vocabulary — statuses and limits shared with iOS <c>HallReservation</c>/
/// <c>ReservationStore</c>/<c>FloorPlanOverlay</c> and tg-helper (<c>cdn/handlers.ts</c>).
/// </summary>
public static class ReservationStatus
{
    /// <summary>Created by the public page, awaiting the hall's confirmation.</summary>
    public const string Pending = "pending";

    /// <summary>Accepted — the table is expected at the time; the table is held.</summary>
    public const string Confirmed = "confirmed";

    /// <summary>The guests are at the table; the booking occupies it until the planned end (or cancel).</summary>
    public const string Seated = "seated";

    /// <summary>Served and paid — the booking ends.</summary>
    public const string Completed = "completed";

    /// <summary>
    /// Cancelled, like pending, completed and no-show, is outside Blocking, so it leaves the table
    /// free.
    /// </summary>
    public const string Cancelled = "cancelled";

    /// <summary>
    /// The wire value is hyphenated. Compare against this constant, not a string built from the
    /// name.
    /// </summary>
    public const string NoShow = "no-show";

    /// <summary>Statuses that block a table — iOS <c>HallReservation.blockingStatuses</c>.</summary>
    public static readonly IReadOnlySet<string> Blocking = new HashSet<string>
    {
        Confirmed, Seated,
    };

    /// <summary>Default duration when the guest didn't choose one (iOS <c>defaultDurationMin</c>).</summary>
    public const int DefaultDurationMin = 120;

    /// <summary>How far before a booking its table can be held — iOS
    /// <c>FloorPlanOverlay.holdBeforeWindow</c> and tg-helper's <c>RESERVATION_HOLD_BEFORE_MIN</c>.</summary>
    public const int HoldBeforeMin = 45;

    /// <summary>The end of the "day" a booking belongs to: before dawn belongs to a late
    /// evening (ends sit at 06:00 and beyond). iOS <c>HallReservation.serviceDayEndHour</c>.</summary>
    public const int ServiceDayEndHour = 6;

    /// <summary>Client duration bounds — iOS <c>ReservationStore.minDuration/maxDuration</c>.</summary>
    public const int MinDurationMin = 30;

    /// <summary>
    /// 600 minutes is 10 hours. A 22:00 booking at full length ends at 08:00, past
    /// ServiceDayEndHour. DefaultDurationMin of 120 sits inside the 30..600 range.
    /// </summary>
    public const int MaxDurationMin = 600;

    /// <summary>Guests cap — iOS <c>HallReservation.maxParty</c>.</summary>
    public const int MaxParty = 50;
}

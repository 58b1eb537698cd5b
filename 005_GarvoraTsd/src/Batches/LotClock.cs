namespace Garvora.Tsd.Batches;

/// <summary>
/// When a lot counts as expired, judged over one local day. Everything that judges a day
/// asks this one.
/// </summary>
public static class LotClock
{
  /// <summary>
  /// Default "soon" window in days, used when a lot carries no SoonAtMs.
  /// </summary>
  public const int DefaultSoonDays = 3;

  /// <summary>
  /// The instant at which the lot stops being sellable. This is the canonical field or, for
  /// rows that carry no instant, the end of the expiry date. A lot with neither is undated:
  /// <see langword="null"/>, not zero.
  /// </summary>
  public static long? BoundaryMs(SnapLot l, TimeZoneInfo zone) =>
    l.EffectiveAtMs ?? l.ExpiresAtMs
    ?? (LotDates.ParseDate(l.ExpiryDate) is { } d ? LotDates.StartOfDayMs(d.AddDays(1), zone) : null);

  /// <summary>
  /// Whether the lot has stopped being sellable. A lot with no instant at all falls back
  /// on the <c>expired</c> urgency it was scraped with, because there is nothing to compare.
  /// </summary>
  public static bool Expired(SnapLot l, long nowMs, TimeZoneInfo? zone = null)
    => BoundaryMs(l, zone ?? TimeZoneInfo.Local) is { } at ? nowMs >= at : l.Urgency == "expired";

  /// <summary>
  /// The last day on which the lot still sells. It is the other end of the same instant:
  /// a boundary at midnight ends the day before.
  /// </summary>
  public static string? LastDay(SnapLot l, TimeZoneInfo? zone = null)
    => BoundaryMs(l, zone ?? TimeZoneInfo.Local) is { } at
      ? LotDates.Iso(LotDates.LocalDay(at - 1, zone ?? TimeZoneInfo.Local))
      : l.ExpiryDate;

  /// <summary>Calendar days from today to the last day a lot sells; negative once expired. Null for a lot that has no expiry at all.</summary>
  public static int? DaysLeft(SnapLot l, long nowMs, TimeZoneInfo? zone = null)
  {
    var z = zone ?? TimeZoneInfo.Local;
    if (BoundaryMs(l, z) is not { } at) return l.DaysLeft;        // scraped figure outlives every reconstruction

    // Stepping back one millisecond puts a boundary at midnight on the day before it, so a lot
    // ending at the start of day N+1 has day N as its last day.
    var last = LotDates.LocalDay(at - 1, z);
    // Both days come from the same zone, so the difference counts local calendar days, not 24-hour
    // spans.
    var today = LotDates.LocalDay(nowMs, z);
    // If the boundary falls mid-day, today and last can be the same day, giving 0. Math.Max turns
    // that into -1, so an expired lot never reads as zero days left.
    return nowMs >= at
      ? -Math.Max(1, today.DayNumber - last.DayNumber)            // a lot always reads "wygasła o 1 dzień" at the earliest
      : last.DayNumber - today.DayNumber;
  }

  /// <summary>
  /// The urgency a lot should carry today. A precomputed <see cref="SnapLot.SoonAtMs"/>
  /// wins when the server set one; otherwise a lot is soon within <paramref name="soonDays"/>.
  /// </summary>
  public static LotUrgency Urgency(SnapLot l, long nowMs, TimeZoneInfo? zone = null, int soonDays = DefaultSoonDays)
  {
    var z = zone ?? TimeZoneInfo.Local;
    if (DaysLeft(l, nowMs, z) is not { } d) return LotUrgency.Undated;
    // Expired is checked as well as d < 0 because an undated lot returns its scraped DaysLeft,
    // which need not agree with its scraped "expired" urgency.
    if (Expired(l, nowMs, z) || d < 0) return LotUrgency.Expired;
    // A zero reaching here means the lot is not yet expired and today is its last selling day.
    if (d == 0) return LotUrgency.Today;
    // With soonDays = 3, lots with 1 to 3 days left are Soon. A server-set SoonAtMs replaces this
    // window entirely.
    return l.SoonAtMs is { } at ? (nowMs >= at ? LotUrgency.Soon : LotUrgency.Ok)
                                : d <= soonDays ? LotUrgency.Soon : LotUrgency.Ok;
  }
}

using System;
using System.Globalization;

namespace Garvora.Tsd.Batches;

/// <summary>The two dating concepts of a scannable unit master (spec TSD-D-30):
/// isolated day math. A date-only value (<c>yyyy-MM-dd</c>) is a LOCAL
/// calendar day; an instant (<c>...Z</c>/offset) is the moment itself (<c>receivedAt</c>). <c>daysLeft</c> compares
/// local day starts — DST-safe, never a millisecond division (a 30-day horizon would land on day 29 or 31 across a
/// spring/fall switch). The zone is INJECTED (<see cref="TimeZoneInfo.Local"/> by default) so it stays decoupled
/// from the device-time seam and testable. Unknown → null (never computed into urgent/expired); a
/// datetime-shaped value under a date-only key → null (it never enters daysLeft).</summary>
public static class LotDates
{
    /// <summary>THE fail-safe seam of this module: a value this app does not understand (namely a timestamp filed
    /// under a date-only key) reads as "not a date" — never urgent, never expired, never a vanished stock line.
    /// Strict round-trip parse: a real calendar day only (rejects 2026-02-31, accepts leap 29-02);
    /// anything else → null.</summary>
    public static DateOnly? ParseDate(string? s)
        => s is { Length: 10 }   // check the SHAPE before consulting the parser — a datetime string is "not a date",
                                 // deliberately: the fail-safe seam of this module.
           && DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                     DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Whether <paramref name="s"/> is a real calendar day in the yyyy-MM-dd form.</summary>
    public static bool IsIsoDate(string? s) => ParseDate(s) is not null;

    /// <summary>An ISO instant (Z / offset) → unix ms; null = not an instant. A string without an offset is read
    /// as UTC.</summary>
    public static long? ParseInstant(string? s)
        => !string.IsNullOrEmpty(s)
           && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                                      DateTimeStyles.AssumeUniversal, out var t)
           ? t.ToUnixTimeMilliseconds() : null;

    /// <summary>Local calendar day containing a unix-ms instant.</summary>
    public static DateOnly LocalDay(long ms, TimeZoneInfo zone)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone).DateTime);

    /// <summary>Unix ms of a local day's start (normally midnight; a rare DST gap start maps to the gap's end).</summary>
    public static long StartOfDayMs(DateOnly d, TimeZoneInfo zone)
    {
        // Unspecified kind makes ConvertTimeToUtc read the value as wall-clock time in the given
        // zone.
        var start = d.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        while (zone.IsInvalidTime(start)) start = start.AddMinutes(30);   // gap-start guard
        // The conversion to UTC already happened, so this DateTimeOffset wrapper adds only the ms
        // conversion.
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(start, zone)).ToUnixTimeMilliseconds();
    }

    /// <summary>YYYY-MM-DD (local calendar day).</summary>
    public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

/*
 * Formats ISO header timestamps for display in one culture and time zone, and computes snooze
 * moments. Full and List both read their input through Parse and return an empty string when it
 * yields nothing. Every instant is moved to the account's zone by Local before any comparison or
 * formatting, so "today" and "this year" follow the account's wall clock and not UTC. Local keeps
 * only the zone's wall time, without an offset. The injected clock feeds List and SnoozeOptions,
 * and ToUtc turns the chosen local wall times back into UTC instants.
 */
using System.Globalization;

namespace Garvora.Mail.Logic;

/// <summary>
/// Turns IMAP/JMAP wall-clock stamps into the one string each surface
/// shows, in the account's culture and zone. The locale decides the
/// pattern, never a hard-coded guess; the zone is the account's.
/// </summary>
public sealed class MailDateFormat
{
    /// <summary>The culture that chooses the pattern and the digits.</summary>
    public CultureInfo Culture { get; }

    /// <summary>The account's zone.</summary>
    public TimeZoneInfo Zone { get; }

    /// <summary>
    /// List and SnoozeOptions read the current instant from this clock. A caller may pass a fixed
    /// clock; without one it reads DateTimeOffset.UtcNow.
    /// </summary>
    readonly Func<DateTimeOffset> _now;

    public MailDateFormat(CultureInfo culture, TimeZoneInfo zone, Func<DateTimeOffset>? now = null)
    {
        Culture = culture;
        Zone = zone;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The instant a header said, or nothing the header did not say it.</summary>
    public static DateTimeOffset? Parse(string? iso)
    {
        // Null, empty or blank text is no date, not a parse failure.
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // A stamp with no offset counts as UTC, so a bare 12:00 means 12:00 UTC and not machine
        // time. Unreadable text gives null instead of throwing.
        return DateTimeOffset.TryParse(
            iso,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal,
            out var at) ? at : null;
    }

    /// <summary>Shown once opened; "" for a missing or unreadable header.</summary>
    public string Full(string? iso)
    {
        if (Parse(iso) is not { } at) return "";
        var local = Local(at);
        // The culture's short date and short time patterns are formatted separately and then
        // joined with one space.
        return $"{local.ToString(Culture.DateTimeFormat.ShortDatePattern, Culture)} {local.ToString(Culture.DateTimeFormat.ShortTimePattern, Culture)}";
    }

    /// <summary>Shown by every row: today is the clock, this year loses its year, older is the date.</summary>
    public string List(string? iso)
    {
        if (Parse(iso) is not { } at) return "";
        var day = Local(at);
        // The current instant goes through the same zone conversion, so the comparisons below are
        // made on the account's calendar.
        var now = Local(_now());
        // For example, a message sent at 23:30 UTC shows as 01:30 the next day in a UTC+2 zone,
        // and it counts as today only on that later date.
        if (day.Date == now.Date) return day.ToString(Culture.DateTimeFormat.ShortTimePattern, Culture);
        if (day.Year == now.Year) return day.ToString(ShortMonthDayPattern(Culture), Culture);
        return day.ToString(Culture.DateTimeFormat.ShortDatePattern, Culture);
    }

    /// <summary>The clock time of a moment.</summary>
    public string Time(DateTimeOffset at) => Local(at).ToString(Culture.DateTimeFormat.ShortTimePattern, Culture);

    /// <summary>
    /// The day and month in the locale's own order, with the month name
    /// shortened where the pattern spells it out.
    /// </summary>
    internal static string ShortMonthDayPattern(CultureInfo c)
    {
        var full = c.DateTimeFormat.MonthDayPattern;
        // Only the four-letter full month name is shortened: "MMMM d" becomes "MMM d". A pattern
        // with a numeric or already short month passes unchanged.
        return full.Contains("MMMM", StringComparison.Ordinal) ? full.Replace("MMMM", "MMM") : full;
    }

    /// <summary>
    /// The fixed moments offered now; a moment not after now is left out.
    /// </summary>
    public IReadOnlyList<(MailSnoozeOption Option, DateTimeOffset At)> SnoozeOptions()
    {
        var nowUtc = _now();
        var now = Local(nowUtc);
        var options = new List<(MailSnoozeOption Option, DateTimeOffset At)>();
        // Three hours ahead, rounded up to the next whole hour: at 14:00 this gives 17:00 and at
        // 14:05 it gives 18:00. Adding hours to the date lets a count past 23 spill into the next
        // day.
        var laterToday = now.Date.AddHours(now.Hour + 3 + (now.Minute > 0 ? 1 : 0));
        // Offered only while it stays on today's date and no later than 21:00.
        if (laterToday.Date == now.Date && laterToday.Hour <= 21)
            options.Add((MailSnoozeOption.LaterToday, ToUtc(laterToday)));
        options.Add((MailSnoozeOption.Tomorrow, ToUtc(now.Date.AddDays(1).AddHours(8))));
        // Next week is the coming Monday, morning.
        var monday = (1 - (int)now.DayOfWeek + 7) % 7;
        // monday holds the days to the next Monday: on a Wednesday (3) it is (1-3+7)%7 = 5. On a
        // Monday it is 0, which would be now, so a full week is used instead.
        if (monday == 0) monday = 7;
        options.Add((MailSnoozeOption.NextWeek, ToUtc(now.Date.AddDays(monday).AddHours(8))));
        // Every option is compared with the single UTC instant read above, so a moment equal to
        // now is also dropped.
        return options.Where(o => o.At > nowUtc).ToList();
    }

    /// <summary>The instant as the account's wall clock reads it.</summary>
    DateTime Local(DateTimeOffset value) => TimeZoneInfo.ConvertTime(value, Zone).DateTime;

    /// <summary>A wall-clock time that does not exist locally is an hour late.</summary>
    DateTimeOffset ToUtc(DateTime local)
    {
        // Clearing the kind makes the zone treat the value as its own wall time, not as UTC or
        // machine-local time.
        var unspec = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // A wall time skipped by a clock change, such as 02:30 on a spring-forward night, moves
        // one hour later to a time that exists.
        if (Zone.IsInvalidTime(unspec)) unspec = unspec.AddHours(1);
        // For a repeated hour, GetUtcOffset gives the zone's standard offset.
        return new DateTimeOffset(unspec, Zone.GetUtcOffset(unspec)).ToUniversalTime();
    }
}

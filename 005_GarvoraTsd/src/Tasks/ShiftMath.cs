/*
 * Computes a local-day millisecond window for today or yesterday and builds the caller's shift
 * journal from sessions and their lines inside such a window. Range turns the current instant into
 * a calendar day in the zone, and StartOf converts midnights back into Unix milliseconds. Build
 * keeps each session's lines by the given subject within the range, groups them into entries
 * newest first, and totals them, with an hourly rate only when activity spans at least ten
 * minutes.
 */
namespace Garvora.Tsd.Tasks;

public static class ShiftWindows
{
    public static (long StartMs, long EndMs) Range(
        this ShiftWindow w, long nowMs, TimeZoneInfo? zone = null)
    {
        // A null zone falls back to the machine's local zone.
        zone ??= TimeZoneInfo.Local;
        var local = TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds(nowMs), zone);
        var day = DateOnly.FromDateTime(local.DateTime);
        if (w == ShiftWindow.Yesterday) day = day.AddDays(-1);
        // The end is one millisecond before the next midnight, so both bounds are inclusive and
        // consecutive days never overlap; 23- or 25-hour days come out right.
        return (StartOf(day, zone),
                StartOf(day.AddDays(1), zone) - 1);
    }

    internal static long StartOf(DateOnly day, TimeZoneInfo zone)
    {
        var dt = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        return new DateTimeOffset(dt, zone.GetUtcOffset(dt)).ToUnixTimeMilliseconds();
    }

    internal static DateOnly DayOf(long ms, TimeZoneInfo zone)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds(ms), zone).DateTime);
}

public sealed record JournalEntry(
    TsdLocalSession Session,
    IReadOnlyList<TsdLocalLine> Lines,
    int Pending, int Rejected,
    long FirstAtMs, long LastAtMs)
{
    public TsdOperationKind? Kind => TsdOperationKinds.FromWire(Session.Kind);
    public TsdSessionStatus? Status => TsdSessionStatuses.FromWire(Session.Status);
}

public sealed record ShiftJournal(
    IReadOnlyList<JournalEntry> Entries, int Lines, int Pending,
    int Rejected, double? PerHour)
{
    /// <summary>
    /// Ten minutes; shorter spans give no rate.
    /// </summary>
    private const long MinSpanMs = 600_000;

    public static ShiftJournal Build(
        IEnumerable<TsdLocalSession> sessions,
        Func<string, IReadOnlyList<TsdLocalLine>> linesOf,
        string mySub, (long StartMs, long EndMs) range)
    {
        var entries = new List<JournalEntry>();
        foreach (var s in sessions)
        {
            var own = linesOf(s.Id)
                .Where(l => l.BySub == mySub
                            && l.AtMs >= range.StartMs && l.AtMs <= range.EndMs)
                .ToList();
            var creatorInWindow = s.CreatedBySub == mySub
                && s.CreatedAtMs >= range.StartMs && s.CreatedAtMs <= range.EndMs;
            // A session stays if the subject has lines in the window or created it inside the
            // window.
            if (own.Count == 0 && !creatorInWindow) continue;
            entries.Add(new JournalEntry(
                s, own.OrderByDescending(l => l.AtMs)
                      .ThenByDescending(l => l.LineOpId, StringComparer.Ordinal)
                      .ToList(),
                own.Count(l => l.State == "pending"),
                own.Count(l => l.State == "rejected"),
                own.Count > 0 ? own.Min(l => l.AtMs) : s.CreatedAtMs,
                own.Count > 0 ? own.Max(l => l.AtMs) : s.CreatedAtMs));
        }
        entries = entries.OrderByDescending(e => e.LastAtMs).ToList();
        var all = entries.SelectMany(e => e.Lines).ToList();
        // Pending lines count here too; only rejected ones are excluded.
        var validated = all.Count(l => l.State != "rejected");
        var span = all.Count >= 2
            ? all.Max(l => l.AtMs) - all.Min(l => l.AtMs) : 0;
        return new ShiftJournal(
            entries, validated, all.Count(l => l.State == "pending"),
            all.Count(l => l.State == "rejected"),
            span < MinSpanMs
                ? null
                : validated / (span / 3_600_000.0));
    }
}

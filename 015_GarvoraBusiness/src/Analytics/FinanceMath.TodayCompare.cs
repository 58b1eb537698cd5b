using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Business.Analytics;

/// <summary>
/// Desktop dashboard parity (mealmode FinancePage) — same-time-of-day comparison against the
/// same weekday LAST WEEK and the SAME date a YEAR ago, plus the whole-day hourly trend. Pure
/// math over a day-indexed FinanceFacts snapshot, no I/O — testable without an ApiClient,
/// mirroring every other FinanceMath method's shape.
///
/// CutoffHour is clamped to [0,24] so a client clock ahead of midnight (or a boundary where
/// local time just rolled into tomorrow while "today" is still a few hours behind due to
/// TZ conversion) can never index out of range.
/// </summary>
public static partial class FinanceMath
{
    /// <summary>One day's orders, totalled already up to <c>CutoffHour</c> (and for the full day
    /// alongside, where the point is to project a final figure from a partial one).</summary>
    public sealed record DayCompare(
        string Date,
        IReadOnlyDictionary<string, double> ToCutoffByCurrency,
        double ToCutoff,
        int OrdersToCutoff,
        IReadOnlyDictionary<string, double> FullDayByCurrency,
        double FullDay,
        IReadOnlyList<double> ByHour);

    /// <summary>One hour row for the today-vs-last-week trend.</summary>
    public sealed record HourRow(int Hour, double Today, double WeekAgo);

    public sealed record TodayCompare(
        int CutoffHour,
        DayCompare Today,
        DayCompare? WeekAgo,
        DayCompare? YearAgo,
        double? VsWeekPct,
        double? VsYearPct,
        double? Forecast,
        IReadOnlyList<HourRow> Hours);

    /// <summary>
    /// <paramref name="locationFilter"/> empty = all branches (same contract as Summarize);
    /// <paramref name="currencyOf"/> is the RESOLVED currency per location id.
    /// </summary>
    public static TodayCompare Today(
        FinanceFacts facts,
        DateOnly today,
        int nowHour,
        System.Func<string, string> currencyOf,
        string locationFilter = "")
    {
        // The clamp keeps cutoff within 0..24. At 24 every hour 0–23 falls below it, so the whole
        // day counts.
        var cutoff = System.Math.Clamp(nowHour, 0, 24);
        // 364 days is exactly 52 weeks, so the "year ago" day is the same weekday. For 2026-03-15
        // it is 2025-03-16.
        var days = new[] { today, today.AddDays(-7), today.AddDays(-364) }.Select(Iso).ToArray();
        bool inLoc(string id) => locationFilter.Length == 0 || id == locationFilter;
        // Only the three target dates are kept. Cancelled orders and orders with a zero or
        // negative total are dropped here, the same as in Summarize.
        var byDay = facts.Orders
            .Where(o => inLoc(o.LocationId) && days.Contains(o.Date) && !o.Cancelled && o.Total > 0)
            .GroupBy(o => o.Date)
            .ToDictionary(g => g.Key, g => g.ToList(), System.StringComparer.Ordinal);

        // Both are assigned right below, before the hour loop reads them.
        DayCompare t = null!, w = null!;
        DayCompare compareDay(string date)
        {
            var toCutoff = new System.Collections.Generic.OrderedDictionary<string, double>();
            var fullDay = new System.Collections.Generic.OrderedDictionary<string, double>();
            var byHour = new double[24];
            double tc = 0, fd = 0;
            int n = 0;
            foreach (var o in byDay.TryGetValue(date, out var rows) ? rows : new List<OrderFact>())
            {
                var ccy = currencyOf(o.LocationId);
                Add(fullDay, ccy, o.Total);
                fd += o.Total;
                // An order with an out-of-range Hour still adds to the full-day figures but lands
                // in no hour slot.
                if (o.Hour is >= 0 and <= 23)
                {
                    byHour[o.Hour] += o.Total;
                }
                // Strictly below the cutoff: at nowHour 14, orders from hours 0–13 count and the
                // current hour does not.
                if (o.Hour < cutoff)
                {
                    Add(toCutoff, ccy, o.Total);
                    tc += o.Total;
                    n++;
                }
            }
            return new DayCompare(date, toCutoff, tc, n, fullDay, fd, byHour);
        }
        t = compareDay(days[0]);
        w = compareDay(days[1]);
        var y = compareDay(days[2]);

        // Returns null when the base is zero or missing, so a day with no earlier sales never
        // produces an infinite percentage.
        double? Pct(double cur, double? prev) => prev is > 0 ? (cur - prev.Value) / prev.Value * 100 : null;

        var hours = new List<HourRow>();
        // Trim leading and trailing blank hours, keep real gaps in the middle, and run at
        // least up to the hour before the cutoff.
        var activeHours = System.Linq.Enumerable.Range(0, 24).Where(h => t.ByHour[h] > 0 || w.ByHour[h] > 0).ToList();
        if (activeHours.Count > 0)
        {
            // The row list ends at the later of the last active hour and cutoff−1 (at most 23).
            // With activity at 9..14 and cutoff 18, rows run 9..17.
            var last = System.Math.Max(System.Math.Max(activeHours[^1], System.Math.Min(cutoff - 1, 23)), activeHours[0]);
            for (var h = activeHours[0]; h <= last; h++)
            {
                hours.Add(new HourRow(h, t.ByHour[h], w.ByHour[h]));
            }
        }
        return new TodayCompare(
            cutoff,
            t, w, y,
            Pct(t.ToCutoff, w.ToCutoff),
            Pct(t.ToCutoff, y.ToCutoff),
            // Single-currency ratio against last week's full day; a cross-currency blend isn't meaningful.
            w.ToCutoff > 0 && t.ToCutoff > 0 ? t.ToCutoff * (w.FullDay / w.ToCutoff) : null,
            hours);
    }
}

using System.Globalization;
using Garvora.Pos.Data;

namespace Garvora.Pos.Money;

/// <summary>The history query sent to the API.</summary>
public sealed record ShiftHistoryQuery(int Limit, string? From = null, string? To = null, string? CashierSub = null);

/// <summary>The period chips, their date ranges, the query and the cashier list of the Z-report history.</summary>
public static class ShiftHistoryFilters
{
    /// <summary>The order of the period chips.</summary>
    public static readonly IReadOnlyList<ShiftHistoryPeriod> All =
    [
        ShiftHistoryPeriod.Recent,
        ShiftHistoryPeriod.Today,
        ShiftHistoryPeriod.Yesterday,
        ShiftHistoryPeriod.Week,
        ShiftHistoryPeriod.LastWeek,
        ShiftHistoryPeriod.Month
    ];

    /// <summary>The number of recent shifts read without a filter.</summary>
    public const int RecentLimit = 30;

    /// <summary>The number of shifts read once a filter is active.</summary>
    public const int FilteredLimit = 200;

    /// <summary>The stable query value for each period.</summary>
    public static string Id(this ShiftHistoryPeriod p) => p switch
    {
        ShiftHistoryPeriod.Today => "today",
        ShiftHistoryPeriod.Yesterday => "yesterday",
        ShiftHistoryPeriod.Week => "week",
        ShiftHistoryPeriod.LastWeek => "lastWeek",
        ShiftHistoryPeriod.Month => "month",
        _ => "recent"
    };

    /// <summary>Half-open range in the shop time zone. Monday begins the calendar week.</summary>
    /// <returns>Null for the recent view, otherwise the inclusive start and exclusive end.</returns>
    public static (DateTimeOffset From, DateTimeOffset ToExclusive)? Range(ShiftHistoryPeriod period, DateTimeOffset now, TimeZoneInfo zone)
    {
        // The calendar day is taken in the shop zone, not the machine's, so "today" follows the
        // shop clock.
        var local = TimeZoneInfo.ConvertTime(now, zone).Date;
        // Each day boundary takes the zone's offset on that day, so a range across a daylight-saving change stays right.
        DateTimeOffset Start(DateTime logical) => new(logical, zone.GetUtcOffset(logical));
        var nextDay = Start(local.AddDays(1));

        switch (period)
        {
            case ShiftHistoryPeriod.Today:
                return (Start(local), nextDay);
            case ShiftHistoryPeriod.Yesterday:
                return (Start(local.AddDays(-1)), Start(local));
            case ShiftHistoryPeriod.Week:
                // Seven calendar days including today. Month works the same way with 30 days.
                return (Start(local.AddDays(-6)), nextDay);
            case ShiftHistoryPeriod.Month:
                return (Start(local.AddDays(-29)), nextDay);
            case ShiftHistoryPeriod.LastWeek:
                // DayOfWeek counts Sunday as 0, so shifting by 6 mod 7 makes Monday 0 and Sunday
                // 6. On a Sunday, thisMonday falls six days back and the range is the week before
                // it.
                var daysFromMonday = ((int)local.DayOfWeek + 6) % 7;
                var thisMonday = local.AddDays(-daysFromMonday);
                return (Start(thisMonday.AddDays(-7)), Start(thisMonday));
            default:
                return null;
        }
    }

    private static string Rfc3339(DateTimeOffset t)
        => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Turns the chosen filter into the API query. The range's exclusive end is sent as the last whole second before it.</summary>
    public static ShiftHistoryQuery Query(ShiftHistoryFilter f, DateTimeOffset? now = null, TimeZoneInfo? zone = null)
    {
        var r = Range(f.Period, now ?? DateTimeOffset.Now, zone ?? TimeZoneInfo.Local);
        var cashier = f.CashierSub.Trim();
        // An active filter reads up to 200 shifts, because a period or cashier can cover more
        // closures than the 30 recent ones.
        var limit = f.Active ? FilteredLimit : RecentLimit;
        // The API receives an inclusive end, so the exclusive end minus one second is sent. For
        // example, today's range in UTC+2 ending at 00:00 local is sent as 21:59:59Z.
        return new(limit, r is { } x ? Rfc3339(x.From) : null, r is { } y ? Rfc3339(y.ToExclusive.AddSeconds(-1)) : null,
            cashier.Length > 0 ? cashier : null);
    }

    /// <summary>The cashier selector shows every cashier known so far or seen in the loaded shifts, plus the selected one, sorted by name.</summary>
    public static IReadOnlyList<ShiftHistoryCashier> Cashiers(
        IEnumerable<ShiftHistoryCashier> known,
        IEnumerable<CashShiftRecord> shifts,
        ShiftHistoryCashier? selected = null)
    {
        var bySub = new Dictionary<string, string>(StringComparer.Ordinal);
        var order = new List<string>();
        void Add(string? sub, string? name)
        {
            var subText = sub?.Trim() ?? "";
            if (subText.Length == 0)
            {
                return;
            }
            var nameText = name?.Trim() ?? "";
            // The first time a sub appears keeps its place. A later name only fills a blank one
            // and never replaces a name already set.
            if (!bySub.TryGetValue(subText, out var existing))
            {
                bySub[subText] = nameText;
                order.Add(subText);
            }
            else if (existing.Length == 0 && nameText.Length > 0)
            {
                bySub[subText] = nameText;
            }
        }

        foreach (var c in known)
        {
            Add(c.Sub, c.Name);
        }
        foreach (var s in shifts)
        {
            Add(s.Cashier.Sub, s.Cashier.Name);
        }
        if (selected is not null)
        {
            Add(selected.Sub, selected.Name); // a saved filter which has no closures anywhere in the loaded pages remains visible and removable
        }

        // A cashier with no name is listed under their sub, so the entry can still be picked.
        return order.Select(s => new ShiftHistoryCashier(s, bySub[s].Length > 0 ? bySub[s] : s))
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}

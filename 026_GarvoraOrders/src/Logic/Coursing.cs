using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>Courses and main-course scheduling.</summary>
public static class Coursing
{
    public sealed record KitchenReprint(int N, string At, string? By = null);

    public const int KitchenFireAtMaxCourse = 9;
    public const int ScheduleMinLeadMin = 5;
    public const int ScheduleMaxDays = 60;
    public const int ScheduleStepMin = 15;

    public static readonly IReadOnlyList<int> ScheduleQuickMinutes = [30, 60, 90, 120];

    /// <summary>Which course a line rides. Absent → 1.</summary>
    public static int EffectiveCourse(this OrderItem item) => item.Course is > 0 ? item.Course.Value : 1;

    private static bool IsCancelledLine(OrderItem i)
    {
        var wf = OrderAcceptance.EffectiveWorkflowStatus(i);
        return wf == "cancelled" || wf == "rejected";
    }

    public static bool IsHeldLine(this OrderItem item) => (item.Held ?? false) && !IsCancelledLine(item);

    /// <summary>Courses present, sorted ascending, each with its holds; empty = one-course.</summary>
    public static IReadOnlyList<CourseGroup> CourseGroups(IReadOnlyList<OrderItem> items)
    {
        // With no line past course 1 the order is one-course, so no groups are built and the
        // caller treats it as flat.
        if (!items.Any(i => i.EffectiveCourse() > 1)) return [];
        return items.GroupBy(i => i.EffectiveCourse())
            .OrderBy(g => g.Key)
            .Select(g => new CourseGroup(
                g.Key,
                g.ToList(),
                g.Where(IsHeldLine).Select(i => i.LineId).ToList()))
            .ToList();
    }

    /// <summary>Body for firing a course. Duplicates collapsed — the API
    /// rejects more than one change per line.</summary>
    public static JsonObject FireCoursePayload(IEnumerable<string> lineIds) =>
        new()
        {
            ["itemChanges"] = new JsonArray(lineIds.Distinct().Select(id => (JsonNode)new JsonObject
            {
                ["lineId"] = id,
                ["held"] = false,
            }).ToArray()),
        };

    /// <summary>Who may fire: a hall admin for any order; a waiter only their own —
    /// the same scope the order list gives them. An order nobody owns is
    /// anyone's.</summary>
    public static bool CanFireCourse(string? orderWaiterSub, string mySub, bool isHallAdmin)
    {
        if (isHallAdmin) return true;
        // Checked before mySub, so an unowned order can be fired even by a caller with a blank
        // identity.
        if (string.IsNullOrWhiteSpace(orderWaiterSub)) return true;
        // A blank caller identity never matches, even against a blank owner.
        return !string.IsNullOrWhiteSpace(mySub) && orderWaiterSub == mySub;
    }

    /// <summary>Seat-grouped ready lines for the multi-guest trayboard: one tile
    /// per guest. Sequence keeps the input order within a guest; guests ascend,
    /// with 0 = the whole table last. A single -1 entry holding all lines when
    /// no line names a guest — the caller then shows the single flat tile.</summary>
    public static IReadOnlyList<(int Guest, IReadOnlyList<OrderItem> Lines)> GroupReadyByGuest(
        IReadOnlyList<OrderItem> items)
    {
        if (!items.Any(i => (i.GuestNo ?? 0) > 0))
            return [(-1, items)];
        // Negative guest numbers fold into 0, the whole-table tile.
        var byGuest = items.GroupBy(i => Math.Max(0, i.GuestNo ?? 0))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<OrderItem>)g.ToList());
        var keys = byGuest.Keys.Where(k => k > 0).Order().ToList();
        // Whole table is appended after the sorted guests, so it always comes last.
        if (byGuest.ContainsKey(0)) keys.Add(0);
        return keys.Select(k => (k, byGuest[k])).ToList();
    }

    /// <summary>Epoch ms → the wire's UTC(3) form.</summary>
    public static string ScheduleIso(long atMs) =>
        DateTimeOffset.FromUnixTimeMilliseconds(atMs / 1000L * 1000L).UtcDateTime
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>The wire's UTC(3) form → ms; null for anything that is not one.</summary>
    public static long? ParseIsoMs(string? raw)
    {
        var s = raw?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        // Requires a 'T' so bare dates or times that TryParse would accept are rejected; strings
        // without an offset are read as UTC.
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
               && s.Contains('T') ? d.ToUnixTimeMilliseconds() : null;
    }

    /// <summary>Order-wide per-course kitchen fire times: {course: firedAt UTC(3)}
    /// for courses 1..9, ascending. Anything outside that shape fails
    /// contained.</summary>
    public static IReadOnlyDictionary<int, string> KitchenFireAtOf(JsonNode? raw)
    {
        var result = new SortedDictionary<int, string>();
        if (raw is not JsonObject obj) return result;
        foreach (var (key, node) in obj)
        {
            // Single-character keys only, so "10" or "01" are skipped; together with the range
            // this admits exactly "1".."9".
            if (key.Length != 1 || !int.TryParse(key, out var course)
                || course < 1 || course > KitchenFireAtMaxCourse) continue;
            if (node is not JsonValue v || !v.TryGetValue<string>(out var iso)) continue;
            var trimmed = iso.Trim();
            // Keeps the trimmed text rather than a reformatted value, so the stored string matches
            // what the server sent.
            if (ParseIsoMs(trimmed) is not null) result[course] = trimmed;
        }
        return result;
    }

    /// <summary>One course's kitchen fire time; null when it has none.</summary>
    public static string? KitchenFireAtFor(IReadOnlyDictionary<int, string> map, int course) =>
        map.TryGetValue(Math.Max(1, course), out var iso) ? iso : null;

    /// <summary>Body for setting (or, at iso null, clearing) one course's
    /// kitchen fire time.</summary>
    public static JsonObject KitchenFireAtPayload(int course, string? iso) =>
        new() { ["kitchenFireAt"] = new JsonObject { [Math.Max(1, course).ToString(CultureInfo.InvariantCulture)] = iso ?? "" } };

    /// <summary>The kitchen-reprint batch stamp off an item change; null for
    /// anything that is not a fully valid stamp, which fails contained.</summary>
    public static KitchenReprint? KitchenReprintOf(JsonNode? raw)
    {
        if (raw is not JsonObject obj
            || obj["n"] is not JsonValue n || n.GetValueKind() != JsonValueKind.Number) return null;
        // A fractional n is rounded, e.g. 2.6 → 3; n below 1 after rounding is rejected.
        var num = (int)Math.Round(n.GetValue<double>());
        var at = obj["at"] is JsonValue a && a.TryGetValue<string>(out var s) ? s : "";
        if (num < 1 || ParseIsoMs(at) is null) return null;
        string? by = obj["by"] is JsonValue b && b.TryGetValue<string>(out var userName)
                                               && !string.IsNullOrWhiteSpace(userName)
            ? Clip(userName.Trim(), ScheduleMaxDays)
            : null;
        return new KitchenReprint(num, at, by);
    }

    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>The item-change stamp for one batch repeat — the first at 1,
    /// else the last stamp's n + 1, with the repeat's time; the n always
    /// grows, so the kitchen's client-side dedupe never skips one.</summary>
    public static KitchenReprint NextKitchenReprint(KitchenReprint? prev, string? by, long nowMs)
    {
        var name = by?.Trim();
        // A missing previous stamp starts the count at 1; blank names are dropped instead of sent.
        return new KitchenReprint((prev?.N ?? 0) + 1, ScheduleIso(nowMs), string.IsNullOrEmpty(name) ? null : Clip(name, ScheduleMaxDays));
    }

    /// <summary>The kitchen-reprint stamp in wire form — the one place its
    /// keys are written.</summary>
    public static JsonObject KitchenReprintBody(KitchenReprint r)
    {
        var o = new JsonObject { ["n"] = r.N, ["at"] = r.At };
        // by is omitted entirely when absent rather than written as null.
        if (r.By is not null) o["by"] = r.By;
        return o;
    }

    /// <summary>Item-change body for one batch repeat on every line.</summary>
    public static JsonObject KitchenReprintPayload(KitchenReprint r) => new() { ["kitchenReprint"] = KitchenReprintBody(r) };

    /// <summary>Whether there is at least one line to put on a batch repeat:
    /// not held and not cancelled — kitchen prints never revive a
    /// cancellation or print a hold.</summary>
    public static bool CanRepeatToKitchen(IReadOnlyList<OrderItem> items) =>
        items.Any(i => (i.Held ?? false) == false && !IsCancelledLine(i) && i.Quantity > 0);

    /// <summary>A dine-in table's booked-for moment; null for anything
    /// else. Type-checked and ms-checked, no clock.</summary>
    public static string? TableScheduledFor(OrderFile? order)
    {
        // A missing order type counts as dine-in.
        if (order is null || order.OrderType is not ("dine-in" or null)) return null;
        var raw = order.DineIn?.ScheduledFor?.Trim();
        return ParseIsoMs(raw) is not null ? raw : null;
    }

    /// <summary>Body for booking (or, at iso null, clearing) a table's
    /// moment: the one nested field, the rest of the bag untouched.</summary>
    public static JsonObject TableSchedulePayload(string? iso) =>
        new() { ["dineIn"] = new JsonObject { ["scheduledFor"] = iso ?? "" } };

    public enum ScheduleCheck { Ok, Past, Far }

    public static ScheduleCheck CheckSchedule(long atMs, long nowMs)
    {
        // The floor is the five-minute lead less a 30-second grace, so a time picked at exactly
        // now+5min still passes after a few seconds of typing; e.g. now=0 → anything below 270000
        // ms is Past.
        if (atMs < nowMs + ScheduleMinLeadMin * 60_000L - 30_000L) return ScheduleCheck.Past;
        // ScheduleMaxDays in ms (5184000000).
        if (atMs > nowMs + ScheduleMaxDays * 24L * 60 * 60 * 1000) return ScheduleCheck.Far;
        return ScheduleCheck.Ok;
    }

    /// <summary>Tiles now+30/60/90/120min in zone, snapped up to the 15-minute step;
    /// tiles that round onto the same moment collide and the first wins.</summary>
    public static IReadOnlyList<(int Minutes, long Ms)> ScheduleQuickPicks(long nowMs, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var seen = new HashSet<long>();
        var result = new List<(int, long)>();
        foreach (var mins in ScheduleQuickMinutes)
        {
            var raw = nowMs + mins * 60_000L;
            var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(raw), zone);
            var rem = (local.Hour * 60 + local.Minute) % ScheduleStepMin;
            // Already on a step boundary to the millisecond stays put; otherwise rounds up. E.g.
            // 12:07:20 → rem 7 → adds 8 minutes from 12:07, giving 12:15.
            var zeros = rem == 0 && local.Second == 0 && local.Millisecond == 0 ? 0 : ScheduleStepMin - rem;
            // Truncates to the whole minute before adding, so the seconds dropped here are what
            // the rounding-up covers; assumes the zone offset is a whole number of minutes.
            var atMs = raw / 60_000 * 60_000 + zeros * 60_000L;
            // Two tiles can only collide if their snapped moments match; the earlier, shorter
            // offset keeps the slot.
            if (seen.Add(atMs)) result.Add((mins, atMs));
        }
        return result;
    }

    /// <summary>hh:mm in zone as epoch ms; one that today is already short of the
    /// lead time rolls to tomorrow when asked.</summary>
    public static long? NextWallTime(int hour, int minute, long nowMs, TimeZoneInfo? zone = null,
        bool rollToTomorrow = true)
    {
        if (hour is < 0 or > 23 || minute is < 0 or > 59) return null;
        zone ??= TimeZoneInfo.Local;
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), zone);
        var wall = new DateTime(now.Year, now.Month, now.Day, hour, minute, 0, DateTimeKind.Unspecified);
        // The offset is taken for the wall time itself, so a day that crosses a daylight-saving
        // change still maps hh:mm to that day's offset.
        long ToMs(DateTime w) => new DateTimeOffset(w, zone.GetUtcOffset(w)).ToUnixTimeMilliseconds();
        var atMs = ToMs(wall);
        // Uses the same lead rule as CheckSchedule, so a rolled time is always one the check
        // accepts.
        if (rollToTomorrow && CheckSchedule(atMs, nowMs) == ScheduleCheck.Past)
            atMs = ToMs(wall.AddDays(1));
        return atMs;
    }

    /// <summary>Lenient typed hh:mm — ":"/"."/space tolerated, two minute digits
    /// mandatory, range enforced.</summary>
    public static (int Hour, int Minute)? ParseHhMm(string raw)
    {
        var m = System.Text.RegularExpressions.Regex.Match(raw.Trim(), @"^(\d{1,2})[:.\s]?(\d{2})$");
        if (!m.Success) return null;
        var h = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var mn = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        return h is >= 0 and <= 23 && mn is >= 0 and <= 59 ? (h, mn) : null;
    }

    /// <summary>hh:mm alone for same-day moments; "dd.MM hh:mm" otherwise.</summary>
    public static string ScheduleClock(long atMs, long nowMs, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var moment = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(atMs), zone);
        var today = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), zone).Date;
        var clock = moment.ToString("HH:mm", CultureInfo.InvariantCulture);
        return moment.Date == today ? clock : moment.ToString("dd.MM", CultureInfo.InvariantCulture) + " " + clock;
    }
}

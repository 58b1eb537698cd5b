/*
 * Turns one local venue day of reservations and open QR orders into a timeline grid model. Build
 * keeps the reservations that overlap the day. When the day is today it also derives one live
 * seating per QR code. It widens the configured hour window to cover every bar and the current
 * time, aligns the window to whole hours, groups bars by table key and stacks overlapping bars
 * into lanes. Day strings are yyyy-MM-dd in the venue zone and go through VenueLocalToUtc.
 * SlotStart and DefaultSlot map a click or the current time back to 15-minute starts inside a
 * built model's window.
 */
namespace Garvora.Pos.Hall.Timeline;

using System.Globalization;

using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Shift;

public static class ReservationTimeline
{
    public const int DefaultStartHour = 10;

    public const int DefaultEndHour = 24;

    public const int SlotStepMin = 15; // 15-минутный шаг брони

    /// <summary>
    /// Ticks and alignment step by this absolute hour, so on a DST-change day the tick labels
    /// follow the zone clock as printed by Clock.
    /// </summary>
    private const long HourMs = 3_600_000;

    // Статусы, которые на сетке не отображаются.
    private static readonly HashSet<string> Hidden = new HashSet<string> { "cancelled", "no-show" };

    // ---- Day helpers (локальный день площадки) ----

    public static string ShiftDay(string day, int delta) =>
        ParseDay(day).AddDays(delta).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null zone falls back to the machine's local zone, as it does in Clock and VenueLocalToUtc.
    /// </summary>
    public static string Today(long nowMs, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds(nowMs), zone ?? TimeZoneInfo.Local)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Malformed input falls back to 1970-01-01 instead of throwing, so every caller still gets a
    /// day to work with.
    /// </summary>
    private static DateTime ParseDay(string day) =>
        DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                               DateTimeStyles.None, out var dt)
            ? dt.Date
            : DateTime.UnixEpoch.Date;

    /// <summary>Local venue wall-clock → absolute UTC ms через <paramref name="zone"/>.
    /// Несуществующее время (DST-gap) сдвигается вперёд шагами по 30 минут, пока не станет допустимым;
    /// offset берётся через <see cref="TimeZoneInfo.GetUtcOffset(DateTime)"/>.</summary>
    public static long VenueLocalToUtc(string day, int hour, int minute, TimeZoneInfo zone)
    {
        var kind = zone ?? TimeZoneInfo.Local;
        var dayDt = ParseDay(day).AddHours(hour);
        // Unspecified kind makes IsInvalidTime and GetUtcOffset read the value as wall-clock time
        // in the given zone.
        var dt = DateTime.SpecifyKind(dayDt.AddMinutes(minute), DateTimeKind.Unspecified);
        // Take a spring-forward gap from 02:00 to 03:00: a requested 02:15 becomes 02:45, which is
        // still invalid, and then 03:15.
        while (kind.IsInvalidTime(dt))
        {
            dt = dt.AddMinutes(30);
        }

        var offset = kind.GetUtcOffset(dt);
        return new DateTimeOffset(dt, offset).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// UTC milliseconds of local midnight; the next day's DayStart is the day end, so a day's
    /// length follows DST.
    /// </summary>
    private static long DayStart(string day, TimeZoneInfo zone) =>
        VenueLocalToUtc(day, 0, 0, zone);

    public static string Clock(long ms, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds(ms), zone ?? TimeZoneInfo.Local)
            .ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// A zero or negative duration counts as 120 minutes, so a 19:00 start with duration 0 ends at
    /// 21:00.
    /// </summary>
    private static long RsvEnd(Reservation r, long startMs) =>
        startMs + (r.DurationMinutes > 0 ? r.DurationMinutes : 120) * 60_000L;

    /// <summary>
    /// Greedy lane packing that sorts the given list in place by start, then end. Each bar takes
    /// the lowest lane whose last end is at or before its start, so bars that only touch share a
    /// lane. Example: A 18–20, B 19–21 and C 20–22 give lanes 0, 1 and 0. Returns at least 1, even
    /// for an empty row.
    /// </summary>
    private static int AssignLanes(
        List<TimelineBar> bars)
    {
        bars.Sort((a, b) =>
        {
            if (a.StartMs == b.StartMs)
            {
                return a.EndMs.CompareTo(b.EndMs);
            }

            return a.StartMs.CompareTo(b.StartMs);
        });
        var laneEnds = new List<long>();
        foreach (var bar in bars)
        {
            var lane = laneEnds.FindIndex(end => end <= bar.StartMs);
            if (lane < 0)
            {
                lane = laneEnds.Count;
                laneEnds.Add(bar.EndMs);
            }
            else
            {
                laneEnds[lane] = bar.EndMs;
            }

            bar.Lane = lane;
        }

        return Math.Max(1, laneEnds.Count);
    }

    /// <summary>Главный вход layer'а: состояние листа → модель сетки. Без I/O — чистая функция.</summary>
    public static ReservationTimelineModel Build(ReservationTimelineInput input)
    {
        var zone = input.Zone;
        var day = input.Day;
        var dayStart = DayStart(day, zone);
        var dayEnd = DayStart(ShiftDay(day, 1), zone);
        var rsvs = input.Reservations;
        var rsvsInDay = new List<(Reservation, long, long)>();
        var (startH, endH) = (input.StartHour, input.EndHour);

        foreach (var r in rsvs)
        {
            // Null entries and the hidden statuses never reach the grid or the reservation count.
            if (r is null || Hidden.Contains(r.Status))
            {
                continue;
            }

            var dt = HallLogic.ParseIsoMillis(r.Start);
            if (dt is null)
            {
                continue;
            }

            var t = dt.Value;
            var end = RsvEnd(r, t);
            // Half-open overlap test: a 23:00 reservation from the previous day with 120 minutes
            // still shows, because it ends after this day's start.
            if (t < dayEnd && end > dayStart)
            {
                rsvsInDay.Add((r, t, end));
            }
        }

        // QR codes with a seated reservation that day; their live order is left out so the
        // reservation bar alone stands for the table.
        var codesWithRsv = rsvsInDay
            .Where(x => x.Item1.Status == "seated" && !string.IsNullOrEmpty(x.Item1.CodeId))
            .Select(x => x.Item1.CodeId)
            .ToHashSet(StringComparer.Ordinal);

        var live = new List<(TimelineOpenOrder, long, long)>();
        var isToday = input.NowMs >= dayStart && input.NowMs < dayEnd;
        if (isToday)
        {
            // Одна живая посадка на QR (самая ранняя сессия);
            // QR с посаженной бронью исключён — его показывает сама бронь.
            var earliestByCode = new Dictionary<string, (TimelineOpenOrder, long)>(StringComparer.Ordinal);
            var codeOrder = new List<string>();
            foreach (var o in input.OpenOrders)
            {
                // Orders without a QR code cannot be placed on a row.
                if (string.IsNullOrEmpty(o.QrCode) || codesWithRsv.Contains(o.QrCode))
                {
                    continue;
                }

                // PlacedAt is preferred and Timestamp is the fallback; an unparseable time, or one
                // later than now, skips the order.
                var t = HallLogic.ParseIsoMillis(!string.IsNullOrEmpty(o.PlacedAt)
                                                     ? o.PlacedAt
                                                     : o.Timestamp);
                if (t is null || t.Value > input.NowMs)
                {
                    continue;
                }

                // codeOrder keeps first-seen order so the row order is stable. The earliest
                // timestamp per code replaces later ones.
                if (!earliestByCode.TryGetValue(o.QrCode, out var cur))
                {
                    codeOrder.Add(o.QrCode);
                    earliestByCode[o.QrCode] = (o, t.Value);
                }
                else if (t.Value < cur.Item2)
                {
                    earliestByCode[o.QrCode] = (o, t.Value);
                }
            }

            foreach (var code in codeOrder)
            {
                var (o, t) = earliestByCode[code];
                // A session from an earlier day starts at the left edge. The end is now, but at
                // least one minute after the start, so the bar never has zero length.
                live.Add((o, Math.Max(t, dayStart), Math.Max(input.NowMs, t + 60_000)));
            }
        }

        // Start from the configured hours, then widen to include every reservation, every live
        // seating and now.
        var ws = dayStart + (long)startH * HourMs;
        var we = dayStart + (long)endH * HourMs;
        foreach (var (_, s, e) in rsvsInDay)
        {
            ws = Math.Min(ws, s);
            we = Math.Max(we, e);
        }

        foreach (var (_, s, e) in live)
        {
            ws = Math.Min(ws, s);
            we = Math.Max(we, e);
        }

        if (isToday)
        {
            ws = Math.Min(ws, input.NowMs);
            we = Math.Max(we, input.NowMs);
        }

        // Выравнивание на hour boundary (Math.floor/ceil на dayStart-step).
        ws = Math.Max(dayStart, dayStart + FloorDiv(ws - dayStart, HourMs) * HourMs);
        we = Math.Min(dayEnd, dayStart + CeilDiv(we - dayStart, HourMs) * HourMs);
        // Guards an empty or inverted window, e.g. StartHour not below EndHour with nothing to
        // widen it, by giving it one hour.
        if (we <= ws)
        {
            we = ws + HourMs;
        }

        var span = we - ws;

        // Maps a time to [0,1] of the window: with 10:00–24:00 (14 h), 17:00 gives 0.5.
        double Frac(long ms) => Math.Min(1, Math.Max(0, (ms - ws) / (double)span));

        // Clipped flags can only be set when a bar crosses a day boundary, because otherwise the
        // window was widened to contain it.
        TimelineBar Bar(TimelineBarKind kind, string id, long s, long e) => new()
        {
            Kind = kind,
            Id = id,
            StartMs = s,
            EndMs = e,
            Left = Frac(s),
            Width = Math.Max(0, Frac(e) - Frac(s)),
            ClippedStart = s < ws,
            ClippedEnd = e > we,
        };

        var byTable = new Dictionary<string, List<TimelineBar>>(StringComparer.Ordinal);
        var keyOrder = new List<string>();
        // Groups bars by table key and records first appearance; the empty key gathers
        // reservations without a code.
        void Place(string key, TimelineBar b)
        {
            if (!byTable.TryGetValue(key, out var bars))
            {
                byTable[key] = bars = new List<TimelineBar>();
                keyOrder.Add(key);
            }

            bars.Add(b);
        }

        var ticks = new List<TimelineHour>();
        // Both ends are included, so a 10:00–24:00 window has 15 ticks.
        for (var t = ws; t <= we; t += HourMs)
        {
            ticks.Add(new TimelineHour(t, Frac(t), Clock(t, zone)));
        }

        // ---- Слой бронирований ----
        var nameByCode = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (r, s, e) in rsvsInDay)
        {
            // A null code becomes the empty key, which is placed in the last row.
            var cid = r.CodeId ?? "";
            // The first non-empty TableLabel per code names that code's row if the table list does
            // not contain it.
            if (cid.Length > 0
                && !string.IsNullOrEmpty(r.TableLabel) && !nameByCode.ContainsKey(cid))
            {
                nameByCode[cid] = r.TableLabel;
            }

            // Only blocking statuses with a code are checked. The check runs against the full
            // input list, not just this day's, and passes the reservation's own id.
            var conflict = ReservationStatus.Blocking.Contains(r.Status)
                           && cid.Length > 0
                           && HallLogic.TableOverlaps(rsvs, "", r.CodeId, r.Start,
                                                     r.DurationMinutes > 0 ? r.DurationMinutes : 120, r.Id);
            Place(cid,
                  Bar(TimelineBarKind.Reservation, r.Id, s, e)
                  with
                  {
                      // The with-expression copies the positioned bar and adds the reservation
                      // fields; seated reservations count as ongoing.
                      Reservation = r,
                      Status = r.Status,
                      Conflict = conflict,
                      Ongoing = r.Status == "seated",
                  });
        }

        // ---- Слой живых посадок ----
        foreach (var (o, s, e) in live)
        {
            // Seating bars are always ongoing and carry the order id.
            Place(o.QrCode, Bar(TimelineBarKind.Seating, o.OrderId, s, e) with { Ongoing = true });
        }

        // ---- Строки: все столы (в порядке списка), затем коды вне списка, затем без стола ----
        var rows = new List<TimelineRow>();
        // Prevents a duplicate row when a table id repeats or a bar key matches a listed table.
        var seenRow = new HashSet<string>(StringComparer.Ordinal);
        TimelineRow MakeRow(string tableId, string name)
        {
            // A table with no bars gets an empty list, and AssignLanes gives it one lane.
            var bars = byTable.TryGetValue(tableId, out var b) ? b : new List<TimelineBar>();
            var lanes = AssignLanes(bars);
            // Hot when today some bar has started and is either ongoing or not yet ended, and is a
            // seating or a blocking status. An ongoing bar therefore stays hot past its planned
            // end.
            var hotNow = isToday && bars.Any(b =>
                b.StartMs <= input.NowMs
                && (b.Ongoing || input.NowMs < b.EndMs)
                && (b.Kind == TimelineBarKind.Seating
                    || (b.Status != null && ReservationStatus.Blocking.Contains(b.Status))));
            return new TimelineRow(tableId, name, bars, lanes, hotNow);
        }

        foreach (var t in input.Tables)
        {
            if (seenRow.Add(t.Id))
            {
                rows.Add(MakeRow(t.Id, t.Name));
            }
        }

        foreach (var key in keyOrder)
        {
            // The empty key is skipped here because its row is added last.
            if (key.Length == 0 || !seenRow.Add(key))
            {
                continue;
            }

            rows.Add(MakeRow(key, nameByCode.GetValueOrDefault(key) ?? key));
        }

        if (byTable.ContainsKey(""))
        {
            rows.Add(MakeRow("", ""));
        }

        // Now is null for other days. The count covers only the reservations kept for this day.
        return new ReservationTimelineModel(
            day,
            ws,
            we,
            ticks,
            rows,
            isToday ? Frac(input.NowMs) : null,
            rsvsInDay.Count);
    }

    /// <summary>
    /// The division goes through double so negative values floor downward: −30 min over one hour
    /// gives −1, not 0.
    /// </summary>
    private static long FloorDiv(long a, long b) =>
        (long)Math.Floor(a / (double)b);

    private static long CeilDiv(long a, long b) =>
        (long)Math.Ceiling(a / (double)b);

    /// <summary>
    /// Позиция клика по сетке → старт брони, выровненный по 15-минутной сетке.
    /// <paramref name="at"/> — доля окна сетки ∈ [0,1].
    /// </summary>
    public static long SlotStart(
        ReservationTimelineModel timeline, double at)
    {
        // NaN and infinity fall back to the window start; other values are clamped to [0,1].
        var frac = double.IsFinite(at) ? Math.Min(1, Math.Max(0, at)) : 0;
        var ms = timeline.WindowStartMs + (long)Math.Round(frac * (timeline.WindowEndMs - timeline.WindowStartMs));
        var ss = SlotStepMin * 60_000L;
        // Floors to a 15-minute step counted from the window start and caps at one step before the
        // end, so at = 1 gives WindowEndMs − 15 min.
        return Math.Min(timeline.WindowStartMs + FloorDiv(ms - timeline.WindowStartMs, ss) * ss,
                        timeline.WindowEndMs - ss);
    }

    /// <summary>
    /// UTC with milliseconds and a Z suffix.
    /// </summary>
    public static string Iso(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes the location's configured timezone through ShiftLogic, with the local zone as the
    /// fallback.
    /// </summary>
    public static TimeZoneInfo ZoneOf(LocationInfo location) =>
        ShiftLogic.ZoneOf(location?.PointRules?.Timezone, TimeZoneInfo.Local);

    public static long DefaultSlot(ReservationTimelineModel timeline, long nowMs)
    {
        // Off-day models return the window start. Today rounds up to the next step from the window
        // start: 14:07 with a 10:00 window gives 14:15, capped as in SlotStart.
        const long ss = ReservationTimeline.SlotStepMin * 60_000L;
        if (timeline.Now is null)
        {
            return timeline.WindowStartMs;
        }

        return Math.Min(timeline.WindowStartMs + CeilDiv(nowMs - timeline.WindowStartMs, ss) * ss,
                     timeline.WindowEndMs - ss);
    }

    public static IReadOnlyList<TimelineTable> TablesOf(IEnumerable<TableCode> codes)
    {
        var tables = new List<TimelineTable>();
        // A blank or whitespace name shows the code id instead.
        tables.AddRange(codes.Select(c => new TimelineTable(c.Id, string.IsNullOrWhiteSpace(c.Name) ? c.Id : c.Name)));
        return tables;
    }

    public static IReadOnlyList<TimelineOpenOrder> OpenOrdersOf(
        IEnumerable<OrderSummary> orders,
        string locationId)
    {
        var tables = new List<TimelineOpenOrder>();
        // The time passed is SessionStart, falling back to UpdatedAt.
        tables.AddRange(HallPanelLogic.OpenOrders(orders, locationId)
                        .Select(o => new TimelineOpenOrder(o.OrderId, o.QrCode, o.SessionStart ?? o.UpdatedAt)));
        return tables;
    }
}

/// <summary>
/// Draft брони из клика по сетке.
/// </summary>
public sealed record TimelineDraft(
    string TableId,
    string TableName,
    long StartMs,
    int DurationMinutes,
    int PartySize,
    string Name,
    string Phone = null,
    string Comment = null);

using Garvora.Orders.Hall;

namespace Garvora.Pos.Hall.Waitlist;

/// <summary>Сводка активной очереди для iconbar (белая функция).</summary>
public sealed record WaitlistSummary(int Count, int LongestMin);

/// <summary>
/// Чистая логика waitlist: FIFO/no-show/подбор стола. Портировано из
/// waitlist.ts waitlist-store.ts waitlist-auto.ts waitlist-pick.ts — до биндингов,
/// ядро без Core/SDK тестируется как белая функция. Мутации = чистая функция
/// list→list (сервер сверяет версию и применяет их же — одна логика на обоих концах).
/// </summary>
public static class WaitlistLogic
{
    public const int NoShowMinDefault = 10;

    /// <summary>Посадка клиента оформляется бронью на стол — стол держится
    /// «зарезервирован» 120 минут.</summary>
    public const int SeatReservationMinutes = 120;

    /// <summary>Id записи: "WL" + время в base36 + 6 случайных символов, в верхнем регистре.</summary>
    public static string NewEntryId(long now, Random? rnd = null)
    {
        var r = rnd ?? Random.Shared;
        var a = ToBase36(now);
        // Draws from a lowercase alphabet; the whole id is uppercased afterwards. A seeded rnd
        // makes the suffix reproducible.
        var b = new string(Enumerable.Range(0, 6).Select(_ => "0123456789abcdefghijklmnopqrstuvwxyz"[r.Next("0123456789abcdefghijklmnopqrstuvwxyz".Length)]).ToArray());
        return ("WL" + a + b).ToUpperInvariant();
    }

    private static string ToBase36(long v)
    {
        // Zero or a negative time encodes as "0".
        if (v <= 0) return "0";
        var s = new Stack<char>();
        for (; v > 0; v /= 36)
            s.Push("0123456789abcdefghijklmnopqrstuvwxyz"[(int)(v % 36)]);
        return new string(s.ToArray());
    }

    // --- queries --------------------------------------------------------------

    public static IReadOnlyList<WaitlistEntry> Active(IEnumerable<WaitlistEntry> entries) =>
        entries.Where(e => WaitlistStatus.IsActive(e.Status))
               .OrderBy(e => WaitlistCodec.Ms(e.CreatedAt) ?? 0)
               .ToList();

    /// <summary>
    /// Entries without ClosedAt sort by CreatedAt, and entries with neither sort last.
    /// </summary>
    public static IReadOnlyList<WaitlistEntry> History(IEnumerable<WaitlistEntry> entries) =>
        entries.Where(e => WaitlistStatus.IsClosed(e.Status))
               .OrderByDescending(e => WaitlistCodec.Ms(e.ClosedAt) ?? WaitlistCodec.Ms(e.CreatedAt) ?? 0)
               .ToList();

    /// <summary>Сколько минут клиент уже ждёт с момента постановки в очередь.</summary>
    public static int WaitedMinutes(WaitlistEntry e, long now)
    {
        var t = WaitlistCodec.Ms(e.CreatedAt);
        // Whole minutes, truncated. A missing CreatedAt gives 0, and a CreatedAt later than now is
        // clamped to 0.
        return t is null ? 0 : (int)Math.Max(0, (now - t.Value) / 60_000);
    }

    /// <summary>Минут до no-show. Считается от InvitedAt, не CreatedAt:
    /// иначе долго ждавший клиент сразу после приглашения «просрочен».</summary>
    public static int? NoShowMinutesLeft(WaitlistEntry e, long now, int windowMin = NoShowMinDefault)
    {
        if (e.Status != "invited") return null;
        var t = WaitlistCodec.Ms(e.InvitedAt);
        // Rounds up, so 9.5 minutes left shows as 10. Once the window has passed the value is zero
        // or negative, never null.
        return t is null ? null : (int)Math.Ceiling((t.Value + windowMin * 60_000L - now) / 60_000d);
    }

    public static WaitlistSummary Summary(WaitlistFile file, long now)
    {
        // Counts as if auto-close had already run, so expired entries not yet written back are
        // excluded.
        var c = AutoClose(file.Entries, file.Settings, now).Entries;
        var active = Active(c);
        return new WaitlistSummary(active.Count, active.Count == 0 ? 0 : active.Max(e => WaitedMinutes(e, now)));
    }

    // --- auto cadence ---------------------------------------------------------

    /// <summary>invited + окно no-show вышло → no_show; queued при включённом auto_leave
    /// и прошедших AutoLeaveMin с постановки в очередь или возврата → cancelled.
    /// Детерминированно — клиент и сервер сходятся.</summary>
    public static (IReadOnlyList<WaitlistEntry> Entries, IReadOnlyList<string> Changed) AutoClose(
        IReadOnlyList<WaitlistEntry> entries, WaitlistSettings settings, long now)
    {
        var changed = new List<string>();
        var next = entries.Select(e =>
        {
            // An invited entry whose InvitedAt doesn't parse is never auto-closed.
            if (e.Status == "invited" && settings.AutoNoShow &&
                WaitlistCodec.Ms(e.InvitedAt) is { } inv && now >= inv + settings.NoShowMin * 60_000L)
            {
                changed.Add(e.Id);
                // ClosedAt is the deadline, not now, so client and server write the same value
                // whenever they run. Example: invited 12:00 with NoShowMin 10 and checked at 12:25
                // gives ClosedAt 12:10.
                return e with { Status = "no_show", ClosedAt = WaitlistCodec.Iso(inv + settings.NoShowMin * 60_000L), ClosedBy = "auto" };
            }
            // AutoLeaveMin of 0 or less turns auto-leave off. A queued entry without a parseable
            // CreatedAt is never auto-cancelled.
            if (e.Status == "queued" && settings.AutoLeaveMin > 0 &&
                WaitlistCodec.Ms(e.CreatedAt) is { } arr)
            {
                // отсчёт идёт от постановки в очередь или от последнего возврата в неё (Requeue).
                var since = Math.Max(arr, WaitlistCodec.Ms(e.RequeuedAt) ?? 0);
                if (now >= since + settings.AutoLeaveMin * 60_000L)
                {
                    // Same deadline rule as no_show. Example: queued 12:00, requeued 12:30,
                    // AutoLeaveMin 20 gives ClosedAt 12:50.
                    var at = since + settings.AutoLeaveMin * 60_000L;
                    changed.Add(e.Id);
                    return e with { Status = "cancelled", ClosedAt = WaitlistCodec.Iso(at), ClosedBy = "auto" };
                }
            }
            return e;
        }).ToList();
        // next is materialised by ToList above, so changed is already filled here. If the select
        // stayed lazy, changed would be empty and the unchanged copy would be returned. With
        // nothing closed, callers get a fresh copy of the input.
        return (changed.Count == 0 ? entries.ToList() : next, changed);
    }

    // --- pick -----------------------------------------------------------------

    /// <summary>Кандидат из очереди: без ёмкости — FIFO; иначе помещающаяся компания
    /// с наименьшим остатком мест, затем по времени постановки.</summary>
    public static WaitlistEntry? PickCandidate(IEnumerable<WaitlistEntry> entries, int seats)
    {
        var queued = entries.Where(e => e.Status == "queued").ToList();
        // seats of 0 or less means no capacity filter, so the result is plain FIFO.
        var fit = seats > 0 ? queued.Where(e => e.PartySize <= seats).ToList() : queued;
        if (fit.Count == 0) return null;
        // With a capacity, the smallest leftover wins. Example: seats 4 with parties of 2 and 4
        // picks the 4 (leftover 0). Ties go to the earlier CreatedAt, and on equal times the entry
        // met first stays.
        return fit.Aggregate((best, e) =>
        {
            if (seats > 0)
            {
                var leftover = seats - e.PartySize;
                var bestLeftover = seats - best.PartySize;
                if (leftover != bestLeftover) return leftover < bestLeftover ? e : best;
            }
            // A missing CreatedAt counts as 0, so such an entry wins every time tie.
            return (WaitlistCodec.Ms(e.CreatedAt) ?? 0) < (WaitlistCodec.Ms(best.CreatedAt) ?? 0) ? e : best;
        });
    }

    /// <summary>Порядковый номер за день: MAX(TicketNo записей, созданных в эту дату) + 1 —
    /// сквозь статусы, сбрасывается на следующий день. zone — часовой пояс для «той же даты»;
    /// по умолчанию системный.</summary>
    public static int NextTicketNo(IEnumerable<WaitlistEntry> entries, long now, TimeZoneInfo? zone = null)
    {
        var tz = zone ?? TimeZoneInfo.Local;
        DateTime Day(long ms) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), tz).Date;
        var today = Day(now);
        var max = 0;
        foreach (var e in entries)
        {
            // Entries whose CreatedAt doesn't parse are ignored for the day maximum. An empty list
            // gives 1.
            if (WaitlistCodec.Ms(e.CreatedAt) is not { } ms || Day(ms) != today) continue;
            if (e.TicketNo > max) max = e.TicketNo;
        }
        return max + 1;
    }

    // --- seating + free tables -------------------------------------------------

    /// <summary>Свободные столы. С планом зала — столы плана со статусом «свободен»
    /// и без пометки «занят»; без плана — коды столов без открытого заказа и без пометки.
    /// Сортировка: по числу мест, затем по названию.</summary>
    public static IReadOnlyList<WaitlistFreeTable> FreeTables(
        LocationFloorPlan? plan,
        IEnumerable<Garvora.Core.Models.OrderSummary> openOrders,
        IEnumerable<Reservation> reservations,
        IReadOnlyList<TableCode> codes,
        TableStatusFile? marks,
        long now)
    {
        var marked = new HashSet<string>(StringComparer.Ordinal);
        if (marks is not null)
            foreach (var (id, mark) in marks.Marks)
                if (mark.Status is TableMarkStatus.Cleaning or TableMarkStatus.Closed) marked.Add(id);

        var orders = openOrders.ToList();
        // Labels sort by the current culture, while ids are compared ordinally.
        var cmp = StringComparer.CurrentCulture;

        // A plan with no halls falls back to the table-code path below.
        if (plan is not null && plan.Halls is { Count: > 0 })
        {
            // статус позиции на плане — та же логика, что у подсветки самого плана.
            var status = HallLogic.TableStatuses(plan, orders, reservations, new HashSet<string>(), now)
                .GroupBy(s => s.ElementId).ToDictionary(g => g.Key, g => g.Last());
            List<WaitlistFreeTable> free = [];
            foreach (var hall in plan.Halls)
                foreach (var el in hall.Elements)
                {
                    if (el.ResolvedKind != "table" || string.IsNullOrEmpty(el.CodeId)) continue;
                    // An element missing from the status map counts as free.
                    if (status.TryGetValue(el.Id, out var ts) && ts.Status != TableStatus.Free) continue;
                    if (marked.Contains(el.CodeId)) continue;
                    // Label falls back to the element id, and unknown seats become 0.
                    free.Add(new WaitlistFreeTable(el.CodeId, el.Id, hall.Id, string.IsNullOrEmpty(el.Label) ? el.Id : el.Label, el.Seats ?? 0));
                }
            return free.OrderBy(t => t.Seats).ThenBy(t => t.Label, cmp).ToList();
        }

        // An open order takes a table through its QrCode, matched against the code id.
        var occupied = orders.Where(o => !string.IsNullOrEmpty(o.QrCode) && HallLogic.IsOpenOrderStatus(o.Status))
            .Select(o => o.QrCode).ToHashSet(StringComparer.Ordinal);
        List<WaitlistFreeTable> result = [];
        foreach (var c in codes)
        {
            if (occupied.Contains(c.Id) || marked.Contains(c.Id)) continue;
            // No seat count without a plan, so 0, and these sort first.
            result.Add(new WaitlistFreeTable(c.Id, "", "", c.Name, 0));
        }
        return result.OrderBy(t => t.Seats).ThenBy(t => t.Label, cmp).ToList();
    }

    /// <summary>Столы с ожидающей или подтверждённой бронью, начинающейся в ближайшие
    /// visitMin минут и ещё не закончившейся; на стол — самая ранняя такая бронь.</summary>
    public static IReadOnlyDictionary<string, WaitlistSoonReserved> SoonReserved(
        IEnumerable<Reservation> reservations, int visitMin, long now, int defaultDurationMin = 120)
    {
        var map = new Dictionary<string, WaitlistSoonReserved>(StringComparer.Ordinal);
        // A visit window of 0 or less yields no reserved tables.
        if (visitMin <= 0) return map;
        var end = now + visitMin * 60_000L;
        foreach (var r in reservations)
        {
            if (string.IsNullOrEmpty(r.CodeId) || (r.Status != "pending" && r.Status != "confirmed")) continue;
            if (WaitlistCodec.Ms(r.Start) is not { } start || start >= end) continue;
            // A duration of 0 or less uses the default. Example: a 12:00 start with duration 0
            // ends at 14:00, so it is skipped only from 14:00.
            if (start + (r.DurationMinutes > 0 ? r.DurationMinutes : defaultDurationMin) * 60_000L <= now) continue;
            // Keeps the earliest start per table; on equal starts the reservation met first stays.
            if (map.TryGetValue(r.CodeId, out var exist) && (WaitlistCodec.Ms(exist.Start) ?? long.MaxValue) <= start) continue;
            // Minutes until start, rounded to nearest; a start already passed shows 0.
            map[r.CodeId] = new WaitlistSoonReserved(r.Id, r.Start, r.Name, r.PartySize, (int)Math.Max(0, Math.Round((start - now) / 60_000.0)));
        }
        return map;
    }

    /// <summary>Подходящий стол: наименьший из вмещающих компанию и не забронированных скоро;
    /// иначе первый стол без известного числа мест.</summary>
    public static WaitlistFreeTable? SuggestTable(
        IReadOnlyList<WaitlistFreeTable> free, int partySize, IReadOnlyDictionary<string, WaitlistSoonReserved>? soon = null)
    {
        // First pass: smallest table that fits. Zero-seat tables only qualify there when partySize
        // is 0 or less. Fallback takes only unknown-size tables, so known tables that are too
        // small are never suggested.
        return free.Where(t => t.Seats >= partySize && (soon is null || !soon.ContainsKey(t.CodeId)))
                .OrderBy(t => t.Seats).FirstOrDefault()
            ?? free.FirstOrDefault(t => t.Seats <= 0 && (soon is null || !soon.ContainsKey(t.CodeId)));
    }

    // --- mutations (список из файла) ------------------------------------------

    /// <summary>Добавление: дубль id — noop; иначе queued + номер дня.</summary>
    public static Func<IReadOnlyList<WaitlistEntry>, IReadOnlyList<WaitlistEntry>> Add(WaitlistEntry draft, long now, TimeZoneInfo? zone = null)
        => list => list.Any(e => e.Id == draft.Id)
            ? list
            : [.. list, draft with { Status = "queued", CreatedAt = string.IsNullOrEmpty(draft.CreatedAt) ? WaitlistCodec.Iso(now)! : draft.CreatedAt, TicketNo = draft.TicketNo > 0 ? draft.TicketNo : NextTicketNo(list, now, zone) }];

    /// <summary>Приглашение: только из queued, фиксирует InvitedAt.</summary>
    public static Func<IReadOnlyList<WaitlistEntry>, IReadOnlyList<WaitlistEntry>> Invite(string id, long now)
        => Patch(id, e => e.Status != "queued"
            ? e
            : e with { Status = "invited", InvitedAt = WaitlistCodec.Iso(now) });

    /// <summary>Неявка: закрывает активную запись как no_show.</summary>
    public static Func<IReadOnlyList<WaitlistEntry>, IReadOnlyList<WaitlistEntry>> NoShow(string id, long now)
        => Patch(id, e => !WaitlistStatus.IsActive(e.Status)
            ? e
            : e with { Status = "no_show", ClosedAt = WaitlistCodec.Iso(now), ClosedBy = null });

    /// <summary>
    /// Closes an active entry as cancelled. ClosedBy is null, which sets it apart from auto-closes.
    /// </summary>
    public static Func<IReadOnlyList<WaitlistEntry>, IReadOnlyList<WaitlistEntry>> Remove(string id, long now)
        => Patch(id, e => !WaitlistStatus.IsActive(e.Status)
            ? e
            : e with { Status = "cancelled", ClosedAt = WaitlistCodec.Iso(now), ClosedBy = null });

    /// <summary>Возврат в живую очередь из любого статуса, кроме seated и queued.</summary>
    public static Func<IReadOnlyList<WaitlistEntry>, IReadOnlyList<WaitlistEntry>> Requeue(string id, long now)
        => Patch(id, e => e.Status is not ("seated" or "queued")
            ? e with { Status = "queued", InvitedAt = null, ClosedAt = null, ClosedBy = null,
                // авто-уход по таймауту отсчитывается с этого возврата.
                RequeuedAt = WaitlistCodec.Iso(now) }
            : e);

    /// <summary>Посадка: запись закрывается как seated с присвоенным столом и бронью.</summary>
    public static Func<IReadOnlyList<WaitlistEntry>, IReadOnlyList<WaitlistEntry>> Seat(string id, WaitlistFreeTable table, string reservationId, long now)
        => Patch(id, e => e.Status == "seated"
            ? e
            : e with { Status = "seated", ClosedAt = WaitlistCodec.Iso(now), ClosedBy = null, CodeId = table.CodeId, TableLabel = table.Label, ReservationId = reservationId });

    /// <summary>Обёртка под write-path: авто-закрытие на чтении + мутация.</summary>
    public static Func<IReadOnlyList<WaitlistEntry>, IReadOnlyList<WaitlistEntry>> WithAutoClose(WaitlistSettings settings, long now, Func<IReadOnlyList<WaitlistEntry>, IReadOnlyList<WaitlistEntry>> op)
        => list => op(AutoClose(list, settings, now).Entries);

    /// <summary>
    /// Every entry with this id is changed. An unknown id returns an unchanged copy.
    /// </summary>
    private static Func<IReadOnlyList<WaitlistEntry>, IReadOnlyList<WaitlistEntry>> Patch(string id, Func<WaitlistEntry, WaitlistEntry> change)
        => list => list.Select(e => e.Id == id ? change(e) : e).ToList();

    // --- бронь на посадку -------------------------------------------------------

    /// <summary>Черновик брони на посадку: начало сейчас, 120 минут, PartySize гостя,
    /// зал/стол — из выбранного стола (waitlist-seat.ts seatReservationCreate).</summary>
    public static NewReservationInput SeatReservation(WaitlistEntry e, WaitlistFreeTable table, long now)
        => new(
            Start: WaitlistCodec.Iso(now)!,
            DurationMinutes: SeatReservationMinutes,
            PartySize: e.PartySize,
            Name: e.Name,
            Phone: string.IsNullOrWhiteSpace(e.Phone) ? null : e.Phone,
            Comment: string.IsNullOrWhiteSpace(e.Comment) ? null : e.Comment,
            TableId: string.IsNullOrEmpty(table.TableId) ? null : table.TableId,
            HallId: string.IsNullOrEmpty(table.HallId) ? null : table.HallId,
            CodeId: table.CodeId,
            TableLabel: table.Label);
}

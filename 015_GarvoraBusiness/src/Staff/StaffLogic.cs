using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Business.Staff;

/// <summary>
/// Воронка смен сотрудника: план→факт→опоздание. Чистые правила без блокировок.
/// </summary>
public static partial class StaffLogic {
    /// <summary>Сколько минут опоздания прощаются без учёта.</summary>
    public const int LateGraceMinutes = 10;

    /// <summary>Через сколько часов после фактического начала смена без ухода считается забытой.</summary>
    private const int ForgottenAfterHours = 20;

    /// <summary>Дата «сегодня» в часовом поясе заведения, yyyy-MM-dd.</summary>
    public static string TodayInZone(TimeZoneInfo zone, long nowMs) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Месяц (yyyy-MM) дня yyyy-MM-dd; битую отвечает как есть.</summary>
    public static string MonthOf(string date) => date.Length > 7 ? date[..7] : date;

    /// <summary>Месяц (yyyy-MM) по текущему времени в часовом поясе заведения.</summary>
    public static string CurrentMonth(TimeZoneInfo zone, long nowMs) => MonthOf(TodayInZone(zone, nowMs));

    /// <summary>Дата следующего дня (yyyy-MM-dd); битую отвечает как есть.</summary>
    public static string NextDateString(string date) =>
        TryDate(date, out DateTime d) ? d.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : date;

    /// <summary>Месяц (yyyy-MM), сдвинутый delta раз; битый yyyy-MM даёт null.</summary>
    public static string? ShiftMonth(string month, int delta) =>
        DateTime.TryParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ?
            d.AddMonths(delta).ToString("yyyy-MM", CultureInfo.InvariantCulture) : null;

    /// <summary>IANA-пояс заведения; пусто или бракованный — часовой пояс устройства.</summary>
    public static TimeZoneInfo ZoneOf(string timezone) {
        // Blank or unknown zone ids fall back to the device zone, not UTC.
        if (string.IsNullOrWhiteSpace(timezone)) {
            return TimeZoneInfo.Local;
        }
        try {
            return TimeZoneInfo.FindSystemTimeZoneById(timezone);
        } catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) {
            return TimeZoneInfo.Local;
        }
    }

    /// <summary>Минуты между плановыми <c>HH:mm</c>; через полночь; чистый ноль — битый формат.</summary>
    private static int SpanMinutes(string start, string end) {
        int? s = ParseHm(start);
        int? e = ParseHm(end);
        // Zero here is also what PlannedMinutes turns into a plan of 0 minutes, not null.
        if (s is null || e is null) {
            return 0;
        }
        int span = e.Value - s.Value;
        // A zero or negative difference is read as crossing midnight, so 22:00→06:00 gives 360 −
        // 1320 + 1440 = 480, and equal start and end give a full 1440.
        return span <= 0 ? span + 1440 : span;
    }

    private static int? ParseHm(string value) {
        string[] parts = value.Split(':');
        if (parts.Length < 2) {
            return null;
        }
        // Hours and minutes are not range-checked, so "25:30" yields 1530 and "-1:00" a negative
        // total; LocalDateTimeMs relies on both behaviours.
        return int.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int h) &&
            int.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int m) ? h * 60 + m : null;
    }

    /// <summary>Полу-вверх; Math.Round в .NET по умолчанию округляет half-to-even.</summary>
    private static int Round(double v) => (int)Math.Floor(v + 0.5);

    /// <summary>Плановая длина смены в минутах: span HH:mm×HH:mm минус заявленный перерыв; нет плана — null.</summary>
    public static int? PlannedMinutes(StaffShift s) {
        string? start = s.PlannedStart;
        string? end = s.PlannedEnd;
        if (start is null || end is null) {
            return null;
        }
        return Math.Max(0, SpanMinutes(start, end) - Round(s.BreakMinutes));
    }

    /// <summary>Факт перерывов из таймстампов: учитываются только закрытые, сумма округлённо; нет перерывов — 0.</summary>
    public static int BreakMinutesActual(StaffShift s) {
        if (s.Breaks.Count == 0) {
            return 0;
        }
        double sum = 0.0;
        foreach (StaffShiftBreak b in s.Breaks) {
            string? end = b.End;
            if (end is null) {
                continue;
            }
            long? bs = ParseInstantMs(b.Start);
            long? be = ParseInstantMs(end);
            if (bs is null || be is null) {
                continue;
            }
            double minutes = (be.Value - bs.Value) / 60_000.0;
            // Zero-length and reversed breaks add nothing.
            if (minutes > 0) {
                sum += minutes;
            }
        }
        // Fractions are summed first and rounded once, so two 0.5-minute breaks give 1, not 2.
        return Round(sum);
    }

    /// <summary>Перерыв без конца или ничего, если открытого нет.</summary>
    public static StaffShiftBreak? OpenBreak(StaffShift s) => s.Breaks.FirstOrDefault(b => string.IsNullOrWhiteSpace(b.End));

    /// <summary>Фактическая отработанная длина: уход минус приход минус перерывы; нет прихода или ухода — null.</summary>
    public static int? ActualMinutes(StaffShift s) {
        long? start = ParseInstantMs(s.ActualStart);
        if (start is null) {
            return null;
        }
        long? end = ParseInstantMs(s.ActualEnd);
        if (end is null) {
            return null;
        }
        double wall = (end.Value - start.Value) / 60_000.0;
        // declared — подмена и для актуальной длины, как для Planned
        int breaks = s.Breaks.Count > 0 ? BreakMinutesActual(s) : Round(s.BreakMinutes);
        // Wall time and breaks are rounded separately, then the result is clamped at zero.
        return Math.Max(0, Round(wall) - breaks);
    }

    /// <summary>Опоздание в минутах: факт прихода против плана, без учёта и до минуты. Плана и факта нет — null.</summary>
    public static int? LateMinutes(StaffShift s, TimeZoneInfo zone) {
        string? start = s.PlannedStart;
        if (start is null) {
            return null;
        }
        long? actual = ParseInstantMs(s.ActualStart);
        if (actual is null) {
            return null;
        }
        long? planned = LocalDateTimeMs(s.Date, start, zone);
        // A negative result means an early arrival; IsLate then reports false.
        return planned is null ? null : Round((actual.Value - planned.Value) / 60_000.0);
    }

    /// <summary>Опоздал уже факт, сверх 10 минут; при отсутствии также нет.</summary>
    public static bool IsLate(StaffShift s, TimeZoneInfo zone) => LateMinutes(s, zone) is int m && m > LateGraceMinutes;

    /// <summary>Состояние смены на текущий миг: приход и уход — Done; приход без ухода дольше 20 ч — Forgotten, иначе Active; без прихода плановый конец в прошлом — Missed, иначе Planned.</summary>
    public static ShiftState Status(StaffShift s, TimeZoneInfo zone, long nowMs) {
        long? actualStart = ParseInstantMs(s.ActualStart);
        // Any non-blank departure counts as Done, even if it does not parse.
        if (actualStart is not null && !string.IsNullOrWhiteSpace(s.ActualEnd)) {
            return ShiftState.Done;
        }
        if (actualStart is not null) {
            // Strictly more than 20 hours since arrival; exactly 20 is still Active.
            return (nowMs - actualStart.Value) / 3_600_000.0 > ForgottenAfterHours ? ShiftState.Forgotten : ShiftState.Active;
        }
        string? start = s.PlannedStart;
        string? end = s.PlannedEnd;
        if (string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end)) {
            return ShiftState.Planned;
        }
        // конец позже начала — та же дата, иначе следующий день.
        string endDate = string.CompareOrdinal(end, start) > 0 ? s.Date : NextDateString(s.Date);
        long? plannedEnd = LocalDateTimeMs(endDate, end, zone);
        // An unreadable date or time keeps the shift Planned instead of marking it Missed.
        return plannedEnd is null || plannedEnd.Value >= nowMs ? ShiftState.Planned : ShiftState.Missed;
    }

    /// <summary>Sub сотрудников, у которых смена сейчас идёт.</summary>
    public static IReadOnlySet<string> OnShiftSubs(IEnumerable<StaffShift> shifts, TimeZoneInfo zone, long nowMs) =>
        shifts.Where(s => s.EmployeeSub.Length > 0 && Status(s, zone, nowMs) == ShiftState.Active)
            .Select(s => s.EmployeeSub)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>Смены одного сотрудника за день, для открытия карточки.</summary>
    public static IReadOnlyList<StaffShift> ShiftsOf(IEnumerable<StaffShift> shifts, string employeeSub, string date) =>
        [.. shifts.Where(s => s.EmployeeSub == employeeSub && s.Date == date)];

    /// <summary>Сводка по сотрудникам за список смен, в порядке появления; момент "сейчас" ставится один раз.</summary>
    public static IReadOnlyDictionary<string, StaffPlanFact> Aggregate(IEnumerable<StaffShift> shifts, TimeZoneInfo zone, long nowMs) {
        Dictionary<string, StaffPlanFact> facts = [];
        List<string> order = [];
        foreach (StaffShift s in shifts) {
            // Shifts with no employee are left out of every total.
            if (s.EmployeeSub.Length == 0) {
                continue;
            }
            // StaffPlanFact is updated with "with" copies, so the final value must be written back
            // to the dictionary at the end of each pass.
            if (!facts.TryGetValue(s.EmployeeSub, out StaffPlanFact f)) {
                f = new StaffPlanFact(s.EmployeeSub, 0, 0, 0, 0, 0, 0, 0, 0);
                order.Add(s.EmployeeSub);
            }
            if (PlannedMinutes(s) is int planned) {
                f = f with { PlannedShifts = f.PlannedShifts + 1, PlannedMin = f.PlannedMin + planned };
            } else if (!string.IsNullOrWhiteSpace(s.ActualStart)) {
                f = f with { UnplannedCount = f.UnplannedCount + 1 };
            }
            if (ActualMinutes(s) is int worked) {
                f = f with { WorkedShifts = f.WorkedShifts + 1, ActualMin = f.ActualMin + worked };
            }
            if (IsLate(s, zone)) {
                f = f with { LateCount = f.LateCount + 1 };
            }
            // Status uses the single nowMs passed in, so every shift in one summary is judged
            // against the same moment.
            switch (Status(s, zone, nowMs)) {
                case ShiftState.Missed:
                    f = f with { MissedCount = f.MissedCount + 1 };
                    break;
                case ShiftState.Forgotten:
                    f = f with { OpenCount = f.OpenCount + 1 };
                    break;
            }
            facts[s.EmployeeSub] = f;
        }
        // Rebuilt in first-appearance order so callers see employees in the order of the shift
        // list.
        OrderedDictionary<string, StaffPlanFact> result = new();
        foreach (string id in order) {
            result[id] = facts[id];
        }
        return result;
    }

    /// <summary>Длина в часах и минутах; знак сохраняется, меньше часа — только минуты.</summary>
    public static string FormatMinutes(int min, string hoursUnit, string minutesUnit) {
        // The sign is applied to the whole value: −75 with units "h"/"m" gives "-1h 15m", and −30
        // gives "-30m".
        string sign = min < 0 ? "-" : "";
        int m = Math.Abs(min);
        int h = m / 60;
        int r = m % 60;
        return h == 0 ? $"{sign}{r}{minutesUnit}" : r == 0 ? $"{sign}{h}{hoursUnit}" : $"{sign}{h}{hoursUnit} {r}{minutesUnit}";
    }

    /// <summary>Строка поиска; пустая отвечает без изменений; совпадение без учёта регистра в имени, почте и названии роли.</summary>
    public static IReadOnlyList<StaffEmployee> Search(IReadOnlyList<StaffEmployee> list, string query, Func<StaffEmployee, string>? roleLabelOf = null) {
        string q = query.Trim().ToLowerInvariant();
        if (q.Length == 0) {
            return list;
        }
        // With no label function the raw role is matched twice, which does not change the result.
        roleLabelOf ??= (StaffEmployee e) => e.Role;
        return [.. list.Where(e => e.Name.ToLowerInvariant().Contains(q, StringComparison.Ordinal)
                || (e.Email?.ToLowerInvariant().Contains(q, StringComparison.Ordinal) ?? false)
                || e.Role.ToLowerInvariant().Contains(q, StringComparison.Ordinal)
                || roleLabelOf(e).ToLowerInvariant().Contains(q, StringComparison.Ordinal))];
    }

    /// <summary>Сначала на смене, затем активные, потом по имени без учёта регистра и под конец по Sub.</summary>
    public static IReadOnlyList<StaffEmployee> Sorted(IEnumerable<StaffEmployee> list, IReadOnlySet<string> onShift) =>
        [.. list.OrderBy(e => onShift.Contains(e.Sub) ? 0 : 1)
            .ThenBy(e => e.IsActive ? 0 : 1)
            .ThenBy(e => e.Name.ToLowerInvariant(), StringComparer.Ordinal)
            .ThenBy(e => e.Sub, StringComparer.Ordinal)];

    /// <summary>Ярус роли; для owner — рабочая роль, если она задана.</summary>
    public static string Tier(StaffEmployee e) => e is { Role: "owner", WorkRole: { } wr } && !string.IsNullOrWhiteSpace(wr) ? wr : e.Role;

    /// <summary>Активные курьеры, по имени без учёта регистра.</summary>
    public static IReadOnlyList<StaffEmployee> Couriers(IEnumerable<StaffEmployee> list) => [.. list.Where(e => Tier(e) == "courier" && e.IsActive).OrderBy(e => e.Name.ToLowerInvariant(), StringComparer.Ordinal).ThenBy(e => e.Sub, StringComparer.Ordinal)];

    /// <summary>Локализованное название роли для строки и карточки вместо голого имени роли.</summary>
    public static string RoleLabel(StaffEmployee e, IReadOnlyDictionary<string, StaffRoleDoc> roles, string locale, Func<string, string> tierLabel) {
        if (e.RoleId is { } id && roles.TryGetValue(id, out StaffRoleDoc? doc)) {
            // The lookup goes from the full locale such as "ru-RU" to its language "ru", then to
            // "en"; then the role kind, then the employee's own role.
            string lang = locale.Split('-', '_')[0];
            string? name = doc.Name?.GetValueOrDefault(locale) ?? doc.Name?.GetValueOrDefault(lang) ?? doc.Name?.GetValueOrDefault("en");
            if (!string.IsNullOrWhiteSpace(name)) {
                return name;
            }
            if (!string.IsNullOrWhiteSpace(doc.Kind)) {
                return tierLabel(doc.Kind);
            }
        }
        return tierLabel(e.Role);
    }

    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(:\d{2}(\.\d+)?)?(Z|z|[+-]\d{2}(:?\d{2})?)(\[[^\]]+\])?$")]
    private static partial Regex InstantRe();

    /// <summary>Момент ISO-8601 со смещением, через лексический фильтр до фреймворкового парсинга; null при битой строке или отсутствии смещения.</summary>
    public static long? ParseInstantMs(string? raw) {
        // The pattern requires an explicit offset or Z, so TryParse never falls back to the
        // machine's local zone.
        if (string.IsNullOrWhiteSpace(raw) || !InstantRe().IsMatch(raw)) {
            return null;
        }
        // метка зоны в скобках фреймворку не нужна — отрезается
        int bracket = raw.IndexOf('[');
        return DateTimeOffset.TryParse(bracket > 0 ? raw[..bracket] : raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out DateTimeOffset dto) ? dto.ToUnixTimeMilliseconds() : null;
    }

    /// <summary>Момент по локальному дню и "HH:mm" в часовом поясе; время за пределами суток переносится на следующие дни, отрицательное — null.</summary>
    private static long? LocalDateTimeMs(string date, string time, TimeZoneInfo zone) {
        // Only strict yyyy-MM-dd dates are accepted.
        if (!TryDate(date, out DateTime d)) {
            return null;
        }
        int? total = ParseHm(time);
        if (total is null or < 0) {
            return null;
        }
        // Totals past a day roll into later days: 1530 minutes becomes one day plus 90 minutes,
        // that is 01:30 on the next date.
        int days = total.Value / 1440;
        int minuteOfDay = total.Value % 1440;
        DateTime local = DateTime.SpecifyKind(d.AddDays(days).AddMinutes(minuteOfDay), DateTimeKind.Unspecified);
        if (zone.IsInvalidTime(local)) {
            // A wall-clock time skipped by a DST jump is moved forward by the rule's daylight
            // delta, or by one hour if no rule covers it, so the planned start still maps to a
            // real instant.
            TimeSpan gap = zone.GetAdjustmentRules().FirstOrDefault(r => r.DateStart <= local && local <= r.DateEnd)?.DaylightDelta ?? TimeSpan.FromHours(1);
            local = local.Add(gap.Duration());
        }
        // For a time repeated when clocks go back, the larger offset is used, which picks the
        // earlier of the two instants.
        TimeSpan offset = zone.IsAmbiguousTime(local) ? zone.GetAmbiguousTimeOffsets(local).Max() : zone.GetUtcOffset(local);
        return new DateTimeOffset(local, offset).ToUnixTimeMilliseconds();
    }

    /// <summary>Часы:минуты ("HH:mm") момента в часовом поясе; пустая строка — пусто, битая отдаётся как есть.</summary>
    public static string ClockOf(string? raw, TimeZoneInfo zone) =>
        string.IsNullOrWhiteSpace(raw) ? "" :
        ParseInstantMs(raw) is not long ms ? raw :
            TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone).ToString("HH:mm", CultureInfo.InvariantCulture);

    private static bool TryDate(string date, out DateTime d) =>
        DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
}

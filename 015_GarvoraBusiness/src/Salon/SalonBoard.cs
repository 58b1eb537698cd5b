namespace Garvora.Business.Salon;

using System.Globalization;

/// <summary>Ось времени журнала салона: резервации дня по специалистам, цвета статусов. Чистые функции поведения.</summary>
public static class SalonBoard
{
    private static DateTimeOffset? ParseStart(string startIso) =>
        DateTimeOffset.TryParse(startIso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : (DateTimeOffset?)null;

    /// <summary>Локальная дата работающей точки из instant-слота.</summary>
    public static DateOnly? LocalDate(string startIso, TimeZoneInfo zone) => ParseStart(startIso) is { } t ? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(t, zone).DateTime) : null;

    /// <summary>Локальное время «HH:mm» работающей точки instant-слота — по ней журнал сортирует на одной колонке.</summary>
    public static string LocalTime(string startIso, TimeZoneInfo zone) =>
        ParseStart(startIso) is { } t ? TimeZoneInfo.ConvertTime(t, zone).ToString("HH:mm", CultureInfo.InvariantCulture) : "";

    /// <summary><c>#rrggbb</c> → непрозрачный 32-bit ARGB; другая длина — значение как есть;
    /// неразборчивый текст → акцентный цвет по умолчанию.</summary>
    public static uint ParseHexColor(string? hex)
    {
        // A null hex falls back to the default accent "#2563eb", and a leading '#' is optional.
        // Example: "#ff0000" becomes 0xFFFF0000, while "80ff0000" keeps its own alpha and stays
        // 0x80FF0000.
        var text = (hex ?? "#2563eb").TrimStart('#');
        if (!uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)) return 0xFF2563EB;
        return text.Length == 6 ? 0xFF000000u | rgb : rgb;
    }

    /// <summary>
    /// Unknown statuses get the same blue as "confirmed", so a new status still draws a card
    /// instead of failing.
    /// </summary>
    public static uint StatusColor(string status) => status switch
    {
        "pending" => 0xFFF59E0Bu,
        "confirmed" => 0xFF2563EBu,
        "seated" => 0xFF16A34Au,
        "completed" => 0xFF6B7280u,
        "no-show" => 0xFFDC2626u,
        "cancelled" => 0xFF9CA3AFu,
        _ => 0xFF2563EBu,
    };

    public static IReadOnlyList<Reservation> DayReservations(SalonUi ui, TimeZoneInfo zone) =>
        ui.Reservations.Values.Where(r => LocalDate(r.Start, zone) == ui.Day).ToList();

    /// <summary>Колонки журнала дня. Запись без ресурса или на неизвестного мастера (архивного/чужого) идёт в одну
    /// нейтральную последнюю колонку; если активных мастеров нет, эта колонка показывается всегда, иначе
    /// экран врал бы, что день пуст.</summary>
    public static IReadOnlyList<SalonColumn> Columns(SalonUi ui, TimeZoneInfo zone)
    {
        var day = DayReservations(ui, zone);
        var active = ui.Specialists.Where(s => s.IsActive).ToList();
        var cols = active.Select(s => new SalonColumn(s,
            day.Where(r => r.ResourceId == s.Id).OrderBy(r => LocalTime(r.Start, zone), StringComparer.Ordinal).ToList())).ToList();
        // A booking whose resource is blank, or names a specialist who is inactive or absent from
        // the list, goes here. This keeps every booking of the day in exactly one column.
        var orphans = day.Where(r => string.IsNullOrWhiteSpace(r.ResourceId) || active.All(s => s.Id != r.ResourceId)).ToList();
        // The neutral column is added only when there are orphans, or when no specialist is
        // active. In that second case it shows even when empty.
        if (orphans.Count > 0 || active.Count == 0)
            cols.Add(new SalonColumn(null, orphans.OrderBy(r => LocalTime(r.Start, zone), StringComparer.Ordinal).ToList()));
        return cols;
    }

    public static bool IsTerminal(string status) => status is "completed" or "cancelled" or "no-show";

    /// <summary>Переходы статуса, которые пропускает проверка <c>allows</c>: панель карточки шлёт только то, что
    /// разрешено. Из терминального статуса переходов нет.</summary>
    public static IReadOnlyList<string> CardActions(Reservation r, Func<string, bool> allows)
    {
        var terminal = IsTerminal(r.Status);
        var actions = new List<string>();
        // Only pending bookings can be confirmed, and only pending or confirmed ones can be
        // seated. Completed, no-show and cancelled are allowed from any non-terminal status.
        if (r.Status == "pending" && allows("confirmed")) actions.Add("confirmed");
        if (r.Status is "pending" or "confirmed" && allows("seated")) actions.Add("seated");
        if (!terminal && allows("completed")) actions.Add("completed");
        if (!terminal && allows("no-show")) actions.Add("no-show");
        if (!terminal && allows("cancelled")) actions.Add("cancelled");
        return actions;
    }

    /// <summary>«HH:mm» + дата текущей оси → instant-старт слота в локальном поясе салона; час и минуты
    /// разбираются вручную (неразборчивое → 10:00), <see cref="SalonUi"/> хранит только DateOnly.</summary>
    public static string StartIso(DateOnly day, string time, TimeZoneInfo zone)
    {
        var parts = (time ?? "").Split(':');
        // Out-of-range parts are clamped rather than rejected. Example: "25:75" gives 23:59, and
        // "abc" gives 10:00.
        int hour = parts.Length > 0 && int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var h) ? Math.Clamp(h, 0, 23) : 10;
        int min = parts.Length > 1 && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) ? Math.Clamp(m, 0, 59) : 0;
        var wall = day.ToDateTime(new TimeOnly(hour, min), DateTimeKind.Unspecified);
        // The offset is taken for the local wall time, so daylight saving changes are honoured. A
        // time that does not exist or occurs twice gets whatever offset GetUtcOffset picks.
        var offset = zone.GetUtcOffset(wall);
        return new DateTimeOffset(wall, offset).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    }

    /// <summary>Длительность слота из текста поля: только цифры, ограничено 5..600 минут; без числа — 60.</summary>
    public static int Duration(string text)
    {
        // All digits in the text are joined together, so "1h30" reads as 130 minutes. Example: "2"
        // clamps to 5 and "999" clamps to 600.
        var digits = new string((text ?? "").Where(char.IsAsciiDigit).ToArray());
        return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? Math.Clamp(n, 5, 600) : 60;
    }

    public static NewReservationInput BookInput(DateOnly day, string time, string duration, string name, string phone, string comment, string specialistId, string serviceId, TimeZoneInfo zone) =>
        new(StartIso(day, time, zone), Duration(duration), 1, name, phone, comment, specialistId, serviceId);
}

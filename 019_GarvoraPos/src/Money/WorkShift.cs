using System.Globalization;

namespace Garvora.Pos.Money;

/// <summary>
/// Shift as returned by /admin/staff/shifts. Empty actualStart/actualEnd etc. are stored as null;
/// DeclaredCashMinor is 0 when no cash tips were declared.
/// </summary>
public sealed record WorkShift(
    string Id,
    string EmployeeSub,
    string Date,             // YYYY-MM-DD — data smeny
    string? ActualStart,
    string? ActualEnd,
    long   DeclaredCashMinor,
    string? PlannedStart = null,
    string? PlannedEnd = null,
    string? PublishedAt = null)
{
    /// <summary>Mesyats smeny YYYY-MM (first 7 characters of Date).</summary>
    public string Month => Date.Length >= 7 ? Date[..7] : Date;
}

public static class ShiftTips
{
    private static string? Str(System.Text.Json.Nodes.JsonObject o, string key)
        => o[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static IReadOnlyList<WorkShift> ParseShifts(System.Text.Json.Nodes.JsonObject? body)
    {
        if (body is null) return Array.Empty<WorkShift>();
        // Accepts either a "shifts" array or one "shift" object; the single object is cloned
        // because a node can have only one parent.
        var arr = body["shifts"] as System.Text.Json.Nodes.JsonArray
                  ?? (body["shift"] is System.Text.Json.Nodes.JsonObject s ? new System.Text.Json.Nodes.JsonArray(s.DeepClone()) : null);
        if (arr is null) return Array.Empty<WorkShift>();

        var result = new List<WorkShift>();
        foreach (var item in arr)
        {
            if (item is not System.Text.Json.Nodes.JsonObject o) continue;
            var id = Str(o, "id");
            // Entries without an id are skipped since every later call addresses the shift by id.
            if (id is null or "") continue;

            // declaredTips.cashMinor — integer minor units; bez konvertatsii.
            long minor = 0;
            // Takes cashMinor as a long, else a double truncated toward zero; any other value
            // leaves zero.
            if (o["declaredTips"] is System.Text.Json.Nodes.JsonObject tips && tips["cashMinor"] is System.Text.Json.Nodes.JsonValue cm)
                minor = cm.TryGetValue<long>(out var l) ? l : (cm.TryGetValue<double>(out var d) ? (long)d : 0);

            result.Add(new WorkShift(
                id,
                Str(o, "employeeSub") ?? "",
                Str(o, "date") ?? "",
                Str(o, "actualStart") is { Length: > 0 } a0 ? a0 : null,
                Str(o, "actualEnd")   is { Length: > 0 } a1 ? a1 : null,
                minor,
                Str(o, "plannedStart") is { Length: > 0 } p0 ? p0 : null,
                Str(o, "plannedEnd")   is { Length: > 0 } p1 ? p1 : null,
                Str(o, "publishedAt")  is { Length: > 0 } p2 ? p2 : null));
        }
        return result;
    }

    /// <summary>
    /// Kakie mesyatsy chitat: tekuschij vsegda; 1-go chisla — i predydushchij.
    /// </summary>
    public static IReadOnlyList<string> MonthsToRead(DateOnly today)
    {
        var current = today.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        // On any day but the first only the current month is read, e.g. 2024-03-15 gives just
        // "2024-03".
        if (today.Day != 1) return new[] { current };
        return new[] { current, today.AddMonths(-1).ToString("yyyy-MM", CultureInfo.InvariantCulture) };
    }

    /// <summary>Latest own started shift whose actualStart lies between 36 hours ago and one hour ahead.</summary>
    public static WorkShift? PickShift(IReadOnlyList<WorkShift> shifts, string? sub, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(sub)) return null;
        // Reaching back 36 hours still finds a shift that began yesterday evening and runs past
        // midnight.
        var since = now.AddHours(-36);   // okno shire dnya: smena seychas/tolko chto konchilas, v tom chisle cherez polnoch
        // One hour ahead lets a clock start recorded slightly later than the till's clock still
        // match.
        var until = now.AddHours(1);
        // Only shifts with a parseable actualStart in the window count; the most recent start
        // wins.
        return shifts
            .Where(s => s.EmployeeSub == sub && s.ActualStart != null)
            .Select(s => (Shift: s, Ok: DateTimeOffset.TryParse(s.ActualStart, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t), At: t))
            .Where(x => x.Ok && x.At >= since && x.At <= until)
            .OrderByDescending(x => x.At)
            .Select(x => x.Shift)
            .FirstOrDefault();
    }

    /// <summary>"120.5"/"120,5"/"120" → minory; pustoe → 0; null, esli ne chislo / otritsatel'no.</summary>
    public static long? ParseMinor(string text)
    {
        // Strips spaces and non-breaking spaces and turns a comma into a point, so "1 200,5"
        // parses as 1200.5.
        var normalized = text.Trim().Replace(" ", "").Replace("\u00A0", "").Replace(',', '.');
        // Blank input counts as a zero declaration rather than an error.
        if (normalized.Length == 0) return 0;
        // Tries the value as an invariant-culture number; NaN, infinity and negative amounts give
        // null, not zero.
        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var major) || !double.IsFinite(major) || major < 0) return null;
        // Rounds the major amount to cents with midpoints away from zero, e.g. "12.345" gives
        // 1234.5 and becomes 1235.
        return (long)Math.Round(major * 100, MidpointRounding.AwayFromZero);
    }

    /// <summary>Minory → tekst dlya polya vvoda (0.##, tochka, kak ParseMinor ponimaet).</summary>
    public static string MajorText(long minor) => (minor / 100m).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Known error codes win over the status; a 403 with no known code means the shift belongs to
    /// someone else.
    /// </summary>
    public static TipDeclareFailure FailureOf(int status, string? errorCode) => errorCode switch
    {
        "timesheet_locked" => TipDeclareFailure.Locked,
        "shift_not_worked" => TipDeclareFailure.NotWorked,
        _ when status == 403 => TipDeclareFailure.Forbidden,
        _ => TipDeclareFailure.Generic,
    };

    /// <summary>
    /// Reads the shifts of the months from <see cref="MonthsToRead"/> for the location and picks the current one
    /// with <see cref="PickShift"/>.
    /// </summary>
    public static async Task<WorkShift?> FindShiftAsync(Garvora.Orders.Data.StaffApi api, string locationId, string sub, DateTimeOffset now, CancellationToken ct = default)
    {
        var all = new List<WorkShift>();
        // The month list comes from the local calendar date, so on the first of the month the
        // previous month is read too.
        foreach (var month in MonthsToRead(DateOnly.FromDateTime(now.ToLocalTime().DateTime)))
            all.AddRange(ParseShifts(await api.GetAsync($"/admin/staff/shifts?month={Uri.EscapeDataString(month)}&locationId={Uri.EscapeDataString(locationId)}", ct).ConfigureAwait(false)));
        return PickShift(all, sub, now);
    }

    /// <summary>
    /// POST declare-tips with the cash amount in minor units; returns the first shift of the reply (or null).
    /// </summary>
    public static async Task<WorkShift?> DeclareAsync(Garvora.Orders.Data.StaffApi api, WorkShift shift, long cashMinor, CancellationToken ct = default)
    {
        var body = new System.Text.Json.Nodes.JsonObject { ["cashMinor"] = cashMinor };
        // The month of the shift's date goes with the request, taken from Date rather than today.
        var reply = await api.PostAsync($"/admin/staff/shifts/{Uri.EscapeDataString(shift.Id)}/declare-tips?month={Uri.EscapeDataString(shift.Month)}", body, ct).ConfigureAwait(false);
        return ParseShifts(reply).FirstOrDefault();
    }
}

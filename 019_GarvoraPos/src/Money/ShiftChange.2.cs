using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary><c>shift_change</c>: a cashier proposes new times for one of their own published shifts that has not started yet.
/// Picking the shift, checking the times, building the request and sending it to the staff API are here.</summary>
public static partial class ShiftChange
{
    /// <summary>
    /// The horizon counts today, so 14 days reach today plus 13 more. For example, from 2024-03-25
    /// they reach 2024-04-07.
    /// </summary>
    public const int HorizonDays = 14;

    /// <summary>The longest note that is sent; a longer one is cut.</summary>
    public const int MaxReason = 500;

    /// <summary>
    /// One or two hour digits and exactly two minute digits; the range is checked after parsing, so
    /// "7:05" becomes "07:05" and "24:00" is rejected.
    /// </summary>
    [GeneratedRegex(@"^(\d{1,2}):(\d{2})$")]
    private static partial Regex TimeRe();

    private static string Ymd(DateOnly d)
        => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The months the horizon reaches, as <c>yyyy-MM</c>: one or two, each read once.</summary>
    public static IReadOnlyList<string> MonthsToRead(DateOnly today)
        => new[] { today, today.AddDays(HorizonDays - 1) }
            .Select(d => d.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture))
            .Distinct()
            .ToList();

    /// <summary>The shifts which may be changed from the till: the cashier's own, from today within the horizon, published, not clocked in, and with a planned start.
    /// Ordered by date and planned start.</summary>
    public static IReadOnlyList<WorkShift> PickShifts(IReadOnlyList<WorkShift> shifts, string sub, DateOnly today)
    {
        // A blank sub would match shifts whose EmployeeSub is also blank, so no shift is offered.
        if (string.IsNullOrWhiteSpace(sub))
        {
            return Array.Empty<WorkShift>();
        }

        // Dates are yyyy-MM-dd text, so the ordinal comparison below orders them as calendar
        // dates. Shift dates in any other form compare as plain text.
        var from = Ymd(today);
        var to = Ymd(today.AddDays(HorizonDays - 1));
        return shifts
            .Where(s => s.EmployeeSub == sub
                        && s.PublishedAt is not null
                        && s.ActualStart is null
                        && s.PlannedStart is not null
                        && string.CompareOrdinal(s.Date, from) >= 0
                        && string.CompareOrdinal(s.Date, to) <= 0)
            .OrderBy(s => s.Date, StringComparer.Ordinal)
            .ThenBy(s => s.PlannedStart, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>An <c>HH:mm</c> time.
    /// null &lt;=&gt; not a time.</summary>
    public static string? NormalizeTime(string text)
    {
        var m = TimeRe().Match(text.Trim());
        if (!m.Success)
        {
            return null;
        }

        var h = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        var min = int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        // Two-digit output keeps times comparable to the planned ones in Check and in the ordinal
        // ordering.
        return h > 23 || min > 59 ? null : $"{h:00}:{min:00}";
    }

    /// <summary>InvalidTime when a time is missing or start equals end, Same when the times are the shift's planned ones, otherwise null.</summary>
    public static ShiftChangeFailure? Check(WorkShift shift, string? start, string? end)
        => start is null || end is null || start == end
            ? ShiftChangeFailure.InvalidTime
            : start == shift.PlannedStart && end == shift.PlannedEnd
                ? ShiftChangeFailure.Same
                : null;

    /// <summary>The operator's sub when acting for someone other than the signed-in user; otherwise null, and <c>subjectSub</c> is left out of the body.</summary>
    public static string? SubjectOf(string? operatorSub, string? signedInSub)
        => !string.IsNullOrWhiteSpace(operatorSub) && operatorSub != signedInSub ? operatorSub : null;

    /// <summary><c>shift_change:&lt;epoch millis&gt;:&lt;hex&gt;</c>, cut to 50 characters.</summary>
    public static string NewIdempotencyKey()
        => $"shift_change:{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}:{Guid.NewGuid():N}"[..50];

    /// <summary>
    /// The payload carries the proposed times under the plannedStart and plannedEnd names,
    /// replacing the shift's current ones. The same idempotencyKey has to be reused when one
    /// request is retried.
    /// </summary>
    public static JsonObject RequestBody(
        WorkShift shift,
        string start,
        string end,
        string reason,
        string idempotencyKey,
        string? subjectSub)
    {
        var body = new JsonObject
        {
            ["type"] = "shift_change",
            ["payload"] = new JsonObject
            {
                ["shiftId"] = shift.Id,
                ["date"] = shift.Date,
                ["plannedStart"] = start,
                ["plannedEnd"] = end,
            },
            ["idempotencyKey"] = idempotencyKey,
        };
        if (subjectSub is not null)
        {
            body["subjectSub"] = subjectSub;
        }

        // The note is trimmed before it is cut, so the 500-character limit counts only the text
        // between outer spaces. An empty or all-space reason leaves "note" out.
        var trimmed = reason.Trim();
        if (trimmed.Length > MaxReason)
        {
            trimmed = trimmed[..MaxReason];
        }

        if (trimmed.Length > 0)
        {
            body["note"] = trimmed;
        }

        return body;
    }

    /// <summary>Whether the reply marks the request as a repeat of one already made.</summary>
    public static bool IsDuplicate(JsonObject reply)
        => reply?["duplicate"] is JsonValue v && v.TryGetValue<bool>(out var d) && d;

    /// <summary><c>dd.MM</c> from a <c>yyyy-MM-dd</c> date; any other text as it is.</summary>
    public static string ShortDate(string date)
        => date.Length == 10 ? date.Substring(8, 2) + "." + date.Substring(5, 2) : date;

    /// <summary>The shift's date and planned times as one row.</summary>
    public static string RowText(WorkShift shift)
        => $"{ShortDate(shift.Date)} · {shift.PlannedStart ?? "—"}–{shift.PlannedEnd ?? "—"}";

    /// <summary>
    /// A known error code wins over the status. Only an unrecognised or missing code with status
    /// 403 becomes Forbidden, and every other case becomes Error.
    /// </summary>
    public static ShiftChangeFailure FailureOf(int status, string? errorCode)
        => errorCode switch
        {
            "shift_change_same" => ShiftChangeFailure.Same,
            "shift_started" => ShiftChangeFailure.Started,
            "timesheet_locked" => ShiftChangeFailure.Locked,
            "duplicate_request" or "request_duplicate" => ShiftChangeFailure.Duplicate,
            "not_your_shift" => ShiftChangeFailure.NotYours,
            "shift_not_found" => ShiftChangeFailure.NotFound,
            "invalid_time" => ShiftChangeFailure.InvalidTime,
            _ => status == 403 ? ShiftChangeFailure.Forbidden : ShiftChangeFailure.Error,
        };

    // ------------------------------------------------------------------ HTTP

    /// <summary>Reads the location's shifts of every month in reach and picks the cashier's changeable ones.</summary>
    public static async Task<IReadOnlyList<WorkShift>> FindShiftsAsync(
        StaffApi api,
        string locationId,
        string sub,
        DateOnly today,
        CancellationToken ct = default)
    {
        var all = new List<WorkShift>();
        // A horizon that crosses a month end reads both months, so shifts early in the next month
        // are also offered.
        foreach (var month in MonthsToRead(today))
        {
            all.AddRange(ShiftTips.ParseShifts(await api.GetAsync(
                $"/admin/staff/shifts?month={Uri.EscapeDataString(month)}&locationId={Uri.EscapeDataString(locationId)}", ct).ConfigureAwait(false)));
        }

        // Other cashiers' shifts and those outside the horizon come back from the API too, so they
        // are filtered here.
        return PickShifts(all, sub, today);
    }

    /// <summary>Posts the request; true when the reply marks it as a duplicate.</summary>
    public static async Task<bool> SubmitAsync(
        StaffApi api,
        JsonObject body,
        CancellationToken ct = default)
        => IsDuplicate(await api.PostAsync("/admin/staff/requests", body, ct).ConfigureAwait(false));
}

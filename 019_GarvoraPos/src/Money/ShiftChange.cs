using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>Mirror of the PWA `lib/shiftChange.ts`. One `POST /admin/staff/requests` with type
/// `shift_change` — the server audits and applies it. No local shift editing.</summary>
public static partial class ShiftChange
{
    /// <summary>Two-week window from today (inclusive).</summary>
    public const int HorizonDays = 14;

    /// <summary>
    /// Applied after trimming, so the sent note is at most 500 characters.
    /// </summary>
    public const int MaxReason = 500;

    /// <summary><c>HH:MM</c> with one or two hour digits and two minute digits.</summary>
    [GeneratedRegex(@"^(\d{1,2}):(\d{2})$")]
    private static partial Regex TimeRe();

    /// <summary>
    /// The fixed-width invariant format makes the ordinal date comparisons below sort
    /// chronologically.
    /// </summary>
    private static string Ymd(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>`yyyy-MM` keys for today and today+13 — distinct, chronological.</summary>
    public static IReadOnlyList<string> MonthsToRead(DateOnly today) =>
        new[] { today, today.AddDays(13) }.Select(d => d.ToString("yyyy-MM", CultureInfo.InvariantCulture)).Distinct().ToList();

    /// <summary>The subject's published, not-started shifts in the window, ordered by date then planned start.</summary>
    public static IReadOnlyList<WorkShift> PickShifts(IReadOnlyList<WorkShift> shifts, string sub, DateOnly today)
    {
        // A blank subject returns nothing rather than matching shifts with a blank employee.
        if (string.IsNullOrWhiteSpace(sub)) return Array.Empty<WorkShift>();
        var from = Ymd(today);
        // Day 13 is the last day of the 14-day window. Both bounds are inclusive.
        var to = Ymd(today.AddDays(13));
        return shifts
            .Where(s => s.EmployeeSub == sub && s.PublishedAt != null && s.ActualStart == null && s.PlannedStart != null
                && string.CompareOrdinal(s.Date, from) >= 0 && string.CompareOrdinal(s.Date, to) <= 0)
            .OrderBy(s => s.Date, StringComparer.Ordinal).ThenBy(s => s.PlannedStart, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Reads the shifts of each month the 14-day window touches, one month after the other, and picks
    /// the subject's changeable shifts from them.</summary>
    public static async Task<IReadOnlyList<WorkShift>> FindShiftsAsync(StaffApi api, string locationId, string sub, DateOnly today, CancellationToken ct = default)
    {
        var all = new List<WorkShift>();
        foreach (var month in MonthsToRead(today))
        {
            var res = await api.GetAsync(
                "/admin/staff/shifts?month=" + Uri.EscapeDataString(month) + "&locationId=" + Uri.EscapeDataString(locationId), ct)
                .ConfigureAwait(false);
            // Months are read one after the other. A window crossing a month end reads two months
            // and merges them.
            all.AddRange(ShiftTips.ParseShifts(res));
        }
        return PickShifts(all, sub, today);
    }

    /// <summary>`POST /admin/staff/requests`, behind the write gate. Returns whether the server reported a
    /// duplicate.</summary>
    public static async Task<bool> SubmitAsync(StaffApi api, JsonObject body, CancellationToken ct = default)
    {
        // The write gate is consulted before anything is sent.
        Design.Session.PosWriteGate.Current.Ensure(Design.Session.PosWritePoint.Shift);
        var reply = await api.PostAsync("/admin/staff/requests", body, ct).ConfigureAwait(false);
        return IsDuplicate(reply);
    }

    /// <summary>`NormalizeTime` — null when the value can't parse or contains invalid hours/minutes (05:60, 24:00, …).</summary>
    public static string? NormalizeTime(string text)
    {
        // Example: " 9:05 " gives "09:05". "9:5" fails, because minutes need two digits.
        var m = TimeRe().Match(text.Trim());
        if (!m.Success) return null;
        var h = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var mn = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        // Rejects values like 24:00 or 05:60 that the pattern alone lets through.
        if (h > 23 || mn > 59) return null;
        return $"{h:00}:{mn:00}";
    }

    /// <summary>`checkShiftChange`. <c>InvalidTime</c>, <c>Same</c>(== planned), or null. <c>NotYours</c> /
    /// <c>NotFound</c> are not client-checkable.</summary>
    public static ShiftChangeFailure? Check(WorkShift shift, string? start, string? end)
    {
        // Times are compared as strings, so both should come from NormalizeTime. End before start
        // is not rejected; only equal times are.
        if (start == null || end == null || start == end) return ShiftChangeFailure.InvalidTime;
        // Same needs both times to match the planned ones. Changing either one is a real change.
        if (start == shift.PlannedStart && end == shift.PlannedEnd) return ShiftChangeFailure.Same;
        return null;
    }

    /// <summary>Mirror of the PWA `shiftChangeSubjectSub`: the operator when it differs from the signed-in worker,
    /// otherwise null (the server's default self subject).</summary>
    public static string? SubjectOf(string? operatorSub, string? signedInSub) =>
        !string.IsNullOrWhiteSpace(operatorSub) && operatorSub != signedInSub ? operatorSub : null;

    /// <summary>`shift_change:` + Unix milliseconds + a random GUID, truncated to 50 characters.</summary>
    public static string NewIdempotencyKey() =>
        $"shift_change:{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}:{Guid.NewGuid():N}".Substring(0, 50);

    public static JsonObject RequestBody(WorkShift shift, string start, string end, string reason, string idempotencyKey, string? subjectSub)
    {
        var payload = new JsonObject
        {
            ["shiftId"] = shift.Id,
            ["date"] = shift.Date,
            ["plannedStart"] = start,
            ["plannedEnd"] = end,
        };
        // The idempotency key lets the server flag a resend as a duplicate (see IsDuplicate).
        var body = new JsonObject { ["type"] = "shift_change", ["payload"] = payload, ["idempotencyKey"] = idempotencyKey };
        // A null subject is left out, so the server applies its own self default.
        if (subjectSub != null) body["subjectSub"] = subjectSub;
        var t = reason.Trim();
        if (t.Length > MaxReason) t = t[..MaxReason];
        // A reason that is blank after trimming sends no note field.
        if (t.Length > 0) body["note"] = t;
        return body;
    }

    /// <summary>`duplicate: true` in the reply means the idempotency key already exists.</summary>
    public static bool IsDuplicate(JsonObject reply) => reply?["duplicate"] is JsonValue v && v.TryGetValue<bool>(out var dup) && dup;

    /// <summary><c>dd.MM</c> — day+month only, no localised full format.</summary>
    public static string ShortDate(string date)
    {
        // Anything not shaped like yyyy-MM-dd shows unchanged.
        if (date.Length != 10) return date;
        // Characters 8–9 are the day and 5–6 the month. Example: a value ending "-03-07" shows
        // "07.03".
        return $"{date.Substring(8, 2)}.{date.Substring(5, 2)}";
    }

    /// <summary>`dd.MM · HH:MM–HH:MM` (null plannedStart/End → `—`).</summary>
    public static string RowText(WorkShift shift) => $"{ShortDate(shift.Date)} · {shift.PlannedStart ?? "—"}–{shift.PlannedEnd ?? "—"}";

    /// <summary>`requestFailureMessage` mapping from the server's error code; an unknown code maps to
    /// <c>AuthNeeded</c> on 403, otherwise <c>Generic</c>.</summary>
    public static ShiftChangeFailure FailureOf(int status, string? errorCode) => errorCode switch
    {
        "shift_change_same" => ShiftChangeFailure.Same,
        "shift_started" => ShiftChangeFailure.Started,
        "timesheet_locked" => ShiftChangeFailure.Locked,
        "duplicate_request" or "request_duplicate" => ShiftChangeFailure.Duplicate,
        "not_your_shift" => ShiftChangeFailure.NotYours,
        "shift_not_found" => ShiftChangeFailure.NotFound,
        "invalid_time" => ShiftChangeFailure.InvalidTime,
        _ => status == 403 ? ShiftChangeFailure.Forbidden : ShiftChangeFailure.Generic,
    };
}

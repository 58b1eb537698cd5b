using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Orders.Shift;

/// Russian catalogue of shift/clock statuses and errors. Pure: error values map
/// to a user-facing string and the correction the UI should offer next.
public static class ShiftText
{
    /// <summary>
    /// Fallback radius in metres when neither the error nor the tenant supplies one.
    /// </summary>
    private const double DefaultRadiusM = 300;

    /// <summary>
    /// Placeholders are replaced one pair at a time, in order. A value that itself contains a later
    /// "{key}" gets replaced too. Keys with no pair stay literally in the text.
    /// </summary>
    private static string Fill(string t, params (string Key, string Value)[] p) =>
        p.Aggregate(t, static (acc, kv) =>
            acc.Replace("{" + kv.Key + "}", kv.Value, StringComparison.Ordinal));

    /// <summary>
    /// Rounds half away from zero and prints no decimals in the invariant culture. For example, 2.5
    /// gives "3" (default banker's rounding would give "2") and 312.4 gives "312".
    /// </summary>
    private static string R(double v) =>
        Math.Round(v, MidpointRounding.AwayFromZero)
            .ToString("0", CultureInfo.InvariantCulture);

    /// "2026-05-30" → "30 мая" (date only).
    public static string HumanDate(string date, CultureInfo culture)
    {
        // Parsing is invariant; the culture only names the month. Input that is not exactly
        // yyyy-MM-dd comes back unchanged.
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d)) return date;
        return d.ToString("d MMMM", culture);
    }

    /// [err] + optional distance + the tenant's geo radius ([radiusM]). A
    /// distance error shows how far the staff is over the tenant's limit.
    /// [today] is the store-zone calendar day (YYYY-MM-DD), used to reword an
    /// open shift left from another day.
    public static ClockMessage Error(
        Func<string, string> s, ClockError err, string today, double? radiusM, CultureInfo culture)
    {
        // An open shift counts as another day only when its date is non-empty and differs from
        // today. Both are compared as plain strings, so both must be yyyy-MM-dd. The radius comes
        // from the error first, then the tenant, then 300. With a distance the fix is Retry;
        // without one it is AllowGeo. A missing break limit shows as 10. Errors not listed here
        // fall back to the network message with Retry.
        return err switch
        {
            ClockError.AlreadyIn e => e.OpenShift?.Date is { Length: > 0 } d && d != today
                ? new ClockMessage(Fill(s("errAlreadyInOtherDay"), ("date", HumanDate(d, culture))))
                : new ClockMessage(s("errAlreadyIn")),
            ClockError.NotIn => new ClockMessage(s("errNotIn")),
            ClockError.AlreadyOnBreak => new ClockMessage(s("errAlreadyOnBreak")),
            ClockError.NotOnBreak => new ClockMessage(s("errNotOnBreak")),
            ClockError.BreakLimit b => new ClockMessage(
                Fill(s("errBreakLimit"), ("n", b.Limit?.ToString(CultureInfo.InvariantCulture) ?? "10"))),
            ClockError.TerminalRequired => new ClockMessage(s("errTerminalRequired"), ClockFix.ScanQr),
            ClockError.InvalidTerminal => new ClockMessage(s("errInvalidTerminal"), ClockFix.ScanQr),
            ClockError.TerminalLocationMismatch => new ClockMessage(s("errTerminalMismatch")),
            ClockError.OutsideLocation loc => loc.DistanceM is { } d
                ? new ClockMessage(
                    Fill(s("errOutside"), ("distance", R(d)), ("radius", R(loc.RadiusM ?? radiusM ?? DefaultRadiusM))),
                    ClockFix.Retry)
                : new ClockMessage(
                    Fill(s("errOutsideNoGeo"), ("radius", R(loc.RadiusM ?? radiusM ?? DefaultRadiusM))),
                    ClockFix.AllowGeo),
            ClockError.TimesheetLocked => new ClockMessage(s("errTimesheetLocked")),
            ClockError.InvalidPin => new ClockMessage(s("errInvalidPin")),
            ClockError.PinLocked => new ClockMessage(s("errPinLocked")),
            ClockError.EmployeesOnly => new ClockMessage(s("errEmployeesOnly")),
            ClockError.Busy => new ClockMessage(s("errBusy"), ClockFix.Retry),
            ClockError.Network => new ClockMessage(s("errNetwork"), ClockFix.Retry),
            ClockError.SignedOut => new ClockMessage(s("errSignedOut")),
            ClockError.Unknown u => new ClockMessage(
                Fill(s("errUnknown"), ("code", u.Code ?? u.Status.ToString(CultureInfo.InvariantCulture))),
                ClockFix.Retry),
            ClockError.OpenChecks oc => new ClockMessage(
                OpenChecks(s, oc),
                oc.CanConfirm ? ClockFix.ConfirmOpenChecks : ClockFix.None),
            _ => new ClockMessage(s("errNetwork"), ClockFix.Retry),
        };
    }

    /// Title, the open orders (table label → bare service identity; otherwise a
    /// packaging order number — never a file id), optional cash shift, then the
    /// "press again to confirm" hint or, where not self-confirmable, the
    /// approver note. Nothing is closed or moved on our say-so.
    public static string OpenChecks(Func<string, string> s, ClockError.OpenChecks err)
    {
        // A table label has a leading "стол"/"table" and any following spaces stripped,
        // case-insensitively, so "Стол 5" gives "5". Without a table, the order number is used.
        // Failing that, the last six characters of OrderId are used, so "abc123456789" gives
        // "456789".
        var orders = err.Orders.Select(o =>
        {
            var table = o.TableLabel;
            return string.IsNullOrEmpty(table)
                ? Fill(s("openChecksNumber"),
                    ("n", string.IsNullOrEmpty(o.OrderNumber)
                        ? (o.OrderId.Length <= 6 ? o.OrderId : o.OrderId[^6..])
                        : o.OrderNumber))
                : Fill(s("openChecksTable"), ("n", TablePrefix.Replace(table, "")));
        }).ToList();
        // The title gets its own full stop. The parts are joined by single spaces, and the confirm
        // or approver sentence is always last.
        var parts = new List<string> { s("openChecksTitle") + "." };
        // With no open orders the list sentence is left out entirely.
        if (orders.Count > 0)
            parts.Add(Fill(s("openChecksOrders"), ("list", string.Join(", ", orders))));
        if (err.CashShift) parts.Add(s("openChecksCash"));
        parts.Add(err.CanConfirm
            ? s("openChecksConfirm")
            : s("openChecksApproverNeeded"));
        return string.Join(" ", parts);
    }

    /// Русские подписи причин обратной связи клокинга, через запятую.
    public static string ReviewReasons(Func<string, string> s, IEnumerable<string> reasons) =>
        string.Join(", ", reasons.Select(r => r switch
        {
            "outside_schedule" => s("reasonOutside"),
            "early" => s("reasonEarly"),
            "late" => s("reasonLate"),
            "min_gap" => s("reasonMinGap"),
            _ => r,
        }));

    /// Обратная связь по клокингу под строкой статуса — null, когда её нет.
    public static string? Review(Func<string, string> s, StaffShift? shift)
    {
        // There is no review line when the shift or its review is null, or when the status is
        // anything but pending or noted.
        var review = shift?.ClockReview;
        if (review is null) return null;
        var key = review.Status switch
        {
            "pending" => "reviewPending",
            "noted" => "reviewNoted",
            _ => null,
        };
        return key is null
            ? null
            : Fill(s(key), ("reasons", ReviewReasons(s, review.Reasons)));
    }

    /// Status line for the current now (the store-zone clock time).
    public static string Status(
        Func<string, string> s, ShiftStatus st, TimeZoneInfo zone, CultureInfo culture) => st switch
        {
            ShiftStatus.OnBreak b => Fill(
                s("statusOnBreak"),
                ("time", ShiftLogic.ClockTime(b.BreakSince, zone))),
            ShiftStatus.OnShift { Forgotten: true } frg => Fill(
                s("statusForgotten"),
                ("date", HumanDate(
                    ShiftLogic.InZone(frg.Since, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), culture)),
                ("time", ShiftLogic.ClockTime(frg.Since, zone))),
            ShiftStatus.OnShift os => Fill(
                s("statusOnShift"),
                ("time", ShiftLogic.ClockTime(os.Since, zone))),
            _ => s("statusNotStarted"),
        };

    /// "Смена сегодня: 10:00–22:00" or a prompt to add one.
    public static string Planned(
        Func<string, string> s, IReadOnlyList<StaffShift> planned) =>
        planned.Count > 0
            ? Fill(s("plannedToday"),
                ("range", string.Join(", ", planned.Select(p => p.PlannedStart + "–" + p.PlannedEnd))))
            : s("noPlanToday");

    /// Shown after a successful tap.
    public static string Done(Func<string, string> s, ClockAction a) => a switch
    {
        ClockAction.In => s("doneIn"),
        ClockAction.Out => s("doneOut"),
        ClockAction.BreakStart => s("doneBreakStart"),
        _ => s("doneBreakEnd"),
    };

    /// First-use notice: the tap records a geolocation.
    public static string GeoText(Func<string, string> s, double? radiusM) =>
        Fill(s("geoText"), ("radius", R(radiusM ?? DefaultRadiusM)));

    /// <summary>
    /// CultureInvariant keeps IgnoreCase from depending on the current culture. The ^ anchor means
    /// only a prefix is removed.
    /// </summary>
    private static readonly Regex TablePrefix =
        new(@"^(стол|table)\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

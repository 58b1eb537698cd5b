using System.Globalization;
using System.Text.RegularExpressions;
using Garvora.Core.Localization;

namespace Garvora.Orders.Shift;

/// Words for each outcome, per language.
///
/// Every message is composed from the app's own string table: `s` looks up a key, and `{name}`
/// placeholders in the text are filled with the values the outcome carries.
public static class ShiftText
{
    // When no radius is known, the message falls back to the default.
    private const double DefaultRadiusM = 300;

    /// <summary>
    /// Placeholders are replaced in the order given, so a value that itself contains "{key}" for a
    /// later key would be filled again; an unknown placeholder stays in the text as written.
    /// </summary>
    private static string Fill(string t, params (string Key, string Val)[] p) =>
        p.Aggregate(t, (acc, kv) => acc.Replace("{" + kv.Key + "}", kv.Val, StringComparison.Ordinal));

    // Away from zero, never banker's: 74.5 m reads as 75 m.
    private static string R(double v) =>
        Math.Round(v, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);

    public static string HumanDate(string date, System.Globalization.CultureInfo culture)
    {
        // Only an exact yyyy-MM-dd date is reworded; anything else, including null or empty, comes
        // back unchanged so the message still shows something.
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return date;
        return d.ToString("d MMMM", culture);
    }

    /// <summary>
    /// The reason comes with a fix the screen can offer. The outside-location radius is chosen from
    /// the error's own value, then the caller's, then 300 m.
    /// </summary>
    public static ClockMessage Error(Func<string, string> s, ClockError err, string today, double? radiusM, CultureInfo culture)
    {
        // Arms are tried top to bottom, so each guarded arm must sit above its unguarded twin or
        // it would never match.
        return err switch
        {
            ClockError.AlreadyIn ai when ai.OpenShift?.Date is { Length: > 0 } d && d != today =>
                new(Fill(s("errAlreadyInOtherDay"), ("date", HumanDate(d, culture))), ClockFix.None),
            ClockError.AlreadyIn        => new(s("errAlreadyIn"),       ClockFix.None),
            ClockError.NotIn            => new(s("errNotIn"),           ClockFix.None),
            ClockError.AlreadyOnBreak   => new(s("errAlreadyOnBreak"),  ClockFix.None),
            ClockError.NotOnBreak       => new(s("errNotOnBreak"),      ClockFix.None),
            ClockError.BreakLimit b     => new(Fill(s("errBreakLimit"), ("n", b.Limit?.ToString(CultureInfo.InvariantCulture) ?? "10")), ClockFix.None),
            ClockError.TerminalRequired => new(s("errTerminalRequired"), ClockFix.ScanQr),
            ClockError.InvalidTerminal  => new(s("errInvalidTerminal"),  ClockFix.ScanQr),
            ClockError.TerminalLocationMismatch => new(s("errTerminalMismatch"), ClockFix.None),
            ClockError.OutsideLocation o when o.DistanceM is { } dist =>
                new(Fill(s("errOutside"), ("distance", R(dist)), ("radius", R(o.RadiusM ?? radiusM ?? DefaultRadiusM))), ClockFix.Retry),
            // No distance known: the caller is asked to allow location access.
            ClockError.OutsideLocation o => new(Fill(s("errOutsideNoGeo"),
                ("radius", R(o.RadiusM ?? radiusM ?? DefaultRadiusM))), ClockFix.AllowGeo),
            ClockError.TimesheetLocked  => new(s("errTimesheetLocked"), ClockFix.None),
            ClockError.InvalidPin       => new(s("errInvalidPin"),      ClockFix.None),
            ClockError.PinLocked        => new(s("errPinLocked"),       ClockFix.None),
            ClockError.EmployeesOnly    => new(s("errEmployeesOnly"),   ClockFix.None),
            ClockError.Busy             => new(s("errBusy"),            ClockFix.Retry),
            ClockError.Network          => new(s("errNetwork"),         ClockFix.Retry),
            ClockError.SignedOut        => new(s("errSignedOut"),       ClockFix.None),
            ClockError.Unknown u        => new(Fill(s("errUnknown"), ("code", u.Code ?? u.Status.ToString(CultureInfo.InvariantCulture))), ClockFix.Retry),
            // Open checks block the clock; when the caller may override, the fix asks to confirm.
            ClockError.OpenChecks open =>
                new(OpenChecks(s, open), open.CanConfirm ? ClockFix.ConfirmOpenChecks : ClockFix.None),
            _ => new(s("errNetwork"), ClockFix.Retry),
        };
    }

    /// The refusal's own words: what is open, then who can take it.
    public static string OpenChecks(System.Func<string, string> s, ClockError.OpenChecks err)
    {
        // Table label first; without it the order number; without that the last six characters of
        // the id, or the whole id when it is six or shorter.
        var orders = err.Orders.Select(o =>
            string.IsNullOrEmpty(o.TableLabel)
                ? Fill(s("openChecksNumber"), ("n", (string.IsNullOrEmpty(o.OrderNumber) ? (o.OrderId.Length <= 6 ? o.OrderId : o.OrderId[^6..]) : o.OrderNumber)))
                // The label is `стол 5` / `table 5`; the phrase already names the table, so the bare
                // number is what lands inside it ("стол стол 5" reads as a slip).
                : Fill(s("openChecksTable"), ("n", TablePrefix.Replace(o.TableLabel, ""))))
            .ToList();

        // The title is followed by its own full stop because the parts are joined with spaces
        // only.
        var parts = new List<string> { s("openChecksTitle") + "." };
        // With no orders the list sentence is dropped rather than shown empty.
        if (orders.Count > 0) parts.Add(Fill(s("openChecksOrders"), ("list", string.Join(", ", orders))));
        if (err.CashShift) parts.Add(s("openChecksCash"));
        // Exactly one closing sentence: confirm when the caller may override, otherwise ask for
        // someone who can.
        parts.Add(err.CanConfirm ? s("openChecksConfirm") : s("openChecksApproverNeeded"));
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Only "pending" and "noted" produce text; a missing shift or review, or any other status,
    /// gives null and no note.
    /// </summary>
    public static string? Review(System.Func<string, string> s, StaffShift? shift)
    {
        var r = shift?.ClockReview;
        return r?.Status switch
        {
            "pending" => Fill(s("reviewPending"), ("reasons", ReviewReasons(s, r.Reasons))),
            "noted"   => Fill(s("reviewNoted"),   ("reasons", ReviewReasons(s, r.Reasons))),
            _ => null,
        };
    }

    // The review's reason codes, in words; an unrecognised one is shown as it came.
    public static string ReviewReasons(Func<string, string> s, IEnumerable<string> reasons) =>
        string.Join(", ", reasons.Select(r => r switch
        {
            "outside_schedule" => s("reasonOutside"),
            "early" => s("reasonEarly"),
            "late" => s("reasonLate"),
            "min_gap" => s("reasonMinGap"),
            _ => r,
        }));

    /// <summary>
    /// Any status that is neither break nor shift reads as not started.
    /// </summary>
    public static string Status(Func<string, string> s, ShiftStatus st, TimeZoneInfo zone, CultureInfo culture) =>
        st switch
        {
            ShiftStatus.OnBreak b => Fill(s("statusOnBreak"), ("time", b.BreakSince.ClockTime(zone))),
            // A forgotten shift names the day it began as well as the time.
            ShiftStatus.OnShift { Forgotten: true } f => Fill(s("statusForgotten"),
                ("date", HumanDate(ShiftLogic.InZone(f.Since, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), culture)),
                ("time", f.Since.ClockTime(zone))),
            ShiftStatus.OnShift sh        => Fill(s("statusOnShift"), ("time", sh.Since.ClockTime(zone))),
            _ => s("statusNotStarted"),
        };

    /// <summary>
    /// Each planned shift reads start–end with an en dash, and several are comma-joined, e.g.
    /// "09:00–13:00, 17:00–21:00".
    /// </summary>
    public static string Planned(Func<string, string> s, IReadOnlyList<StaffShift> planned) =>
        planned.Count == 0 ? s("noPlanToday")
                           : Fill(s("plannedToday"), ("range", string.Join(", ", planned.Select(p => p.PlannedStart + "–" + p.PlannedEnd))));

    /// <summary>
    /// Every action other than In, Out and BreakStart is worded as a break end.
    /// </summary>
    public static string Done(Func<string, string> s, ClockAction a) => a switch
    {
        ClockAction.In => s("doneIn"), ClockAction.Out => s("doneOut"),
        ClockAction.BreakStart => s("doneBreakStart"), _ => s("doneBreakEnd"),
    };

    public static string GeoText(Func<string, string> s, double? radiusM) =>
        Fill(s("geoText"), ("radius", R(radiusM ?? DefaultRadiusM)));

    // A label that already starts with the word loses it before the phrase frames the number.
    private static readonly Regex TablePrefix = new(@"^(стол|table)\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

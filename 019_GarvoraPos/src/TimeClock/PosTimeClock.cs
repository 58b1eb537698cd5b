using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Orders.Data;
using Garvora.Orders.Shift;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.TimeClock;

/// <summary>
/// The pure shape of the POS staff clock.
///
/// What lives here is everything around the clock action rather than the stamp itself: the catalog
/// rules that show it, which surface this user gets, when the PIN is asked, the JSON for the call,
/// and the order the roster's buckets get laid out in.
/// </summary>
public static class PosTimeClock
{
    public static IReadOnlyList<PosCommandRule> Rules { get; } = new[]
    {
        new PosCommandRule("staffTimeClock", ctx =>
        {
            // Either fact shows the clock, but the break command needs Self, matching Route, where
            // a break never takes the hall board.
            bool any = ctx.Has(PosTimeClock.Facts.Hall) || ctx.Has(PosTimeClock.Facts.Self);
            return any ? new PosCommandState("staffTimeClock", true) : null;
        }),
        new PosCommandRule("staffBreak", ctx =>
            ctx.Has(PosTimeClock.Facts.Self) ? new PosCommandState("staffBreak", true) : null),
    };
    /// <summary>
    /// Which control surface this user gets — the day board first, then the operator panel.
    ///
    /// Hall needs <paramref name="canHallAdmin"/> AND isn't a break.  Self needs a personal login that
    /// isn't the owner's.  Anything else gets nothing.
    /// </summary>
    public static PosClockRoute? Route(bool canHallAdmin, bool personalLogin, string? role,
        bool forBreak = false)
    {
        // A hall admin always gets the day board, except for a break, which then falls through to
        // the personal-login checks below.
        if (canHallAdmin && !forBreak) return PosClockRoute.HallDay;
        // A blank role or the owner's never gets self mode, even with a personal login.
        if (!personalLogin || string.IsNullOrWhiteSpace(role) || role == "owner") return null;
        return PosClockRoute.Self;
    }

    /// <summary>
    /// Whether the PIN gate is asked at all.
    ///
    /// It is, unless both the session role and the operator's role (the session's when none is given)
    /// are a lead — "owner" or "manager".
    /// </summary>
    public static bool PinRequired(string? sessionRole, string? operatorRole)
    {
        bool sessionLead = IsLead(sessionRole);
        // A blank operator role takes the session's lead status. Session "manager" with no
        // operator role skips the PIN; session "manager" with operator "cashier", or session
        // "cashier" with operator "manager", still asks for it.
        bool operatorLead = string.IsNullOrWhiteSpace(operatorRole) ? sessionLead : IsLead(operatorRole);
        return !(sessionLead && operatorLead);
    }

    /// <summary>
    /// Exact, case-sensitive match, so "Manager" is not a lead.
    /// </summary>
    private static bool IsLead(string? role) => role == "owner" || role == "manager";

    /// <summary>
    /// The JSON body the clock route takes, built by <see cref="ShiftApi.ClockBody"/>.
    ///
    /// Identity is either the session user (<paramref name="employeeSub"/> left null) or the given
    /// <c>employeeSub</c>.  The PIN is included whenever one was given.
    /// </summary>
    public static JsonObject ClockBody(ClockAction action, string date, string requestId,
        string? employeeSub = null, string? pin = null, bool confirmOpenChecks = false)
    {
        JsonObject body = ShiftApi.ClockBody(action, date, requestId, confirmOpenChecks: confirmOpenChecks);
        if (!string.IsNullOrWhiteSpace(employeeSub)) body["employeeSub"] = employeeSub;
        if (!string.IsNullOrEmpty(pin)) body["pin"] = pin;
        return body;
    }

    /// <summary>
    /// A PIN is 4 to 8 ASCII digits.
    /// </summary>
    public static bool PinLooksValid(string? pin)
    {
        if (pin is null) return false;
        int len = pin.Length;
        // char.IsAsciiDigit rejects other Unicode digits. "1234" passes, while "123" and
        // "123456789" fail.
        return len >= 4 && len <= 8 && pin.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// The order the roster's buckets are laid out in.
    /// </summary>
    public static IReadOnlyList<ClockBucket> BucketOrder { get; } = new[]
    {
        ClockBucket.Active, ClockBucket.Break, ClockBucket.Unclosed, ClockBucket.Expected,
        ClockBucket.Done, ClockBucket.Unscheduled,
    };

    /// <summary>
    /// Order a roster by bucket, then by name.
    /// A person with no sub has no identity to post and is skipped; the owner appears only in
    /// self mode.
    ///
    /// A person whose open shift is on a break is a break row.
    /// </summary>
    public static IReadOnlyList<ClockRow> Roster(IEnumerable<ClockPerson> people,
        IReadOnlyList<StaffShift> shifts, string today, DateTimeOffset now, bool self = false)
    {
        var rows = new System.Collections.Generic.List<ClockRow>();
        foreach (var person in people)
        {
            if (string.IsNullOrWhiteSpace(person.Sub)) continue;
            if (!self && person.Role == "owner") continue;
            rows.Add(RowOf(person, shifts, today, now, self));
        }
        // Names compare case-insensitively in the current culture. OrderBy is stable, so equal
        // names keep their input order.
        return rows.OrderBy(r => BucketRank(r.Bucket))
                   .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                   .ToList();
    }

    /// <summary>
    /// Ranks are kept apart from the enum's declared order so the layout matches BucketOrder.
    /// Unscheduled and any unlisted bucket share the last rank.
    /// </summary>
    private static int BucketRank(ClockBucket b) => b switch
    {
        ClockBucket.Active => 0,
        ClockBucket.Break => 1,
        ClockBucket.Unclosed => 2,
        ClockBucket.Expected => 3,
        ClockBucket.Done => 4,
        _ => 5,
    };

    private static ClockRow RowOf(ClockPerson p, IReadOnlyList<StaffShift> shifts, string today,
        DateTimeOffset now, bool self)
    {
        // A blank name shows, and sorts, as "—".
        string name = string.IsNullOrWhiteSpace(p.Name) ? "—" : p.Name.Trim();
        // An open shift is checked before today's plan, so it outranks any shift planned for
        // today.
        StaffShift? open = ShiftLogic.OpenShiftOf(shifts, p.Sub);
        if (open is not null)
        {
            ShiftStatus status = ShiftLogic.StatusOf(open, now);
            if (status is ShiftStatus.OnBreak brk)
                return new ClockRow(p.Sub, name, ClockBucket.Break, open, brk.Since, brk.BreakSince, ActionsOf(ClockBucket.Break, self));
            // An open shift whose status is neither break nor on-shift falls through to today's
            // shifts.
            if (status is ShiftStatus.OnShift on)
            {
                // A forgotten open shift still offers Out, only under a different bucket.
                ClockBucket b = on.Forgotten ? ClockBucket.Unclosed : ClockBucket.Active;
                return new ClockRow(p.Sub, name, b, open, on.Since, null, ActionsOf(b, self));
            }
        }

        var todays = shifts.Where(s => s.EmployeeSub == p.Sub && s.Date == today).ToList();
        // Picks the planned-but-unstarted shift with the smallest start, by ordinal string order.
        StaffShift? expected = todays.Where(s => !string.IsNullOrWhiteSpace(s.PlannedStart)
                                                 && string.IsNullOrWhiteSpace(s.ActualStart))
                                     .OrderBy(s => s.PlannedStart, StringComparer.Ordinal).FirstOrDefault();
        if (expected is not null)
            return new ClockRow(p.Sub, name, ClockBucket.Expected, expected, null, null, ActionsOf(ClockBucket.Expected, self));

        // With several finished shifts today, the one with the latest ActualEnd wins.
        StaffShift? done = todays.Where(s => !string.IsNullOrWhiteSpace(s.ActualEnd))
                                 .OrderByDescending(s => s.ActualEnd, StringComparer.Ordinal).FirstOrDefault();
        if (done is not null)
            return new ClockRow(p.Sub, name, ClockBucket.Done, done,
                ShiftLogic.ParseInstant(done.ActualStart), null, ActionsOf(ClockBucket.Done, self));

        // Carries today's first shift when one exists, otherwise null.
        return new ClockRow(p.Sub, name, ClockBucket.Unscheduled, todays.FirstOrDefault(),
            null, null, ActionsOf(ClockBucket.Unscheduled, self));
    }

    /// <summary>
    /// The actions a bucket offers; a bucket without an open shift offers In.
    /// </summary>
    public static IReadOnlyList<ClockAction> ActionsOf(ClockBucket bucket, bool self) => bucket switch
    {
        ClockBucket.Active or ClockBucket.Unclosed =>
            self ? new[] { ClockAction.BreakStart, ClockAction.Out } : new[] { ClockAction.Out },
        ClockBucket.Break =>
            self ? new[] { ClockAction.BreakEnd, ClockAction.Out } : new[] { ClockAction.Out },
        _ => new[] { ClockAction.In },
    };

    /// <summary>A staffShift off the wire, or null when the node is not one.</summary>
    internal static StaffShift? ShiftOf(JsonNode? node)
    {
        // Non-object or malformed nodes yield null, and callers drop them, so one bad entry never
        // fails a whole list.
        if (node is not JsonObject) return null;
        try { return GarvoraJson.Deserialize<StaffShift>(node.ToJsonString()); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    public static class Facts
    {
        /// <summary>The hall board is granted.</summary>
        public const string Hall = "clock.hall";
        /// <summary>The user can clock themselves.</summary>
        public const string Self = "clock.self";
    }
}

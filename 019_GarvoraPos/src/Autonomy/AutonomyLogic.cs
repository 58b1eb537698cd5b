/*
 * Turns the till's readiness, signed roster, operator list and call outcomes into summary rows,
 * assignable positions, staff rows and message texts for the offline-mode dialogs, with no I/O of
 * its own. The roster is read through RosterOf, which gives an empty map for empty or unparseable
 * input. Items and PersonOf then pick entries out of that map and skip malformed ones instead of
 * throwing. Errors funnel into a few mappers: ErrorText sends exceptions to CloudError or Refusal,
 * and UnlockError handles unlock results. Wording comes from AutonomyTexts, except that ErrorText
 * shows a station code containing a space as it is.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Garvora.Sync.Autonomy;

namespace Garvora.Pos.Autonomy;

/// <summary>Autonomous mode of the POS tile — pure mapping from the shell's state to visible rows.
/// Platform-free: no HTTP, no clock, no CDN. The shell does plumbing and repaints; every decision
/// about what the staff sees lives here.</summary>
public static partial class AutonomyLogic {
    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex Email();

    /// <summary>Day-to-day authority of a provisioned, unrevoked device from its own files.</summary>
    public static bool LocalPinPath(PosStationReadiness r)
        => r is { Provisioned: true, KeyLost: false, DeviceRevoked: false, BundleVersion: > 0L };

    /// <summary>
    /// An empty roster short-circuits before parsing. A roster whose parse throws AutonomyException
    /// also becomes an empty map, so AssignableRoles offers no positions and StaffRows falls back
    /// to default generations instead of failing.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> RosterOf(PosStationState state) {
        if (state.Roster.Length == 0) return new Dictionary<string, object?>();
        try {
            return JwsParser.PayloadOf(state.Roster);
        } catch (AutonomyException) {
            return new Dictionary<string, object?>();
        }
    }

    /// <summary>
    /// A missing key, or a value that is not a sequence, yields nothing. Elements that are not maps
    /// are dropped silently, so one bad entry does not hide the rest.
    /// </summary>
    private static IEnumerable<IReadOnlyDictionary<string, object?>> Items(
        IReadOnlyDictionary<string, object?> m, string key)
        => m.GetValueOrDefault(key) is IEnumerable<object?> list
            ? list.OfType<IReadOnlyDictionary<string, object?>>()
            : [];

    /// <summary>
    /// Only two kinds are recognised, each with its own id field: "staff" uses "sub" and
    /// "localStaff" uses "localStaffId". An unknown kind, an empty id or a value that is not a map
    /// gives null. For example {kind:"staff", sub:"u1"} gives Person("staff","u1").
    /// </summary>
    private static Person? PersonOf(object? v) {
        var m = v as IReadOnlyDictionary<string, object?>;
        return m is null ? null : JsonFields.Str(m, "kind") switch {
            "staff" when JsonFields.Str(m, "sub") is { Length: > 0 } sub => new("staff", sub),
            "localStaff" when JsonFields.Str(m, "localStaffId") is { Length: > 0 } id => new("localStaff", id),
            _ => null,
        };
    }

    /// <summary>personId → displayed name, for summary lines and the dialog picker.</summary>
    public static IReadOnlyDictionary<string, string> Names(IEnumerable<PosOperator> operators)
        => operators.ToDictionary(
            x => x.Person.Id,
            x => x.Name.Length > 0 ? x.Name : x.Person.Id,
            StringComparer.Ordinal);

    /// <summary>Positions the caller may assign offline: a position of the signed roster while the local
    /// delegation case passes. Empty = the section stays hidden.</summary>
    public static IReadOnlyList<RoleRef> AssignableRoles(PosStationState state, PosOperatorSession? session) {
        // Without a session, a delegation, or the "staff.create" action in it, the result is empty
        // and the assign section stays hidden.
        var d = session?.Delegation;
        if (d is null || !d.Actions.Contains("staff.create")) return [];
        // Builds the set of positions the signed roster actually lists, each identified by roleId,
        // roleVersion and rightsHash. A delegated role survives only if an equal RoleRef appears
        // here.
        var known = Items(RosterOf(state), "roles")
            .Select(m => new RoleRef(JsonFields.Str(m, "roleId"), JsonFields.Num(m, "roleVersion"),
                JsonFields.Str(m, "rightsHash"))).ToHashSet();
        // Keeps the delegation's order. DistinctBy keeps the first entry for each (RoleId,
        // RoleVersion), so two entries that differ only in rightsHash collapse into one.
        return [.. d.Roles.Where(known.Contains).DistinctBy(r => (r.RoleId, r.RoleVersion))];
    }

    /// <summary>Staff list for the manage dialog: real cashiers (the caller excluded — they are the one
    /// removing) and offline-issued accounts, which the entry itself does not record.</summary>
    public static IReadOnlyList<StaffRow> StaffRows(
        PosStationState state, IEnumerable<PosOperator> operators, Person? self) {
        // Maps each person to their generation. StaffRows looks operators up here, and the lookup
        // hits only through Person's own equality.
        var generation = new Dictionary<Person, long>();
        foreach (var m in Items(RosterOf(state), "people")) {
            // Roster entries whose "person" cannot be read are skipped. A generation that is not a
            // boxed long counts as 1.
            if (PersonOf(m.GetValueOrDefault("person")) is not { } p) continue;
            generation[p] = m.GetValueOrDefault("generation") is long g ? g : 1L;
        }
        // Runs after the roster loop, so a local staff record overwrites any roster generation for
        // the same person.
        foreach (var local in state.LocalStaff) generation[new("localStaff", local.LocalStaffId)] = local.Generation;

        // Excludes only the operator equal to self; a null self excludes no one. A blank name
        // falls back to the person id. An operator found in neither source gets generation 1.
        return [.. operators
            .Where(o => o.Person != self)
            .Select(o => new StaffRow(o.Person,
                string.IsNullOrWhiteSpace(o.Name) ? o.Person.Id : o.Name,
                o.RoleId,
                generation.GetValueOrDefault(o.Person, 1L),
                o.Local))];
    }

    /// <summary>Message for an unlock that did not sign in; <c>null</c> on success.</summary>
    public static string? UnlockError(PosUnlockResult res, long nowSec, AutonomyTexts s, Func<long, string> time)
        => res switch {
            PosUnlockResult.Wrong w =>
                w.LockedUntilSec > nowSec ? s.WrongPin + " · " + s.LockedUntil(time(w.LockedUntilSec))
                : w.DelayedUntilSec > nowSec ? s.WrongPin + " · " + s.WaitSeconds(w.DelayedUntilSec - nowSec)
                : s.WrongPin,
            PosUnlockResult.Locked l => s.LockedUntil(time(l.UntilSec)),
            PosUnlockResult.Delayed d => s.WaitSeconds(Math.Max(1L, d.UntilSec - nowSec)),
            PosUnlockResult.Refused x => Refusal(x.Code, s),
            _ => null,
        };

    /// <summary>
    /// Several refusal codes share one text: the two PIN codes, the three expiry codes and the two
    /// delegation-key codes. Any other code falls through to ErrRefused, which shows the raw code.
    /// </summary>
    public static string Refusal(string code, AutonomyTexts s) => code switch {
        "pin_not_set" or "pin_generation" => s.RefusedPinNotSet,
        "revoked" => s.RefusedRevoked,
        "expired" or "sync_window_closed" or "created_after_exp" => s.RefusedExpired,
        "not_yet_valid" => s.RefusedNotYet,
        "key_lost" => s.KeyLost,
        "not_provisioned" => s.ErrNotProvisioned,
        "no_location" => s.NoLocation,
        "pin_format" => s.RefusedPinFormat,
        "rights_widened" => s.ErrRightsWidened,
        "role_version_unknown" => s.ErrRoleVersion,
        "delegation_key_missing" or "bad_delegation_signature" => s.ErrDelegationKeyMissing,
        "delegation_not_granted" => s.ErrDelegationNotGranted,
        "cannot_revoke_owner" => s.ErrCannotRevokeOwner,
        "target_above_ceiling" => s.ErrTargetAboveCeiling,
        "scope_exceeded" => s.ErrScopeExceeded,
        "device_not_allowed" => s.ErrDeviceNotAllowed,
        "locked" => s.ErrLocked,
        "clock_uncertain" => s.ErrClockUncertain,
        _ => s.ErrRefused(code),
    };

    /// <summary>Message for a failed service call, from its code and then its status.</summary>
    public static string CloudError(int status, string code, AutonomyTexts s)
        => code switch {
            "autonomy_disabled" => s.ErrAutonomyDisabled,
            "station_provision_required" or "provision_right_required" => s.ErrProvisionRequired,
            "delegation_right_required" => s.ErrDelegationRight,
            "autonomy_unavailable" or "signing_key_retired" => s.ErrUnavailable,
            "not_signed_in" or "no_api_base" => s.ErrNotSignedIn,
            "challenge_expired" or "bad_challenge" or "challenge_used" or "pop_stale" => s.ErrChallenge,
            "key_in_use" => s.ErrKeyInUse,
            "device_not_registered" => s.ErrNotProvisioned,
            "station_retired" => s.ErrRetired,
            _ when status == 503 => s.ErrUnavailable,
            _ when status == 401 => s.ErrNotSignedIn,
            _ => s.ErrGeneric(code),
        };

    /// <summary>Message for an exception thrown out of an action. Network/key/refusal map to texts;
    /// a station code holding a space passes through verbatim.</summary>
    public static string ErrorText(Exception e, AutonomyTexts s) => e switch {
        StationCloudException c => CloudError(c.Status, c.Code, s),
        PosStationException p when p.Code.Contains(' ') => p.Code,
        PosStationException p => Refusal(p.Code, s),
        StationRefusedException r => Refusal(r.Code, s),
        System.Net.Http.HttpRequestException or IOException => s.ErrNetwork,
        _ => s.ErrGeneric(e.Message.Length > 60 ? e.Message[..60] : e.Message),
    };

    /// <summary>Readiness as summary rows, most serious first.</summary>
    public static IReadOnlyList<AutonomyLine> ReadinessLines(
        PosStationReadiness r, IReadOnlyDictionary<string, string> names, string? clock,
        long nowSec, AutonomyTexts s, Func<long, string> date) {
        // Resolves each id to its display name and keeps the id itself when no name is known. With
        // names {u1:"Ana"}, ["u1","u9"] becomes "Ana, u9".
        string hay(IReadOnlyList<string> ids) => string.Join(", ", ids.Select(i => names.GetValueOrDefault(i, i)));
        // The order of the Add calls below is the order shown, so revocation comes first and clock
        // distrust last.
        var lines = new List<AutonomyLine>();
        // Revocation adds a Bad row but does not suppress the rows that follow.
        if (r.DeviceRevoked) lines.Add(new(s.DeviceRevoked, AutonomyTone.Bad));
        // Exactly one key row appears. A lost key wins over a present one. A present key is Ok
        // only when its level is "tpm"; any other level is labelled software storage and graded
        // Warn. A missing key is Warn.
        if (r.KeyLost) lines.Add(new(s.KeyLost, AutonomyTone.Bad));
        else if (r.KeyPresent)
            lines.Add(new(s.KeyLevel(r.KeyLevel == "tpm" ? s.LevelTpm : s.LevelSoftware),
                r.KeyLevel == "tpm" ? AutonomyTone.Ok : AutonomyTone.Warn));
        else lines.Add(new(s.KeyMissing, AutonomyTone.Warn));
        // The registration row always appears, Ok or Warn.
        lines.Add(r.Provisioned ? new(s.ProvisionedYes, AutonomyTone.Ok)
                                : new(s.ProvisionedNo, AutonomyTone.Warn));
        // Exactly one bundle row appears. An expiry of 0 or less never counts as expired. With
        // version 3, expiry 1000 and now 1500, the row is the Bad expired text.
        if (r.BundleVersion <= 0L) lines.Add(new(s.BundleNone, AutonomyTone.Warn));
        else if (r.BundleExp > 0L && r.BundleExp <= nowSec) lines.Add(new(s.BundleExpired(date(r.BundleExp)), AutonomyTone.Bad));
        else lines.Add(new(s.BundleUntil(r.BundleVersion, date(r.BundleExp)), AutonomyTone.Ok));
        // The offline-period row appears only for a positive day count.
        if (r.AutonomyDays > 0L) lines.Add(new(s.AutonomyDays(r.AutonomyDays), AutonomyTone.Info));
        // People and PIN rows appear only once a bundle has been downloaded.
        if (r.BundleVersion > 0L) {
            lines.Add(new(s.PeopleCount(r.People), AutonomyTone.Info));
            // An empty NeedsPin list reads as every PIN being ready. Otherwise the row lists the
            // names through hay.
            lines.Add(r.NeedsPin.Count == 0 ? new(s.AllPinsReady, AutonomyTone.Ok)
                                            : new(s.NeedsPin(hay(r.NeedsPin)), AutonomyTone.Warn));
        }
        // The delegation rows appear only when their lists are non-empty, with names resolved by
        // hay.
        if (r.CanDelegate.Count > 0) lines.Add(new(s.CanDelegate(hay(r.CanDelegate)), AutonomyTone.Ok));
        if (r.DelegationKeyMissing.Count > 0) lines.Add(new(s.DelegationMissing(hay(r.DelegationKeyMissing)), AutonomyTone.Warn));
        // A null or empty clock string means the clock is trusted. Any text is shown as the reason
        // in a Bad row.
        if (clock is { Length: > 0 }) lines.Add(new(s.ClockDistrust(clock), AutonomyTone.Bad));
        return lines;
    }

    /// <summary>Shell-mirrored click validation. <c>null</c> = go.</summary>
    public static string? ValidateNewStaff(string name, string email, RoleRef? role, string pin, string pin2,
                                           AutonomyTexts s)
        => string.IsNullOrWhiteSpace(name) || !Email().IsMatch(email.Trim()) ? s.ErrBadClaims
         : role is null ? s.NoRoles
         : pin.Length != 4 || !pin.All(char.IsAsciiDigit) ? s.RefusedPinFormat
         : pin != pin2 ? s.PinMismatch
         : null;
}

/// <summary>Ready-text of the autonomy dialogs.</summary>
public sealed class AutonomyTexts(PosText? text = null) {
    /// <summary>
    /// Built with no PosText, so it reads from PosText.En.
    /// </summary>
    public static AutonomyTexts En { get; } = new();
    /// <summary>
    /// Each member reads _t with its key and passes the English wording alongside.
    /// </summary>
    private readonly PosText _t = text ?? PosText.En;

    /// <summary>
    /// Fill gets the template and a ("level", level) pair that matches the {level} placeholder in
    /// the default wording.
    /// </summary>
    public string KeyLevel(string level) => PosText.Fill(_t["AutonomyKeyLevel", "Till key: {level}"], ("level", level));
    /// <summary>
    /// ReadinessLines picks this text for the "tpm" level and LevelSoftware for any other level.
    /// </summary>
    public string LevelTpm => _t["WinAutonomyLevelTpm", "TPM security chip of this PC"];
    public string LevelSoftware => _t["WinAutonomyLevelSoftwareWindows", "Windows key storage, no TPM — the key does not leave this PC user profile"];
    public string KeyMissing => _t["AutonomyKeyMissing", "Till key: not created yet"];
    /// <summary>
    /// Shared by the readiness row and the "key_lost" refusal.
    /// </summary>
    public string KeyLost => _t["AutonomyKeyLost", "The till key is gone — this till is now a new device. Register it again."];
    public string ProvisionedYes => _t["AutonomyProvisionedYes", "Registered for this location"];
    public string ProvisionedNo => _t["AutonomyProvisionedNo", "Not registered yet"];
    public string BundleNone => _t["AutonomyBundleNone", "Staff passes not downloaded"];
    /// <summary>
    /// Takes the bundle version and the expiry date already formatted by the caller.
    /// </summary>
    public string BundleUntil(long n, string date) => PosText.Fill(
        _t["AutonomyBundleUntil", "Passes version {n}: offline until {date}"], ("n", n), ("date", date));
    public string BundleExpired(string date) => PosText.Fill(
        _t["AutonomyBundleExpired", "Staff passes expired on {date} — update them"], ("date", date));
    public string AutonomyDays(long n) => PosText.Fill(
        _t["AutonomyAutonomyDays", "Offline period of the location: {n} days"], ("n", n));
    public string PeopleCount(long n) => PosText.Fill(_t["AutonomyPeopleCount", "Cashiers on this till: {n}"], ("n", n));
    public string NeedsPin(string names) => PosText.Fill(
        _t["AutonomyNeedsPin", "Need a new PIN (re-issue the PIN in the admin panel): {names}"], ("names", names));
    public string AllPinsReady => _t["AutonomyAllPinsReady", "Every cashier has an offline PIN"];
    public string CanDelegate(string names) => PosText.Fill(
        _t["AutonomyCanDelegate", "Can add staff offline: {names}"], ("names", names));
    public string DelegationMissing(string names) => PosText.Fill(
        _t["AutonomyDelegationMissing", "Have the right but no key on this till: {names}"], ("names", names));
    public string ClockDistrust(string reason) => PosText.Fill(
        _t["AutonomyClockDistrust", "The till clock is not trusted ({reason})"], ("reason", reason));

    public string DeviceRevoked => _t["AutonomyDeviceRevoked", "This till has been revoked — offline mode is off"];
    public string NoLocation => _t["AutonomyNoLocation", "Choose a location first: open a cash shift or a ticket"];
    public string ErrAutonomyDisabled => _t["AutonomyErrAutonomyDisabled", "Offline mode is not enabled for this account yet"];
    public string ErrProvisionRequired => _t["AutonomyErrProvisionRequired", "Only the owner or a position with the “Register tills” right can do this"];
    public string ErrDelegationRight => _t["AutonomyErrDelegationRight", "You need the “Add staff offline” right"];
    /// <summary>
    /// Covers two service codes and also any HTTP 503 that has no mapped code.
    /// </summary>
    public string ErrUnavailable => _t["AutonomyErrUnavailable", "The service is temporarily unavailable — try again later"];
    /// <summary>
    /// Also covers an unmapped HTTP 401.
    /// </summary>
    public string ErrNotSignedIn => _t["AutonomyErrNotSignedIn", "Sign in to the account to prepare the till"];
    public string ErrNetwork => _t["AutonomyErrNetwork", "No connection — preparing the till needs internet"];
    public string ErrChallenge => _t["AutonomyErrChallenge", "The request expired — try again"];
    public string ErrKeyInUse => _t["AutonomyErrKeyInUse", "This key is used by another till — register again"];
    /// <summary>
    /// Shared by the "not_provisioned" refusal and the "device_not_registered" service code.
    /// </summary>
    public string ErrNotProvisioned => _t["AutonomyErrNotProvisioned", "Register the till first"];
    public string ErrRetired => _t["AutonomyErrRetired", "This register is out of service. A manager must return it to service first."];
    /// <summary>
    /// ErrorText passes an exception message cut to 60 characters. CloudError passes the raw code.
    /// </summary>
    public string ErrGeneric(string code) => PosText.Fill(
        _t["AutonomyErrGeneric", "Failed: {code}"], ("code", code));

    /// <summary>
    /// UnlockError appends " · " and the lock or wait text when the lock or delay is still in the
    /// future.
    /// </summary>
    public string WrongPin => _t["AutonomyWrongPin", "Wrong PIN"];
    /// <summary>
    /// For a Delayed result UnlockError passes at least 1 second, even when the delay has already
    /// run out.
    /// </summary>
    public string WaitSeconds(long n) => PosText.Fill(
        _t["AutonomyWaitSeconds", "Wait {n} s before the next try"], ("n", n));
    public string LockedUntil(string time) => PosText.Fill(
        _t["AutonomyLockedUntil", "Too many attempts — locked until {time}"], ("time", time));
    /// <summary>
    /// Also used for the "pin_generation" refusal.
    /// </summary>
    public string RefusedPinNotSet => _t["AutonomyRefusedPinNotSet", "No offline PIN for this person — re-issue the PIN in the admin panel"];
    public string RefusedRevoked => _t["AutonomyRefusedRevoked", "Access revoked"];
    public string RefusedExpired => _t["AutonomyRefusedExpired", "The offline pass has expired — connect to the internet and update staff passes"];
    public string RefusedNotYet => _t["AutonomyRefusedNotYet", "The pass is not valid yet — check the till clock"];
    /// <summary>
    /// Shared by the "pin_format" refusal and ValidateNewStaff, which requires exactly four ASCII
    /// digits.
    /// </summary>
    public string RefusedPinFormat => _t["AutonomyRefusedPinFormat", "The PIN is 4 digits"];
    public string NoRoles => _t["AutonomyNoRoles", "There are no positions you may assign"];
    public string PinMismatch => _t["AutonomyPinMismatch", "The PINs do not match"];
    public string ErrRightsWidened => _t["AutonomyErrRightsWidened", "This position has more rights than you may grant"];
    public string ErrRoleVersion => _t["AutonomyErrRoleVersion", "This position has changed — update staff passes and try again"];
    public string ErrDelegationKeyMissing => _t["AutonomyErrDelegationKeyMissing", "No delegation key on this till — create it in “Offline mode of the till” while online"];
    public string ErrDelegationNotGranted => _t["AutonomyErrDelegationNotGranted", "You are not allowed to add or remove staff offline"];
    /// <summary>
    /// ValidateNewStaff returns this for a blank name or an email the Email pattern rejects.
    /// </summary>
    public string ErrBadClaims => _t["AutonomyErrBadClaims", "Enter the name and a valid email"];
    public string ErrCannotRevokeOwner => _t["AutonomyErrCannotRevokeOwner", "The owner cannot be removed"];
    public string ErrTargetAboveCeiling => _t["AutonomyErrTargetAboveCeiling", "This employee has more rights than you — you cannot remove them"];
    public string ErrScopeExceeded => _t["AutonomyErrScopeExceeded", "You can remove staff only at this location"];
    public string ErrDeviceNotAllowed => _t["AutonomyErrDeviceNotAllowed", "This till is not on the delegation list — update staff passes"];
    public string ErrLocked => _t["AutonomyErrLocked", "Sign in with PIN first"];
    public string ErrClockUncertain => _t["AutonomyErrClockUncertain", "The till clock is not trusted — an administrator must confirm the time"];
    /// <summary>
    /// Fallback for refusal codes with no text of their own; it shows the code as is.
    /// </summary>
    public string ErrRefused(string code) => PosText.Fill(
        _t["AutonomyErrRefused", "Refused: {code}"], ("code", code));
}

/// <summary>
/// ReadinessLines grades revocation, a lost key, expiry and clock distrust Bad, and counts Info.
/// </summary>
public enum AutonomyTone { Ok, Info, Warn, Bad }

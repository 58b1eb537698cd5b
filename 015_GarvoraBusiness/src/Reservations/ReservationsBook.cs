using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Orders.Hall;

namespace Garvora.Business.Reservations;

/// <summary>The bookings an operator fields on the door: the night's timeline, the moves each
/// status allows, and the patches those moves write to the venue.</summary>
public static partial class ReservationsBook
{
    /// <summary>Ceiling for the reason an operator may add when declining/cancelling — forwarded as
    /// `cancelNote`, truncated here.</summary>
    public const int CancelNoteMax = 200;

    /// <summary>Ended states — hidden unless the operator asks to see finished bookings.</summary>
    public static bool IsFinished(string? status) =>
        status is "completed" or "cancelled" or "no-show";

    /// <summary>The venue's zone by id, else <paramref name="fallback"/> (else the device's zone).
    /// Unknown/empty → the fallback.</summary>
    public static TimeZoneInfo ZoneOf(string? tz, TimeZoneInfo? fallback = null)
    {
        var def = fallback ?? TimeZoneInfo.Local;
        // Null, empty or blank ids skip the lookup.
        if (string.IsNullOrWhiteSpace(tz)) return def;
        // Trimmed before lookup. An id the system doesn't know falls back instead of throwing.
        try { return TimeZoneInfo.FindSystemTimeZoneById(tz.Trim()); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException) { return def; }
    }

    /// <summary>Booking start as epoch ms, or null when <paramref name="r"/>.Start doesn't parse.
    /// Delegates to <see cref="HallLogic.ParseIsoMillis"/>.</summary>
    public static long? StartMs(Reservation r) => HallLogic.ParseIsoMillis(r.Start);

    /// <summary>Expected length — 120 minutes when the booking carries no duration.</summary>
    public static int Duration(Reservation r) => r.DurationMinutes > 0 ? r.DurationMinutes : 120;

    /// <summary>
    /// Converts the instant into the zone, so the clock time and offset are those in force at that
    /// moment.
    /// </summary>
    private static DateTimeOffset Local(long ms, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone);

    /// <summary>Local calendar day of a booking, or null when its <paramref name="r"/>.Start doesn't
    /// parse.</summary>
    public static DateOnly? LocalDay(Reservation r, TimeZoneInfo zone) =>
        StartMs(r) is { } t ? DateOnly.FromDateTime(Local(t, zone).DateTime) : null;

    /// <summary>The day's bookings in start order; ended ones are hidden unless
    /// <paramref name="showFinished"/>. Unparseable starts sort last.</summary>
    public static IReadOnlyList<Reservation> ForDay(IEnumerable<Reservation> all, DateOnly day, TimeZoneInfo zone, bool showFinished) =>
        [.. all.Where(r => LocalDay(r, zone) == day && (showFinished || !IsFinished(r.Status)))
            .OrderBy(r => StartMs(r) ?? long.MaxValue)
            .ThenBy(r => r.Name, StringComparer.Ordinal)];

    /// <summary>Requests awaiting the operator's answer on <paramref name="day"/>.</summary>
    public static int PendingOn(IEnumerable<Reservation> all, DateOnly day, TimeZoneInfo zone) =>
        all.Count(r => r.Status == "pending" && LocalDay(r, zone) == day);

    /// <summary>Moves allowed from <paramref name="status"/>; unknown states allow none.</summary>
    public static IReadOnlyList<RsvAction> Actions(string status) => status switch
    {
        "pending" =>
        [
            RsvAction.Confirm,
            RsvAction.Decline,
            RsvAction.Move,
            RsvAction.Table,
        ],
        "confirmed" =>
        [
            RsvAction.Seat,
            RsvAction.Move,
            RsvAction.Table,
            RsvAction.NoShow,
            RsvAction.Cancel,
        ],
        "seated" =>
        [
            RsvAction.Complete,
            RsvAction.Table,
        ],
        _ => [],
    };

    /// <summary>The status an action stamps — null for actions that aren't a status transition.
    /// Decline and Cancel both land on "cancelled".</summary>
    public static string? StatusFor(RsvAction a) => a switch
    {
        RsvAction.Confirm => "confirmed",
        RsvAction.Decline or RsvAction.Cancel => "cancelled",
        RsvAction.Seat => "seated",
        RsvAction.Complete => "completed",
        RsvAction.NoShow => "no-show",
        _ => null,
    };

    /// <summary>Whether the action asks for a reason box — declining or cancelling.</summary>
    public static bool NeedsReason(RsvAction a) => a is RsvAction.Decline or RsvAction.Cancel;

    /// <summary>Trim then truncate to <see cref="CancelNoteMax"/>.
    /// Empty → "" → no cancelNote forwarded.</summary>
    public static string CleanNote(string? note)
    {
        // Trimmed before measuring, so surrounding whitespace neither counts toward the limit nor
        // survives, and null becomes "". A 250-character note keeps its first 200 characters.
        var n = (note ?? "").Trim();
        return n.Length <= CancelNoteMax ? n : n[..CancelNoteMax];
    }

    /// <summary>The status write: <c>{"status":"confirmed"}</c> or, for "cancelled" with a
    /// non-empty <paramref name="cancelNote"/>, <c>{"status":"cancelled","cancelNote":"…"}</c>.</summary>
    public static JsonObject StatusPatch(string status, string? cancelNote = null)
    {
        var p = new JsonObject { ["status"] = status };
        var n = CleanNote(cancelNote);
        // A note is forwarded only for cancelled. On any other status it is dropped even when
        // given.
        if (n.Length > 0 && status == "cancelled") p["cancelNote"] = n;
        return p;
    }

    /// <summary>The table pick — a null code or label is written as "" (cleared).</summary>
    public static JsonObject TablePatch(string? codeId, string? tableLabel) =>
        new() { ["codeId"] = codeId ?? "", ["tableLabel"] = tableLabel ?? "" };

    /// <summary>The instant a local date + time (seconds dropped) names in <paramref name="zone"/>,
    /// as a <c>"yyyy-MM-ddTHH:mm:ss.fffZ"</c> UTC string.</summary>
    public static string IsoAt(DateOnly date, TimeOnly time, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTimeToUtc(date.ToDateTime(new TimeOnly(time.Hour, time.Minute)), zone)
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>The move write: start and/or duration that actually changed; null when neither did.</summary>
    public static JsonObject? MovePatch(Reservation r, DateOnly date, TimeOnly time, int durationMinutes, TimeZoneInfo zone)
    {
        // IsoAt drops seconds, so a stored start of 20:00:30 against a pick of 20:00 reads as a
        // change. ConvertTimeToUtc throws ArgumentException for a local time skipped by a clock
        // change.
        var iso = IsoAt(date, time, zone);
        // Compared as parsed instants, not strings, so the same moment written in another format
        // counts as unchanged. A current start that doesn't parse always counts as changed, so
        // start is written.
        var sameStart = StartMs(r) is { } cur && HallLogic.ParseIsoMillis(iso) == cur;
        // Duration falls back to 120, so a booking with no duration that is moved to 120 minutes
        // writes no durationMinutes.
        var sameDur = Duration(r) == durationMinutes;
        if (sameStart && sameDur) return null;
        var p = new JsonObject();
        if (!sameStart) p["start"] = iso;
        if (!sameDur) p["durationMinutes"] = durationMinutes;
        return p;
    }

    /// <summary>The record with a patch's fields applied — status, start, durationMinutes,
    /// codeId/tableLabel — and updatedAt stamped. Builds the optimistic record.</summary>
    public static Reservation Applied(Reservation r, JsonObject patch, string nowIso)
    {
        // Only a JSON string counts. A number, a JSON null or a missing key yields null.
        string? ApplyString(string k) => patch[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        // with copies the record first, so the setters below change only the copy. updatedAt is
        // stamped even when the patch sets nothing.
        var n = r with { UpdatedAt = nowIso };
        // Status and start are overwritten only by a string value, so a null there keeps the old
        // value, unlike codeId/tableLabel.
        if (ApplyString("status") is { } status) n.Status = status;
        if (ApplyString("start") is { } start) n.Start = start;
        // Only an integer that fits an int is applied. Any other durationMinutes leaves the
        // duration unchanged.
        if (patch["durationMinutes"] is JsonValue dv && dv.TryGetValue<int>(out var d)) n.DurationMinutes = d;
        // Presence decides, not value. A key holding JSON null clears the field, and an absent key
        // leaves it as it was. TablePatch writes "" rather than null, so its clears store "".
        if (patch.ContainsKey("codeId"))
            n.CodeId = ApplyString("codeId");
        if (patch.ContainsKey("tableLabel"))
            n.TableLabel = ApplyString("tableLabel");
        return n;
    }

    /// <summary>The effective view: canon with overrides applied. An override covers its row while
    /// canon's updatedAt still equals the base stamped at send time.</summary>
    public static IReadOnlyList<Reservation> Merge(
        IReadOnlyList<Reservation> canon,
        IReadOnlyDictionary<string, RsvOverride> overrides) =>
        overrides.Count == 0
            ? canon
            : canon.Select(r => overrides.TryGetValue(r.Id, out var o) && o.BaseUpdatedAt == r.UpdatedAt ? o.Record : r).ToList();

    /// <summary>The overrides still in effect: those whose canon row exists and still carries the
    /// base updatedAt. Overrides without a canon row, or whose row has moved on, are dropped.</summary>
    public static IReadOnlyDictionary<string, RsvOverride> LiveOverrides(
        IReadOnlyList<Reservation> canon, IReadOnlyDictionary<string, RsvOverride> overrides)
    {
        if (overrides.Count == 0) return overrides;
        // GroupBy keeps the first row per id, so duplicate ids in canon don't make ToDictionary
        // throw.
        var byId = canon.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        return overrides
            .Where(kv => byId.TryGetValue(kv.Key, out var r) && r.UpdatedAt == kv.Value.BaseUpdatedAt)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>Row time span in local clock, "HH:mm–HH:mm"; the raw start when it doesn't parse.</summary>
    public static string TimeRange(Reservation r, TimeZoneInfo zone)
    {
        // An unparseable start is shown as its raw text, with no end time.
        if (StartMs(r) is not { } t) return r.Start;
        var start = Local(t, zone);
        // The end is start plus Duration and can pass midnight: 23:00 for 120 minutes shows
        // "23:00–01:00".
        return start.ToString("HH:mm", CultureInfo.InvariantCulture) + "–"
             + start.AddMinutes(Duration(r)).ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Local clock time of a start, or null when it doesn't parse.</summary>
    public static TimeOnly? LocalTime(Reservation r, TimeZoneInfo zone) =>
        StartMs(r) is { } t ? TimeOnly.FromDateTime(Local(t, zone).DateTime) : null;

    /// <summary>Whether a candidate time overlaps another booking of the same table
    /// (delegates to <see cref="HallLogic.TableOverlaps"/>, excluding <paramref name="r"/> itself).</summary>
    public static bool Overlaps(IEnumerable<Reservation> all, Reservation r, string startIso, int durationMinutes) =>
        HallLogic.TableOverlaps(all, r.TableId, r.CodeId, startIso, durationMinutes, r.Id);

    /// <summary>An id: 1–128 letters, digits, '.', '_', ':' or '-'.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9._:-]{1,128}$")]
    private static partial Regex IdRx();

    /// <summary>Which booking a link names, or null when the reservation id is missing or malformed.
    /// A malformed location id is dropped to null.</summary>
    public static RsvTarget? Target(string? reservationId, string? locationId)
    {
        var rid = reservationId?.Trim();
        // The anchored pattern rejects an id with inner spaces or over 128 characters. A bad
        // reservation id yields no target at all.
        if (rid is null || rid.Length == 0 || !IdRx().IsMatch(rid)) return null;
        var loc = locationId?.Trim();
        // A malformed location id doesn't reject the link; the target keeps the reservation with a
        // null location.
        return new RsvTarget(rid, loc is { Length: > 0 } l && IdRx().IsMatch(l) ? l : null);
    }

    /// <summary>Duration choices in minutes.</summary>
    public static readonly IReadOnlyList<int> Durations = [30, 60, 90, 120, 150, 180, 240];
}

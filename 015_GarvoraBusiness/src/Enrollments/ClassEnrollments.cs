using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Voice;

namespace Garvora.Business.Enrollments;

/// <summary>One student's seat in a class session: who they are, the seat's state, and its
/// wait position or hold deadline. A pending seat whose hold deadline has passed reads as
/// cancelled; the expiry is derived where the seat is read.</summary>
public sealed record ClassSeat(
    string Id, string Name, string Phone, string Email, string Comment, int PartySize,
    SeatState State, int Wait, string HoldUntil, bool Offer, bool Trial, bool Over, string CreatedAt);

public sealed record EnrollmentTarget(string SessionId, string SeatId, string LocationId);

public static class ClassEnrollments
{
    public const int HorizonDays = 7;
    public const int KeepAfterEndHours = 6;
    public const int CancelNoteMax = 200;
    /// <summary>The push type a class-seat notification carries.</summary>
    public const string PushType = "class:seat";

    /// <summary>
    /// The pattern allows 1 to 64 letters, digits, underscores or hyphens.
    /// </summary>
    private static readonly Regex SafeId = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled);

    /// <summary>The order a roster reads in: seated, confirmed, completed, hold, wait,
    /// no-show, cancelled.</summary>
    private static readonly Dictionary<SeatState, int> Order = new()
    {
        [SeatState.Seated] = 0, [SeatState.Confirmed] = 1, [SeatState.Completed] = 2,
        [SeatState.Hold] = 3, [SeatState.Wait] = 4, [SeatState.NoShow] = 5, [SeatState.Cancelled] = 6
    };

    /// <summary>The owner's reservations file.</summary>
    public static string UsersCanonKey(string owner) => $"users/{owner}/reservations.json";

    /// <summary>The file one session's roster is kept in.</summary>
    public static string SessionFileKey(string owner, string locationId, string sessionId) =>
        $"users/{owner}/classes/{locationId}/{sessionId}.json";

    /// <summary>The class sessions a location's reservations hold within the horizon, kept until
    /// a few hours past their end — all of them, or an instructor's own when `instructorId` is given.</summary>
    public static IReadOnlyList<ClassSession> SessionsOf(
        string canonJson, string locationId, TimeZoneInfo zone, DateTimeOffset now,
        string? instructorId = null, int horizonDays = HorizonDays)
    {
        if (Parse(canonJson) is not JsonObject root
            || root["locations"]?[locationId] is not JsonObject sessions) return Array.Empty<ClassSession>();
        // The horizon is counted in the location's local calendar. If today is the 3rd there,
        // sessions through the 10th are listed.
        var lastDay = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime).AddDays(horizonDays);
        // A blank instructor id lists everyone; otherwise the trimmed id must match exactly.
        var mine = string.IsNullOrWhiteSpace(instructorId) ? null : instructorId.Trim();
        return sessions.Select(kv => SessionOf(kv.Key, kv.Value as JsonObject, zone))
            .Where(s => s is not null && s.End.AddHours(KeepAfterEndHours) > now && s.Day <= lastDay
                        && (mine is null || s.InstructorId == mine))
            .Select(s => s!).OrderBy(s => s.Start).ThenBy(s => s.Id, StringComparer.Ordinal).ToList();
    }

    public static ClassSession? SessionOf(string id, JsonObject? r, TimeZoneInfo zone)
    {
        // Entries without a class block whose role is "session" are skipped.
        if (r?["class"] is not JsonObject cls || Str(cls["role"]) != "session") return null;
        // A start with no offset is read as UTC.
        if (!DateTimeOffset.TryParse(Str(r["start"]), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var start)) return null;
        // A missing, zero or negative duration becomes 60 minutes.
        var minutes = Int(r["durationMinutes"]);
        // The id in the body wins over the entry's key.
        var sid = Str(r["id"]);
        return new ClassSession(sid.Length > 0 ? sid : id, Str(r["name"]), start.ToUniversalTime(),
            minutes > 0 ? minutes : 60, Str(r["resourceId"]), Str(r["serviceItemId"]),
            Str(cls["groupId"]).Length > 0, Str(r["status"]) == "cancelled",
            Int(cls["capacity"]), Int(cls["reserved"]),
            DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(start, zone).DateTime));
    }

    /// <summary>The roster one file holds: its seats as seats, in roster order.</summary>
    public static IReadOnlyList<ClassSeat> SeatsOf(string fileJson, DateTimeOffset now)
    {
        if (Parse(fileJson)?["seats"] is not JsonObject seats) return Array.Empty<ClassSeat>();
        var list = new List<ClassSeat>();
        foreach (var (rid, node) in seats)
            if (node is JsonObject r)
            {
                var cls = r["class"] as JsonObject;
                var id = Str(r["id"]);
                var holdUntil = Str(cls?["holdUntil"]);
                // A missing or non-positive party size counts as 1. An offer needs a hold deadline
                // to count.
                list.Add(new ClassSeat(id.Length > 0 ? id : rid, Str(r["name"]), Str(r["phone"]), Str(r["email"]),
                    Str(r["comment"]), Int(r["partySize"]) is var p && p > 0 ? p : 1,
                    StateOf(Str(r["status"]), cls, now), Int(cls?["wait"]), holdUntil,
                    Bool(cls?["offer"]) && holdUntil.Length > 0, Bool(cls?["trial"]), Bool(cls?["over"]), Str(r["createdAt"])));
            }
        // Order has an entry for each of the seven states StateOf returns, so the lookup cannot
        // miss. Only waiting seats sort by queue position; ties fall to creation time, then id,
        // both compared ordinally.
        return list.OrderBy(x => Order[x.State]).ThenBy(x => x.State == SeatState.Wait ? x.Wait : 0)
            .ThenBy(x => x.CreatedAt, StringComparer.Ordinal).ThenBy(x => x.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>A pending seat is waiting while it has a queue position, a hold while its deadline
    /// is open, and a cancellation once the deadline has passed — derived where it is read.</summary>
    public static SeatState StateOf(string status, JsonObject? cls, DateTimeOffset now)
    {
        if (status == "cancelled") return SeatState.Cancelled;
        if (status == "seated") return SeatState.Seated;
        if (status == "completed") return SeatState.Completed;
        if (status == "no-show") return SeatState.NoShow;
        if (status == "pending")
        {
            // A queue position outranks a hold deadline, so a pending seat with both reads as
            // waiting.
            if (Int(cls?["wait"]) > 0) return SeatState.Wait;
            // A seat reads as cancelled from the deadline instant onward. A missing or unparseable
            // deadline leaves it a hold that never expires.
            return DateTimeOffset.TryParse(Str(cls?["holdUntil"]),
                       System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.AssumeUniversal, out var hold) && hold <= now
                ? SeatState.Cancelled : SeatState.Hold;
        }
        // Any other status, including an empty or unknown one, reads as confirmed.
        return SeatState.Confirmed;
    }

    /// <summary>Seats still waiting on a decision.</summary>
    public static bool NeedsAttention(ClassSeat s) => s.State is SeatState.Wait or SeatState.Hold;

    /// <summary>The states that still hold a place.</summary>
    public static bool Live(SeatState s) => s is SeatState.Confirmed or SeatState.Seated or SeatState.Hold or SeatState.Wait;

    /// <summary>The actions a seat offers: none once the session is cancelled; after the session's
    /// end, only marking it completed or no-show; before that, the next step for its state plus
    /// a cancel while the seat still holds a place.</summary>
    public static IReadOnlyList<SeatAction> Actions(ClassSeat seat, ClassSession session, DateTimeOffset now)
    {
        if (session.Cancelled) return Array.Empty<SeatAction>();
        var started = session.Start <= now;
        // The after-end branch is checked first, so a late seat can only be marked completed or
        // no-show.
        if (session.End <= now)
            return seat.State switch
            {
                SeatState.Confirmed or SeatState.Seated => new[] { SeatAction.Completed, SeatAction.NoShow },
                SeatState.Completed => new[] { SeatAction.NoShow },
                SeatState.NoShow => new[] { SeatAction.Completed },
                _ => Array.Empty<SeatAction>()
            };
        var actions = seat.State switch
        {
            SeatState.Confirmed => started ? new List<SeatAction> { SeatAction.Seated, SeatAction.NoShow }
                : new List<SeatAction> { SeatAction.Seated },
            SeatState.Hold or SeatState.Wait => new() { SeatAction.Confirm },
            SeatState.Seated => new() { SeatAction.Completed },
            SeatState.NoShow => new() { SeatAction.Seated },
            _ => new List<SeatAction>()
        };
        // Cancel always comes last, after the state's next step.
        if (Live(seat.State)) actions.Add(SeatAction.Cancel);
        return actions;
    }

    /// <summary>
    /// Every action not listed, which is cancel, maps to "cancelled". This switch must stay in step
    /// with StateAfter.
    /// </summary>
    public static string StatusFor(SeatAction a) => a switch
    {
        SeatAction.Confirm => "confirmed", SeatAction.Seated => "seated",
        SeatAction.Completed => "completed", SeatAction.NoShow => "no-show", _ => "cancelled"
    };

    public static SeatState StateAfter(SeatAction a) => a switch
    {
        SeatAction.Confirm => SeatState.Confirmed, SeatAction.Seated => SeatState.Seated,
        SeatAction.Completed => SeatState.Completed, SeatAction.NoShow => SeatState.NoShow,
        _ => SeatState.Cancelled
    };

    /// <summary>The fields an action changes — status plus the class block.
    /// A cancel keeps its note, trimmed and capped.</summary>
    public static JsonObject Patch(string sessionId, SeatAction a, string? note = null)
    {
        var patch = new JsonObject { ["status"] = StatusFor(a),
            ["class"] = new JsonObject { ["sessionId"] = sessionId } };
        // The note is trimmed before it is capped, so 250 characters after trimming keep the first
        // 200. Only a cancel carries it.
        var cancelNote = (note ?? "").Trim();
        if (cancelNote.Length > CancelNoteMax) cancelNote = cancelNote[..CancelNoteMax];
        if (a == SeatAction.Cancel && cancelNote.Length > 0) patch["cancelNote"] = cancelNote;
        return patch;
    }

    /// <summary>The seat a class-seat push points at; null when the data is not such a push
    /// or its session id is not a safe id.</summary>
    public static EnrollmentTarget? Target(IReadOnlyDictionary<string, string> d)
    {
        string? Get(string k) => d.TryGetValue(k, out var v) ? v?.Trim() : null;
        // The push type may arrive under either key.
        if (Get("pushType") != PushType && Get("type") != PushType) return null;
        var sid = Get("sessionId");
        // Only the session id is required. A seat or location id that fails the pattern is dropped
        // to null rather than rejecting the push.
        if (sid is null || !SafeId.IsMatch(sid)) return null;
        return new EnrollmentTarget(sid, SafeOrNull(Get("seatId")), SafeOrNull(Get("locationId")));
    }

    internal static string? SafeOrNull(string? v) => v is not null && SafeId.IsMatch(v) ? v : null;

    /// <summary>The web path for a session: an adult session opens its roster, a school
    /// session lands on its school's schedule.</summary>
    public static string WebPath(ClassSession s, string locationId) => s.School
        ? $"/school?loc={locationId}&tab=schedule"
        : $"/classes?loc={locationId}&modal=class-session~{s.Id}~roster";

    /// <summary>
    /// Blank or malformed JSON reads as null, so callers return empty lists.
    /// </summary>
    private static JsonNode? Parse(string? text)
    { try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch (JsonException) { return null; } }

    /// <summary>
    /// Non-string values read as empty.
    /// </summary>
    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>
    /// Fractions truncate toward zero, so 2.9 reads as 2. Strings and other non-numbers read as 0.
    /// </summary>
    private static int Int(JsonNode? n) => n is JsonValue v
        ? v.TryGetValue<int>(out var i) ? i : v.TryGetValue<double>(out var d) ? (int)d : 0 : 0;

    /// <summary>
    /// Only a JSON true counts.
    /// </summary>
    private static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}

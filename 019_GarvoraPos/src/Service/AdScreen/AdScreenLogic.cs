/*
 * Turns the adMonitor part of a profile JSON into an AdScreenState, builds the JSON operations
 * that change those settings, and applies the same operations to a local state so the display
 * updates before any answer arrives. ParseProfile finds the node and hands it to Parse, which
 * relies on the small readers Pause, Str, Bool and Time and drops anything malformed. The
 * operation builders share With for the optional until and reason fields. Request wraps a batch of
 * operations together with a clientVersion. Apply reads those same fields back, so it understands
 * exactly what the builders write.
 */
namespace Garvora.Pos.Service.AdScreen;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Pure translation of the profile's advertisement monitor settings into their
/// display state, plus the constructors of the operations that change them.
/// </summary>
public static class AdScreenLogic
{
    /// <summary>The longest pause duration (one week).</summary>
    public static readonly TimeSpan MaxUntil = TimeSpan.FromDays(7);

    /// <summary>The absolute until a pause duration choice means.</summary>
    public static DateTimeOffset? UntilFor(AdDuration d, DateTimeOffset nowLocal) => d switch
    {
        AdDuration.Hour => nowLocal.AddHours(1),
        AdDuration.Day => new DateTimeOffset(nowLocal.Year, nowLocal.Month, nowLocal.Day,
            23, 59, 59, nowLocal.Offset),
        _ => null,
    };

    /// <summary>Display state of the advertisement slice of the profile JSON.</summary>
    public static AdScreenState ParseProfile(string profileJson)
    {
        // Null, empty or whitespace input is never parsed and becomes the empty state.
        if (string.IsNullOrWhiteSpace(profileJson)) return AdScreenState.Empty;
        try
        {
            // A root that is not an object, such as an array, becomes null here, so the
            // null-conditional chain passes null to Parse. Only JsonException is caught.
            var root = JsonNode.Parse(profileJson) as JsonObject;
            return Parse(root?["settings"]?["adMonitor"]);
        }
        catch (JsonException)
        {
            return AdScreenState.Empty;
        }
    }

    /// <summary>Tolerant read of one adMonitor node; anything unreadable is empty.</summary>
    public static AdScreenState Parse(JsonNode? node)
    {
        if (node is not JsonObject am) return AdScreenState.Empty;

        var monitors = new List<AdMonitorView>();
        if (am["monitors"] is JsonArray ms)
            foreach (var n in ms)
            {
                // Entries that are not objects, or that have no non-empty string id, are skipped.
                if (n is not JsonObject m) continue;
                var id = Str(m, "id");
                if (id is null) continue;
                var slides = m["slides"] as JsonArray;
                // Slides without an itemId are left out, and repeated item ids are kept once,
                // compared ordinally.
                var slideIds = (slides ?? [])
                    .OfType<JsonObject>().Select(s => Str(s, "itemId"))
                    .OfType<string>().Distinct(StringComparer.Ordinal).ToList();
                // The name falls back to the id, and enabled counts as true unless it is a JSON
                // boolean. The slide count is the raw array length. For example, three slides
                // where two share itemId "a" and one has none give a count of 3 but slideIds of
                // just ["a"].
                monitors.Add(new AdMonitorView(id, Str(m, "name") ?? id,
                    Bool(m, "enabled") ?? true, Pause(m["pause"]),
                    slides?.Count ?? 0, slideIds));
            }

        var exclusions = new List<AdExclusion>();
        if (am["exclusions"] is JsonArray ex)
            foreach (var n in ex)
            {
                if (n is not JsonObject x) continue;
                var itemId = Str(x, "itemId");
                if (itemId is null) continue;
                exclusions.Add(new AdExclusion(itemId, Str(x, "monitorId"), Time(x, "until"),
                    Str(x, "reason"), Time(x, "at")));
            }

        // The version is read as a double and truncated, so 12.9 becomes 12. A missing, string or
        // other non-number value becomes 0.
        var version = am["version"] is JsonValue vv
                      && vv.TryGetValue(out double d) ? (long)d : 0;
        return new AdScreenState(monitors, Pause(am["pause"]), exclusions, version);
    }

    // -- small reads ----------------------------------------------------------

    private static AdPause? Pause(JsonNode? n) =>
        n is JsonObject o ? new AdPause(Time(o, "until"), Str(o, "reason"), Time(o, "at")) : null;

    /// <summary>
    /// An empty string is treated as absent, and a value that is not a string yields null.
    /// </summary>
    private static string? Str(JsonObject o, string k) =>
        o[k] is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;

    private static bool? Bool(JsonObject o, string k) =>
        o[k] is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    /// <summary>
    /// Parses with the invariant culture and RoundtripKind, so the stored ISO text keeps its
    /// offset. Text that cannot be parsed counts as no time.
    /// </summary>
    private static DateTimeOffset? Time(JsonObject o, string k) =>
        Str(o, k) is { } s && DateTimeOffset.TryParse(s,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : null;

    // -- operations -----------------------------------------------------------

    public static string Iso(DateTimeOffset t) =>
        t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Without until or reason, the pause op carries only op and monitorId.
    /// </summary>
    public static JsonObject PauseOp(string monitorId, DateTimeOffset? until, string? reason) =>
        With(new JsonObject { ["op"] = "pause", ["monitorId"] = monitorId }, until, reason);

    public static JsonObject ResumeOp(string monitorId) =>
        new() { ["op"] = "resume", ["monitorId"] = monitorId };

    public static JsonObject PauseLocationOp(DateTimeOffset? until, string? reason) =>
        With(new JsonObject { ["op"] = "pauseLocation" }, until, reason);

    public static JsonObject ResumeLocationOp() => new() { ["op"] = "resumeLocation" };

    public static JsonObject SetEnabledOp(string monitorId, bool enabled) =>
        new() { ["op"] = "setEnabled", ["monitorId"] = monitorId, ["enabled"] = enabled };

    public static JsonObject ExcludeOp(string itemId, string? monitorId,
        DateTimeOffset? until, string? reason)
    {
        var o = new JsonObject { ["op"] = "exclude", ["itemId"] = itemId };
        // With no monitorId, the exclusion has no monitor field at all, and Apply stores it with a
        // null MonitorId.
        if (monitorId is not null) o["monitorId"] = monitorId;
        return With(o, until, reason);
    }

    public static JsonObject IncludeOp(string itemId, string? monitorId)
    {
        var o = new JsonObject { ["op"] = "include", ["itemId"] = itemId };
        if (monitorId is not null) o["monitorId"] = monitorId;
        return o;
    }

    private static JsonObject With(JsonObject o, DateTimeOffset? until, string? reason)
    {
        // The time is written through Iso, which converts to UTC at millisecond precision with a
        // literal Z. For example, 14:30 at +02:00 becomes 12:30:00.000Z.
        if (until is { } u) o["until"] = Iso(u);
        // An empty reason is left out, just like a null one.
        if (!string.IsNullOrEmpty(reason)) o["reason"] = reason;
        return o;
    }

    /// <summary>The request body around one batch of operations.</summary>
    public static JsonObject Request(string? ownerId, string locationId,
        IEnumerable<JsonObject> ops, long clientVersion)
    {
        var o = new JsonObject();
        // userId is sent only when ownerId is non-empty.
        if (!string.IsNullOrEmpty(ownerId)) o["userId"] = ownerId;
        o["locationId"] = locationId;
        // The cast lets the nodes fill the JsonArray params constructor. A JsonNode can have only
        // one parent, so reusing an op object that is already inside another array throws.
        o["ops"] = new JsonArray(ops.Select(x => (JsonNode?)x).ToArray());
        o["clientVersion"] = clientVersion;
        return o;
    }

    // -- optimistic display --------------------------------------------------

    /// <summary>
    /// Apply one operation to the current display state, so the panel changes
    /// at once. Pause and exclusion times are stamped with the given clock.
    /// </summary>
    public static AdScreenState Apply(AdScreenState s, JsonObject op, DateTimeOffset now)
    {
        // The casts give null for keys that are missing.
        var kind = (string?)op["op"];
        var monitorId = (string?)op["monitorId"];
        var itemId = (string?)op["itemId"];
        // The until text is parsed back from what With wrote, and text that cannot be parsed
        // leaves until null.
        DateTimeOffset? until = op["until"] is JsonValue v
                                && v.TryGetValue(out string? ts)
                                && DateTimeOffset.TryParse(ts, System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? t : null;
        var reason = (string?)op["reason"];
        // Unknown ops, and exclude or include without an itemId, return the state unchanged.
        // Pauses and exclusions get now as their "at" stamp. For setEnabled, a missing or
        // non-boolean enabled means false. Exclude first removes any exclusion with the same item
        // and monitor pair, a null pair included, then appends the new one. Include with no
        // monitorId removes every exclusion of the item. Include with a monitorId removes that
        // monitor's exclusions and the ones with a null MonitorId. For example, item "a" excluded
        // on m1, on m2 and with no monitor, then included for m1, leaves only the m2 exclusion.
        return kind switch
        {
            "pause" => s with
            {
                Monitors = Map(m => m.Id == monitorId
                    ? m with { Pause = new AdPause(until, reason, now) } : m)
            },
            "resume" => s with
            {
                Monitors = Map(m => m.Id == monitorId ? m with { Pause = null } : m)
            },
            "pauseLocation" => s with { LocationPause = new AdPause(until, reason, now) },
            "resumeLocation" => s with { LocationPause = null },
            "setEnabled" => s with
            {
                Monitors = Map(m => m.Id == monitorId
                    ? m with { Enabled = op["enabled"] is JsonValue e && e.TryGetValue(out bool b) && b }
                    : m)
            },
            "exclude" when itemId is not null => s with
            {
                Exclusions = new EquatableList<AdExclusion>(s.Exclusions
                    .Where(x => x.ItemId != itemId || x.MonitorId != monitorId)
                    .Append(new AdExclusion(itemId, monitorId, until, reason, now)).ToList())
            },
            "include" when itemId is not null => s with
            {
                Exclusions = new EquatableList<AdExclusion>(s.Exclusions.Where(
                    x => x.ItemId != itemId || monitorId is not null && x.MonitorId is not null
                        && x.MonitorId != monitorId).ToList())
            },
            _ => s,
        };

        // Applies f to every monitor whose id matches, so duplicate ids all change. When nothing
        // matches, the result is an unchanged copy in a new list.
        IReadOnlyList<AdMonitorView> Map(Func<AdMonitorView, AdMonitorView> f)
        {
            var l = new List<AdMonitorView>();
            l.AddRange(s.Monitors.Select(m => m.Id == monitorId ? f(m) : m));
            return new EquatableList<AdMonitorView>(l);
        }
    }
}

using System.Text.Json.Nodes;

namespace Garvora.Pos.ManagerAssist;

/// <summary>
/// Pure decisions: the read model, who gets tagged, the message, the client ref.
/// No IO, no UI, no timer.
/// </summary>
public static class ManagerAssistLogic
{
    /// <summary>
    /// Cap on tagged people, applied after the on-shift or fallback choice. With 25 managers on
    /// shift, only the first 20 in roster order are tagged.
    /// </summary>
    public const int MaxMentions = 20;
    public const string LocationPrefix = "loc:";
    public const string BootstrapPath = "/admin/work-chat/bootstrap";

    private static readonly HashSet<string> AssistRoles = new(StringComparer.Ordinal) { "owner", "manager" };
    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(1);

    public static string Channel(string locationId) => LocationPrefix + locationId;

    public static string MessagesPath(string channelId) =>
        "/admin/work-chat/channels/" + Uri.EscapeDataString(channelId) + "/messages";

    /// <summary>
    /// Tag who can actually answer. An owner/manager counts only when they have clocked into a
    /// shift, because a clocked-out manager reads nothing. If nobody on a shift reads, tag the
    /// reachable managers anyway, because a missed call costs more than a stray alert. Self is
    /// never tagged.
    /// </summary>
    public static IReadOnlyList<string> Mentions(IReadOnlyList<AssistRosterEntry> roster, string? mySub)
    {
        // Entries without a sub are dropped, and self is excluded. Roles match case-sensitively,
        // so "Manager" never counts. A null mySub excludes nobody. Duplicate subs are not removed.
        var managers = roster
            .Where(p => !string.IsNullOrEmpty(p.Sub) && p.Sub != mySub && AssistRoles.Contains(p.Role))
            .ToList();
        var onShift = managers.Where(p => p.OnShift).ToList();
        // The fallback list is every eligible manager, shift or not. An empty result is reported
        // as Nobody by the client.
        return (onShift.Count > 0 ? onShift : managers)
            .Take(MaxMentions)
            .Select(p => p.Sub)
            .ToList();
    }

    /// <summary>Read <c>me</c> + <c>roster</c> from the bootstrap body. Missing =&gt; empty.</summary>
    public static AssistBootstrap ParseBootstrap(JsonObject? body)
    {
        // A missing or non-array roster gives an empty list. Entries that are not objects or lack
        // a sub are skipped.
        var roster = (body?["roster"] as JsonArray)?
            .Select(Member).OfType<AssistRosterEntry>()
            .ToList() ?? [];
        return new AssistBootstrap(Member(body?["me"]), roster);
    }

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    internal static AssistRosterEntry? Member(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        var sub = Str(o["sub"]);
        // On shift means an object (such as a shift record) or boolean true. A string "true", null
        // or a missing field counts as off shift.
        return string.IsNullOrEmpty(sub) ? null : new AssistRosterEntry(
            sub, Str(o["name"]) ?? "", Str(o["role"]) ?? "", o["onShift"] is JsonObject || o["onShift"] is JsonValue v && v.TryGetValue<bool>(out var b) && b);
    }

    /// <summary>The channel text: <c>{place}</c> and <c>{name}</c> filled in trimmed, or a dash
    /// when blank.</summary>
    public static string Message(string template, string place, string name) =>
        template
            .Replace("{place}", string.IsNullOrWhiteSpace(place) ? "—" : place.Trim(), StringComparison.Ordinal)
            .Replace("{name}", string.IsNullOrWhiteSpace(name) ? "—" : name.Trim(), StringComparison.Ordinal);

    public static JsonObject MessageBody(string text, string clientMsgId, IReadOnlyList<string> mentions) => new()
    {
        ["text"] = text,
        ["clientMsgId"] = clientMsgId,
        ["mentions"] = new JsonArray(
            [.. mentions.Select(m => (JsonNode?)JsonValue.Create(m))])
    };

    /// <summary>
    /// `c` + base36(send time in ms) + 6 of [0-9a-z].
    /// </summary>
    public static string NewClientMsgId(DateTimeOffset now, Random? rnd = null)
    {
        const string alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";
        var r = rnd ?? Random.Shared;
        // The random tail separates ids made in the same millisecond.
        var tail = new string([.. Enumerable.Range(0, 6).Select(_ => alphabet[r.Next(36)])]);
        return "c" + B36(now.ToUnixTimeMilliseconds()) + tail;

        static string B36(long v)
        {
            // Times at or before the Unix epoch all encode as "0". Example: 1000 ms = 27*36 + 28,
            // which encodes as "rs".
            if (v <= 0) return "0";
            var s = new Stack<char>();
            for (; v > 0; v /= 36) s.Push(alphabet[(int)(v % 36)]);
            return new string([.. s]);
        }
    }
}

public sealed record AssistRosterEntry(string Sub, string Name, string Role, bool OnShift);

/// <param name="Roster">What the read returned.</param>
public sealed record AssistBootstrap(
    AssistRosterEntry? Me,
    IReadOnlyList<AssistRosterEntry> Roster);

/// <summary>
/// The HTTP, seen from the POS: two calls.
/// </summary>
public sealed record AssistPorts(
    Func<string, CancellationToken, Task<JsonObject>> Get,
    Func<string, JsonObject, CancellationToken, Task<JsonObject>> Post);

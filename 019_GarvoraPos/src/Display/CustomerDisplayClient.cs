using System.Text.Json.Nodes;

namespace Garvora.Pos.Display;

/// <summary>One attempt to put a ticket on a customer display.</summary>
public abstract record DisplayOutcome
{
    /// <summary>
    /// The private constructor allows only the nested records to derive, so the set of outcomes is
    /// closed.
    /// </summary>
    private DisplayOutcome() { }
    public sealed record Shown : DisplayOutcome
    {
        /// <summary>
        /// Shown carries no data, so one shared instance serves every success.
        /// </summary>
        public static readonly Shown Instance = new();
    }
    /// <summary>The bridge answered but has no device route (an older bridge).</summary>
    public sealed record RouteUnsupported(string Detail) : DisplayOutcome;
    /// <summary>The bridge reached but refused or misbehaved.</summary>
    public sealed record Failed(string Error) : DisplayOutcome;
    /// <summary>Nothing answered, or the bridge certificate changed.</summary>
    public sealed record Unreachable(string Cause) : DisplayOutcome;
}

/// <summary>Sends a ticket's lines, with optional screen layout and ticket structure, to a display
/// on the paired bridge and classifies the bridge's answer.</summary>
public sealed class CustomerDisplayClient
{
    public const string Path = "/customer-display";

    /// <summary>Mapping marker the app matches on.</summary>
    public const string RouteMissing = "bridge has no LAN device routes — update the bridge";

    private readonly Garvora.Print.Bridge.BridgePrintClient _http;

    /// <summary>
    /// Without an injected client, each CustomerDisplayClient creates its own.
    /// </summary>
    public CustomerDisplayClient(Garvora.Print.Bridge.BridgePrintClient? http = null)
        => _http = http ?? new Garvora.Print.Bridge.BridgePrintClient();

    /// <summary>Request body. A null/empty <paramref name="deviceId"/> omits the field; a null
    /// <paramref name="screen"/> or <paramref name="ticket"/> omits its field.</summary>
    public static JsonObject Body(IReadOnlyList<string> lines, string? deviceId = null,
        JsonObject? screen = null, JsonObject? ticket = null)
    {
        var body = new JsonObject();
        if (!string.IsNullOrEmpty(deviceId))
            body["deviceId"] = deviceId;
        // Each line becomes a JSON string in the same order. The cast lets the collection
        // expression build the node list.
        body["lines"] = new JsonArray([.. lines.Select(l => (JsonNode?)JsonValue.Create(l))]);
        // A JsonNode can have only one parent, so the caller's objects are cloned. Attaching them
        // directly would throw if they were already in a tree.
        if (screen is not null) body["screen"] = (JsonObject)screen.DeepClone();
        if (ticket is not null) body["ticket"] = (JsonObject)ticket.DeepClone();
        return body;
    }

    /// <summary>Locale tag or null: underscores become hyphens; an empty tag, one longer than 35
    /// characters, or one not made of ASCII letters, digits and hyphens after a leading letter
    /// gives null.</summary>
    public static string? LocaleTag(string? locale)
    {
        var t = (locale ?? "").Trim().Replace('_', '-');
        // An empty tag is rejected before t[0] is read on the next line.
        if (t.Length is > 35 or 0) return null;
        if (!char.IsAsciiLetter(t[0])) return null;
        // Underscores are already hyphens at this point, so "en_GB" passes as "en-GB".
        foreach (var c in t)
            if (!char.IsAsciiLetterOrDigit(c) && c != '-') return null;
        return t;
    }

    /// <summary>A copy of <paramref name="screen"/> with an absent or unshapeable
    /// <paramref name="locale"/> removed rather than sent as a wrong tag.</summary>
    public static JsonObject? WithLocale(JsonObject? screen, string? locale)
    {
        if (screen is null) return null;
        // The copy leaves the caller's screen unchanged.
        var s = (JsonObject)screen.DeepClone();
        var tag = LocaleTag(locale);
        // Any locale already in the screen is removed, so an unusable tag never leaves a stale one
        // behind.
        if (tag is not null) s["locale"] = tag; else s.Remove("locale");
        return s;
    }

    /// <summary>Put these lines on one of the bridge's displays.</summary>
    public async Task<DisplayOutcome> ShowAsync(Garvora.Print.Bridge.BridgeLink link,
        IReadOnlyList<string> lines, string? deviceId = null, CancellationToken ct = default,
        JsonObject? screen = null, JsonObject? ticket = null)
        => Classify(await _http.PostJsonAsync(link, Path, Body(lines, deviceId, screen, ticket), ct).ConfigureAwait(false));

    /// <summary>Bridge wire answer → outcome. 404 without an <c>{"error": …}</c> body means the
    /// route is not mounted (an older bridge), which is not the same as the bridge refusing.</summary>
    public static DisplayOutcome Classify(Garvora.Print.Bridge.BridgeHttpReply reply) => reply switch
    {
        Garvora.Print.Bridge.BridgeHttpReply.Answered { Status: >= 200 and < 300 } => DisplayOutcome.Shown.Instance,
        Garvora.Print.Bridge.BridgeHttpReply.Answered { Status: 404 } a when BridgeError(a.Body) is null
            => new DisplayOutcome.RouteUnsupported(RouteMissing),
        Garvora.Print.Bridge.BridgeHttpReply.Answered a => new DisplayOutcome.Failed(BridgeError(a.Body) ?? $"HTTP {a.Status}"),
        Garvora.Print.Bridge.BridgeHttpReply.NotDelivered n => new DisplayOutcome.Unreachable(n.PresentedCert is { } cert
            ? $"bridge certificate changed ({cert})" : n.Reason),
        Garvora.Print.Bridge.BridgeHttpReply.Broken b => new DisplayOutcome.Failed(b.Reason),
        _ => new DisplayOutcome.Failed("unknown reply"),
    };

    /// <summary>Bridge error text from a reply body (<c>{"error": "msg"}</c>); an object/array
    /// error is its JSON. Null when there is none.</summary>
    public static string? BridgeError(string? body)
    {
        // A blank body has no error text, so a 404 with an empty body is classed as a missing
        // route.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            // Bodies that are not objects, objects without a scalar "error", and unparseable JSON
            // (caught below) all count as having no error.
            if (System.Text.Json.Nodes.JsonNode.Parse(body) is not JsonObject obj
                || obj["error"] is not JsonValue err) return null;
            // A numeric or boolean error becomes its JSON text, so 42 gives "42". An explicit JSON
            // null gives null.
            var text = err.GetValueKind() switch
            {
                System.Text.Json.JsonValueKind.String => err.GetValue<string>(),
                System.Text.Json.JsonValueKind.Null => null,
                _ => err.ToJsonString(),
            };
            // Whitespace-only text counts as no error, so Classify falls back to "HTTP {status}".
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

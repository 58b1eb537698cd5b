using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Display;

/// <summary>The bridge's reply to a show request, as far as staff need to know.</summary>
public abstract record DisplayOutcome
{
    /// <summary>
    /// The private constructor closes the hierarchy, so the four nested records are the only
    /// outcomes and Classify's switch can list them all.
    /// </summary>
    private DisplayOutcome() { }

    /// <summary>The bridge drew the message.</summary>
    public sealed record Shown : DisplayOutcome
    {
        /// <summary>
        /// Shown carries no data, so one shared instance serves every successful reply.
        /// </summary>
        public static readonly Shown Instance = new();
    }

    /// <summary>
    /// The bridge answered but has no route for the customer display — an old
    /// bridge (#922). Treated DIFFERENTLY from <see cref="Failed"/>: the bridge is
    /// perfectly well, it just predates the feature, so the message is
    /// "update the bridge" rather than "the screen is broken".
    /// </summary>
    public sealed record RouteUnsupported(string Detail) : DisplayOutcome;

    /// <summary>The bridge was reached but refused: unpaid, bad body, or a device error.</summary>
    public sealed record Failed(string Error) : DisplayOutcome;

    /// <summary>
    /// The bridge could not be reached at all — wrong IP, off, pinned cert changed.
    /// A distinct case from <see cref="Failed"/> because the two want different
    /// staff messages: "see Settings → Bridge" vs "the display refused".
    /// </summary>
    public sealed record Unreachable(string Cause) : DisplayOutcome;
}

/// <summary>
/// The only caller of the bridge's customer-display endpoint, so the contract is
/// pinned where it is exercised.
///
/// <para>
/// It goes over <see cref="BridgePrintClient"/> — the SAME pinned-certificate HTTPS
/// connection as print submission. That is deliberate (issue #920): the display
/// shows the tab, the tab has amounts, and the amounts may be fiscal. TLS only
/// stops an eavesdropper; the pin is what stops a LAN attacker who impersonates the
/// bridge address and receives every request — because the bridge's bearer is only
/// 128 bits, and the raw <see cref="System.Net.Http.HttpClient"/> policy a bare fetch
/// gets skips the pin entirely.
/// </para>
///
/// <para>
/// Not on <see cref="BridgePrintClient"/>'s queue: driving a screen is not printing.
/// It bypasses the Print-Server-only gate (#929) and is pushed from every terminal.
/// </para>
/// </summary>
public sealed class CustomerDisplayClient
{
    /// <summary>The bridge route, the counterpart of <c>DeviceRoutes.CustomerDisplay</c>.</summary>
    public const string Path = "/customer-display";

    /// <summary>
    /// What <see cref="DisplayOutcome.RouteUnsupported"/> is worded as.
    /// </summary>
    public const string RouteMissing = "bridge has no LAN device routes — update the bridge";

    /// <summary>
    /// Every show request goes over this one client and its certificate pin; an injected client
    /// replaces the default entirely.
    /// </summary>
    private readonly BridgePrintClient _http;

    public CustomerDisplayClient(BridgePrintClient? http = null)
        => _http = http ?? new BridgePrintClient();

    /// <summary>
    /// The request body. No <c>copyId</c>, deliberately: the copy is cosmetic for a
    /// screen, and the bridge's finalized-copy guard exists to stop a document being
    /// printed twice — a customer-facing display has nothing to double up on.
    /// </summary>
    public static JsonObject Body(IReadOnlyList<string> lines, string? deviceId = null)
    {
        var body = new JsonObject();
        // The deviceId key is left out when null or empty, never sent as an empty string, so the
        // bridge picks its own default device.
        if (!string.IsNullOrEmpty(deviceId)) body["deviceId"] = deviceId;
        // Each line becomes one string element in order, so a list of three lines gives a
        // three-item array and an empty list gives an empty array.
        body["lines"] = new JsonArray([.. lines.Select(l => (JsonNode?)JsonValue.Create(l))]);
        return body;
    }

    /// <summary>Draw <paramref name="lines"/> on the display behind <paramref name="link"/>.</summary>
    public async Task<DisplayOutcome> ShowAsync(
        BridgeLink link, IReadOnlyList<string> lines, string? deviceId = null, CancellationToken ct = default)
    {
        // A null or unreachable reply is not thrown here; the transport reports it as a reply
        // value and Classify maps it.
        var reply = await _http.PostJsonAsync(link, Path, Body(lines, deviceId), ct).ConfigureAwait(false);
        return Classify(reply);
    }

    /// <summary>
    /// Map the bridge's reply to staff-comprehensible terms.
    ///
    /// Exposed because the interesting part — a 404 is "no route", a 404 WITH the
    /// bridge's error envelope is "the bridge route answered", not found — is the bit
    /// per-terminal "update your bridge" UX hangs on.
    /// </summary>
    public static DisplayOutcome Classify(BridgeHttpReply reply) => reply switch
    {
        BridgeHttpReply.Answered { Status: >= 200 and < 300 } =>
            DisplayOutcome.Shown.Instance,

        // 404 without the bridge's error envelope: the bridge predates the
        // customer-display route.
        BridgeHttpReply.Answered { Status: 404 } a when BridgeError(a.Body) is null =>
            new DisplayOutcome.RouteUnsupported(RouteMissing),

        BridgeHttpReply.Answered a => new DisplayOutcome.Failed(BridgeError(a.Body) ?? $"HTTP {a.Status}"),

        BridgeHttpReply.NotDelivered nd => nd.PresentedCert is { } cert
            // A cert mismatch is the loudest possible fiscal signal, so it is named outright.
            ? new DisplayOutcome.Unreachable($"bridge certificate changed ({cert})")
            : new DisplayOutcome.Unreachable(nd.Reason),

        BridgeHttpReply.Broken b => new DisplayOutcome.Failed(b.Reason),

        _ => new DisplayOutcome.Failed("unknown reply"),
    };

    /// <summary>The bridge's <c>{ "error": ... }</c> envelope, or null if the body is not one.</summary>
    public static string? BridgeError(string body)
    {
        // An empty or whitespace body cannot be an envelope, and skipping it avoids a parse
        // exception on the common empty 404.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            // A body that parses to an array, string or number is not an envelope, so it yields
            // null rather than an error.
            if (JsonNode.Parse(body) is not JsonObject o) return null;
            if (o["error"] is not JsonValue v) return null;
            // A non-string error such as a number or object is kept as its JSON text, so an error
            // of 42 reads "42" and not nothing.
            var text = v.GetValueKind() switch
            {
                JsonValueKind.String => v.GetValue<string>(),
                JsonValueKind.Null => null,
                _ => v.ToJsonString(),
            };
            // A blank error string counts as no envelope, so a 404 with "error": "" is still
            // classed as a missing route.
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch (JsonException)
        {
            // Malformed JSON is treated as no envelope, which routes a plain-text 404 to
            // RouteUnsupported.
            return null;
        }
    }
}

/*
 * Sends card-terminal status, charge and reconcile requests to a bridge over HTTP and maps each
 * result to an outcome that says whether a card could have been charged. Each public method gets a
 * route from the subclass, refuses routes that cannot charge cards, then calls SendAsync.
 * SendAsync builds a fresh client for the route's fingerprint and sorts the result into three
 * kinds: answered, never delivered, or broken after delivery. TrackedJsonContent records whether
 * the body was written, which is how a failure is judged delivered or not. Only undelivered
 * requests call OnNotDelivered, so a subclass can drop a cached route there.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Garvora.Device.Bridge;

namespace Garvora.Pos.Card;

/// <summary>The card-terminal endpoints of the Garvora bridge: every call goes through a handler
/// built for the route's pinned-cert fingerprint. Concrete clients decide which bridge to talk to.</summary>
public abstract class BridgeTerminalClient : ITerminalTransport
{
    /// <summary>
    /// These are per-request HttpClient timeouts. ConnectTimeout is used only by the default
    /// handler factory.
    /// </summary>
    public static readonly TimeSpan ChargeTimeout = TimeSpan.FromSeconds(130);
    public static readonly TimeSpan ReconcileTimeout = TimeSpan.FromSeconds(40);
    public static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

    public const string NeedsSecurePairing = "card payments need a new pairing with the bridge (TLS, bridge 0.27+)";
    public const string NotPaired = "bridge not paired";

    /// <summary>
    /// Called once per request with the route's fingerprint. The HttpClient built around the
    /// handler disposes it.
    /// </summary>
    private readonly Func<string, HttpMessageHandler> _handler;

    protected BridgeTerminalClient(Func<string, HttpMessageHandler>? handlerFactory = null,
        LanCertWatch? watch = null)
    {
        _handler = handlerFactory ?? ((fp) => LanHttp.Handler(fp, ConnectTimeout, watch));
    }

    /// <summary>Resolve the bridge this attempt goes to - null + a reason if there is none.</summary>
    protected abstract Task<(TerminalRoute? Route, string Reason)> RouteAsync(CancellationToken ct);

    /// <summary>Called when a request never reached the bridge, so a cached route can be dropped.</summary>
    protected virtual void OnNotDelivered() { }

    public async Task<TerminalAvailability> StatusAsync(CancellationToken ct = default)
    {
        var (route, why) = await RouteAsync(ct).ConfigureAwait(false);
        // A missing route carries the subclass's own reason. A route without card support gets the
        // fixed pairing message instead.
        if (route == null) return new TerminalAvailability.Unreachable(why);
        if (!route.CanChargeCard) return new TerminalAvailability.Unreachable(NeedsSecurePairing);

        var reply = await SendAsync(route, HttpMethod.Get, "/terminal/status", null, StatusTimeout, ct)
            .ConfigureAwait(false);

        TerminalInfo? terminal;
        switch (reply)
        {
            // A 2xx reply whose body TerminalInfo cannot read is reported as unreachable, not as
            // available.
            case Reply.Answered { Status: >= 200 and < 300 } ok:
                terminal = TerminalInfo.FromJson(CardJson.ParseObject(ok.Body));
                return terminal == null
                    ? new TerminalAvailability.Unreachable("bad status response")
                    : new TerminalAvailability.Available(terminal);
            // A 404 means the bridge answered but has no terminal, which is a separate state from
            // unreachable.
            case Reply.Answered { Status: 404 }:
                return TerminalAvailability.NoTerminal.Instance;
            case Reply.Answered answered:
                // Uses the bridge's own error text when present, else falls back to text like
                // "HTTP 503".
                return new TerminalAvailability.Unreachable(CardJson.BridgeError(answered.Body) ?? $"HTTP {answered.Status}");
            case Reply.NotDelivered notDelivered:
                return new TerminalAvailability.Unreachable(notDelivered.Reason);
            default:
                // Reply is private, and Broken is the only subtype left at this point, so the cast
                // holds.
                return new TerminalAvailability.Unreachable(((Reply.Broken)reply).Reason);
        }
    }

    public async Task<TerminalOutcome<TerminalChargeResult>> ChargeAsync(TerminalChargeRequest req, CancellationToken ct = default)
    {
        var (route, why) = await RouteAsync(ct).ConfigureAwait(false);
        // Nothing was sent, so the outcome can state for certain that no charge happened.
        if (route == null) return new(Accepted: false, NotChargedForSure: true, null, why);
        if (!route.CanChargeCard)
            return new(Accepted: false, NotChargedForSure: true, null, NeedsSecurePairing);

        var reply = await SendAsync(route, HttpMethod.Post, "/terminal/charge", req.ToJson(), ChargeTimeout, ct)
            .ConfigureAwait(false);

        // NotDelivered means the body was never written, so the card is surely not charged. Broken
        // means the body was written and the result is unknown.
        return reply switch
        {
            Reply.Answered { } answered => ClassifyChargeResponse(answered.Status, answered.Body),
            Reply.NotDelivered notDelivered => new(Accepted: false, NotChargedForSure: true, null, notDelivered.Reason),
            Reply.Broken broken => new(Accepted: false, NotChargedForSure: false, null, broken.Reason),
            _ => new(Accepted: false, NotChargedForSure: false, null, "unexpected reply"),
        };
    }

    public async Task<TerminalOutcome<TerminalTransactionStatus>> ReconcileAsync(
        string opId, string? deviceId, CancellationToken ct = default)
    {
        var (route, why) = await RouteAsync(ct).ConfigureAwait(false);
        // No reconcile outcome ever sets NotChargedForSure, even when the request never reached
        // the bridge.
        if (route == null) return new(Accepted: false, NotChargedForSure: false, null, why);
        if (!route.CanChargeCard) return new(Accepted: false, NotChargedForSure: false, null, NeedsSecurePairing);

        var body = new JsonObject { ["opId"] = opId };
        // deviceId is left out of the body when it is null or blank.
        if (!string.IsNullOrWhiteSpace(deviceId)) body["deviceId"] = deviceId;

        var reply = await SendAsync(route, HttpMethod.Post, "/terminal/reconcile", body, ReconcileTimeout, ct)
            .ConfigureAwait(false);

        switch (reply)
        {
            case Reply.Answered { Status: >= 200 and < 300 } ok:
                var obj = CardJson.ParseObject(ok.Body);
                // Accepted follows the body's "ok" flag. The result is read from "result" even
                // when the body does not parse, because obj may be null here.
                return new(CardJson.IsTrue(obj, "ok"), NotChargedForSure: false, TerminalTransactionStatus.FromJson(obj?["result"]), null);
            case Reply.Answered answered:
                return new(Accepted: false, NotChargedForSure: false, null, CardJson.BridgeError(answered.Body) ?? $"HTTP {answered.Status}");
            case Reply.NotDelivered notDelivered:
                return new(Accepted: false, NotChargedForSure: false, null, notDelivered.Reason);
            default:
                return new(Accepted: false, NotChargedForSure: false, null, ((Reply.Broken)reply).Reason);
        }
    }

    /// <summary>How a charge request's HTTP status and body map to an outcome.</summary>
    public static TerminalOutcome<TerminalChargeResult> ClassifyChargeResponse(int code, string raw)
    {
        // Examples: a 200 with an unparsable body gives "bad charge response" and an unknown
        // charge state. A 403 gives NotChargedForSure true. A 500 gives false with "HTTP 500"
        // unless the bridge sent error text.
        if (code is >= 200 and <= 299)
        {
            var obj = CardJson.ParseObject(raw);
            if (obj == null) return new(Accepted: false, NotChargedForSure: false, null, "bad charge response");
            // The bridge error text is passed along even on a 2xx, next to the ok flag.
            return new(CardJson.IsTrue(obj, "ok"), NotChargedForSure: false, TerminalChargeResult.FromJson(obj["result"]),
                CardJson.BridgeError(raw));
        }
        // 400/401/403/404: the bridge rejected the request outright, so the device was never driven: NOT charged.
        // Any other status may have come after the device was driven.
        var denied = code is 400 or 401 or 403 or 404;
        return new(Accepted: false, NotChargedForSure: denied, null, CardJson.BridgeError(raw) ?? $"HTTP {code}");
    }

    /// <summary>What a round-trip through the bridge gave back - an answer, or not.</summary>
    private abstract record Reply
    {
        public sealed record Answered(int Status, string Body) : Reply;
        public sealed record NotDelivered(string Reason) : Reply;
        public sealed record Broken(string Reason) : Reply;
    }

    private async Task<Reply> SendAsync(TerminalRoute route, HttpMethod method, string path,
        JsonObject? body, TimeSpan timeout, CancellationToken ct)
    {
        // Created before the try so the catch block can check whether the body was sent.
        var content = body == null ? null : new TrackedJsonContent(body);
        // Becomes true once response headers arrive. After that, any failure, such as while
        // reading the body, counts as delivered.
        var responded = false;

        try
        {
            // A new client and handler are made for every call, so each request gets its own
            // timeout and pinned fingerprint.
            using var http = new HttpClient(_handler(route.Fingerprint), disposeHandler: true) { Timeout = timeout };
            using var request = new HttpRequestMessage(method, route.BaseUrl + path) { Content = content };
            // An empty token sends no Authorization header.
            if (route.Token.Length > 0)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", route.Token);

            // ResponseHeadersRead makes this return as soon as headers arrive, before the body is
            // read.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            responded = true;
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return new Reply.Answered((int)response.StatusCode, text);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException or TimeoutException)
        {
            // Example: the connection drops after the charge body was flushed, so Sent is true and
            // the result is Broken. If it drops while connecting, Sent is false and the result is
            // NotDelivered.
            var delivered = responded || content?.Sent == true;
            // Nothing reached the bridge and the caller cancelled: let the cancellation through.
            if (ct.IsCancellationRequested && !delivered) throw;
            // A certificate-change error found inside the exception takes priority over the
            // generic message.
            var message = LanTls.CertChangeIn(e)?.Message
                ?? (string.IsNullOrEmpty(e.Message) ? "network error" : e.Message);
            if (!delivered)
            {
                // Lets the subclass drop its cached route before the next attempt.
                OnNotDelivered();
                return new Reply.NotDelivered(message);
            }
            return new Reply.Broken(message);
        }
    }

    /// <summary>Records whether the body made it onto the wire, so a dropped connection is
    /// classified as "maybe charged" once it was written, not "not charged".</summary>
    private sealed class TrackedJsonContent : HttpContent
    {
        private readonly byte[] _bytes;
        public TrackedJsonContent(JsonObject body)
        {
            // Serialized once here, so the bytes and the reported length always match.
            _bytes = System.Text.Encoding.UTF8.GetBytes(body.ToJsonString());
            Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        }

        public bool Sent { get; private set; }

        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
        {
            await stream.WriteAsync(_bytes).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
            // Set only after both the write and the flush finish. If the write throws partway,
            // Sent stays false.
            Sent = true;
        }

        /// <summary>
        /// Reporting a known length lets the request carry a Content-Length header.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = _bytes.Length; return true; }
    }
}

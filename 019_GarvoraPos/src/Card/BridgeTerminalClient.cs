using System.Text;
using System.Text.Json.Nodes;
using System.Net;
using System.Threading;
using System.Net.Http.Headers;
using System.Text.Json;
using Garvora.Device.Bridge;
using Garvora.Pos.Design;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Kiosk;

namespace Garvora.Pos.Card;

public abstract class BridgeTerminalClient : ITerminalTransport, IKioskTerminalProbe, Garvora.Pos.Hotel.IHoldBridge
{

    /// <summary>
    /// Each value becomes HttpClient.Timeout for one call. Preauth reuses the charge value.
    /// </summary>
    public static readonly TimeSpan ChargeTimeout = TimeSpan.FromSeconds(130);
    public static readonly TimeSpan ReconcileTimeout = TimeSpan.FromSeconds(40);
    public static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(10);

    /// Short, so a kiosk that really is asleep is noticed before the sale.
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan PreauthTimeout = ChargeTimeout;
    public static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Pairing that predates TLS can still reach the kiosk — over plain HTTP , which the kiosk no longer serves and which carried a bearer and the terminal's admin secret in the clear. Refuse before trying, so the one thing being asked for is the thing that fixes it.</summary>
    public const string NeedsSecurePairing = "card payments need a new pairing with the bridge (TLS, bridge 0.27+)";
    public const string NotPaired = "bridge not paired";

    private readonly Func<string, HttpMessageHandler> _handler;

    /// <summary>Where this till's terminal is. Null when no terminal has been pointed at yet; the reason says where to look.</summary>
    protected abstract Task<(TerminalRoute? Route, string Reason)> RouteAsync(CancellationToken ct);

    protected BridgeTerminalClient(Func<string, HttpMessageHandler>? handlerFactory = null, LanCertWatch? watch = null)
    {
        // The default handler pins TLS to the given fingerprint and applies ConnectTimeout. The
        // watch may be null.
        _handler = handlerFactory ?? (fp => LanHttp.Handler(fp, ConnectTimeout, watch));
    }

    protected virtual void OnNotDelivered() { }

    /// <summary>Is a terminal there — ready, busy with someone else's transaction, or only reachable over an identity that changed. An outage is a throw.</summary>
    public Task<TerminalAvailability> StatusAsync(CancellationToken ct = default) => StatusForAsync(deviceId: null, ct);

    /// <summary>The same probe pinned to one machine's identity . Trimmed so a stray space in the pair's text box is not a different device.</summary>
    public Task<TerminalAvailability> StatusOfAsync(string? deviceId, CancellationToken ct = default)
    {
        // Whitespace-only input becomes null, so the kiosk picks the machine.
        var d = deviceId?.Trim();
        return StatusForAsync(string.IsNullOrEmpty(d) ? null : d, ct);
    }

    /// The kiosk's worklist ( GET <c>/devices</c>). An unreachable kiosk or an older one without the route is <c>Unavailable</c>, with the reason.
    public async Task<TerminalList> ListTerminalsAsync(CancellationToken ct = default)
    {
        var (route, reason) = await RouteAsync(ct).ConfigureAwait(false);
        if (route is null) return new TerminalList.Unavailable(reason);

        var reply = await SendAsync(route, HttpMethod.Get, "/devices", null, StatusTimeout, ct).ConfigureAwait(false);
        switch (reply)
        {
            // Unlike status, a 404 here is not special. An older kiosk without the route ends as
            // Unavailable.
            case Reply.Answered { Status: >= 200 and < 300 } a:
                return TerminalList.Parse(a.Body);
            case Reply.Answered a:
                return new TerminalList.Unavailable(CardJson.BridgeError(a.Body) ?? $"HTTP {a.Status}");
            case Reply.NotDelivered nd:
                return new TerminalList.Unavailable(nd.Reason);
            default:
                return new TerminalList.Unavailable(((Reply.Broken)reply).Reason);
        }
    }

    private async Task<TerminalAvailability> StatusForAsync(string? deviceId, CancellationToken ct)
    {
        var (route, reason) = await RouteAsync(ct).ConfigureAwait(false);
        if (route is null)
            return new TerminalAvailability.Unreachable(reason);
        // A pairing that cannot charge is refused before any request, with the re-pairing message.
        if (!route.CanChargeCard)
            return new TerminalAvailability.Unreachable(NeedsSecurePairing);

        // A named machine is asked after by name, so it gets its own reading
        // back and not the first one connected. Absent, the kiosk chooses.
        var path = deviceId is null ? "/terminal/status" : "/terminal/status?deviceId=" + Uri.EscapeDataString(deviceId);
        var reply = await SendAsync(route, HttpMethod.Get, path, null, StatusTimeout, ct).ConfigureAwait(false);
        switch (reply)
        {
            case Reply.Answered { Status: >= 200 and < 300 } ok:
                // A 2xx whose body does not yield terminal info is reported as unreachable.
                return TerminalInfo.FromJson(CardJson.ParseObject(ok.Body)) is { } info
                    ? new TerminalAvailability.Available(info)
                    : new TerminalAvailability.Unreachable("bad status response");
            // On the status route, 404 means no terminal rather than a failure.
            case Reply.Answered { Status: 404 }:
                return TerminalAvailability.NoTerminal.Instance;
            case Reply.Answered a:
                return new TerminalAvailability.Unreachable(CardJson.BridgeError(a.Body) ?? $"HTTP {a.Status}");
            case Reply.NotDelivered nd:
                return new TerminalAvailability.Unreachable(nd.Reason);
            default:
                return new TerminalAvailability.Unreachable(((Reply.Broken)reply).Reason);
        }
    }

    public async Task<TerminalOutcome<TerminalChargeResult>> ChargeAsync(TerminalChargeRequest req, CancellationToken ct = default)
    {
        var (route, reason) = await RouteAsync(ct).ConfigureAwait(false);
        // A missing route or an old pairing means nothing was sent, so the second flag is true.
        if (route is null)
            return new TerminalOutcome<TerminalChargeResult>(false, true, null, reason);
        if (!route.CanChargeCard)
            return new TerminalOutcome<TerminalChargeResult>(false, true, null, NeedsSecurePairing);

        // NotDelivered sets the second flag, which means the sale may be voided. Broken clears it,
        // so the sale must be reconciled.
        var reply = await SendAsync(route, HttpMethod.Post, "/terminal/charge", req.ToJson(), ChargeTimeout, ct).ConfigureAwait(false);
        return reply switch
        {
            Reply.Answered a => ClassifyChargeResponse(a.Status, a.Body),
            Reply.NotDelivered nd => new TerminalOutcome<TerminalChargeResult>(false, true, null, nd.Reason),
            Reply.Broken b => new TerminalOutcome<TerminalChargeResult>(false, false, null, b.Reason),
            _ => new TerminalOutcome<TerminalChargeResult>(false, false, null, "unexpected reply"),
        };
    }

    public async Task<TerminalOutcome<TerminalTransactionStatus>> ReconcileAsync(string opId, string? deviceId, CancellationToken ct = default)
    {
        var (route, reason) = await RouteAsync(ct).ConfigureAwait(false);
        // Every failure here leaves the second flag false. A reconcile that could not run never
        // allows a void.
        if (route is null)
            return new TerminalOutcome<TerminalTransactionStatus>(false, false, null, reason);
        if (!route.CanChargeCard)
            return new TerminalOutcome<TerminalTransactionStatus>(false, false, null, NeedsSecurePairing);

        var body = new JsonObject { ["opId"] = opId };
        // A blank device id is left out, and the kiosk chooses the machine.
        if (!string.IsNullOrWhiteSpace(deviceId)) body["deviceId"] = deviceId;
        var reply = await SendAsync(route, HttpMethod.Post, "/terminal/reconcile", body, ReconcileTimeout, ct).ConfigureAwait(false);
        switch (reply)
        {
            case Reply.Answered { Status: >= 200 and < 300 } ok:
            {
                var resp = CardJson.ParseObject(ok.Body);
                // ok comes from the body's own flag. The result is null when "result" is missing
                // or unreadable.
                return new TerminalOutcome<TerminalTransactionStatus>(CardJson.IsTrue(resp, "ok"), false, TerminalTransactionStatus.FromJson(resp?["result"]), null);
            }
            default:
                return reply switch
                {
                    Reply.Answered a => new TerminalOutcome<TerminalTransactionStatus>(false, false, null, CardJson.BridgeError(a.Body) ?? $"HTTP {a.Status}"),
                    Reply.NotDelivered nd => new TerminalOutcome<TerminalTransactionStatus>(false, false, null, nd.Reason),
                    _ => new TerminalOutcome<TerminalTransactionStatus>(false, false, null, ((Reply.Broken)reply).Reason),
                };
        }
    }

    /// <summary>
    /// A charge reply's HTTP status is the answer the caller is owed, and the
    /// folded body is a second source of it. They must be one value — agree, or
    /// the body cannot report a code at all. Reading the body first got that
    /// wrong: a 500 announcing ok=true read as a completed payment, binding while
    /// the kiosk still counted the machine busy.
    /// </summary>
    public static TerminalOutcome<TerminalChargeResult> ClassifyChargeResponse(int code, string raw)
    {
        // Only a 2xx reads the body as a result. On any other code a body claiming ok=true is
        // ignored.
        if (code is >= 200 and <= 299)
        {
            var resp = CardJson.ParseObject(raw);
            return resp is null
                ? new TerminalOutcome<TerminalChargeResult>(false, false, null, "bad charge response")
                : new TerminalOutcome<TerminalChargeResult>(CardJson.IsTrue(resp, "ok"), false, TerminalChargeResult.FromJson(resp["result"]), CardJson.BridgeError(raw));
        }

        // What the kiosk files as the till's fault — nothing licenced, nothing
        // picked, a bad request — did not reach a machine and did not charge one.
        // That is the one answer the caller is allowed to act on: null the sale.
        return code is 400 or 401 or 403 or 404
            ? new TerminalOutcome<TerminalChargeResult>(false, true, null, CardJson.BridgeError(raw) ?? $"HTTP {code}")
            : new TerminalOutcome<TerminalChargeResult>(false, false, null, CardJson.BridgeError(raw) ?? $"HTTP {code}");
    }

    // --- Sent through the bridge's LAN handler: TLS pinned to this kiosk, and
    // the pairing's bearer token.

    async Task<Reply> SendAsync(TerminalRoute route, HttpMethod method, string path, JsonObject? body, TimeSpan timeout, CancellationToken ct)
    {
        // The design-mode gate sits here only for the charge path, and it answers NotDelivered so
        // the charge becomes a not-delivered outcome with the reason "design_mode". Preauth and
        // capture check the gate in their own methods. Status, list, reconcile and void never
        // check it.
        if (path == "/terminal/charge" && PosWriteGate.Current.Refuses(PosWritePoint.Terminal, "SendAsync"))
            return new Reply.NotDelivered("design_mode");
        // Bodyless requests carry no content, so only headers can mark them delivered.
        var content = body is null ? null : new TrackedJsonContent(body);
        var sent = false;
        try
        {
            // A fresh client per call takes a handler pinned to this route's fingerprint and
            // disposes it. The timeout is per operation and sits on top of the handler's 3 s
            // connect timeout.
            using var http = new HttpClient(_handler(route.Fingerprint), disposeHandler: true) { Timeout = timeout };
            using var req = new HttpRequestMessage(method, route.BaseUrl + path) { Content = content };
            // An empty token sends no Authorization header at all.
            if (route.Token.Length > 0)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", route.Token);
            // ResponseHeadersRead lets sent flip as soon as the status line arrives. A failure
            // while reading the body after that point is Broken, never NotDelivered.
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // This must stay after SendAsync and before the body read. Moving it earlier would
            // turn undelivered failures into Broken, and moving it later would let a
            // charged-then-dropped reply read as not delivered.
            sent = true;
            // The client's timeout ends with the headers, so the body read gets its own.
            var raw = await resp.Content.ReadAsStringAsync(ct).WaitAsync(timeout, ct).ConfigureAwait(false);
            return new Reply.Answered((int)resp.StatusCode, raw);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException or TimeoutException)
        {
            // "Not delivered" is the ONLY reason a caller may void a sale. A dead
            // stream is two very different things: before the request reached the
            // kiosk (connect refused, stall, CA removed — it never saw the
            // charge), or after it (the answer read dies and the terminal may well
            // have charged). The second is Broken: reconcile, never void.
            var delivered = sent || content is { Sent: true };
            // The caller's own abort ends the read the same way a dead peer does,
            // and the connection closes either way. Throwing is what lets both
            // hosts resolve it — the cashier's dialog as a Cancelled the till
            // reconciles, the kiosk's response layer as the exception its handler
            // acknowledges and folds on a later read; folding HERE mistook a still
            // standing charge for a settled one.
            if (ct.IsCancellationRequested && !delivered)
                throw;
            // A changed pinned certificate gives its own message so the cashier sees why. An
            // exception with an empty message still gets a non-empty reason.
            var message = LanTls.CertChangeIn(ex)?.Message ?? (string.IsNullOrEmpty(ex.Message) ? "network error" : ex.Message);
            if (!delivered)
            {
                // The hook runs only on this path. It never runs for answered or Broken replies,
                // or for a caller abort that is rethrown.
                OnNotDelivered();
                return new Reply.NotDelivered(message);
            }
            return new Reply.Broken(message);
        }
    }

    public async Task<TerminalOutcome<TerminalChargeResult>> PreauthAsync(TerminalPreauthRequest req, CancellationToken ct = default)
    {
        var (route, reason) = await RouteAsync(ct).ConfigureAwait(false);
        if (route is null)
            return new TerminalOutcome<TerminalChargeResult>(false, true, null, reason);
        if (!route.CanChargeCard)
            return new TerminalOutcome<TerminalChargeResult>(false, true, null, NeedsSecurePairing);
        // This check comes before the send, so a preauth in design mode never opens a connection.
        if (PosWriteGate.Current.Refuses(PosWritePoint.Terminal, "PreauthAsync"))
            return new TerminalOutcome<TerminalChargeResult>(false, true, null, "design_mode");

        var reply = await SendAsync(route, HttpMethod.Post, "/terminal/preauth", req.ToJson(), PreauthTimeout, ct).ConfigureAwait(false);
        return reply switch
        {
            Reply.Answered a => ClassifyPreauthResponse(a.Status, a.Body),
            Reply.NotDelivered nd => new TerminalOutcome<TerminalChargeResult>(false, true, null, nd.Reason),
            Reply.Broken b => new TerminalOutcome<TerminalChargeResult>(false, false,
                new TerminalChargeResult("unknown", null, null, null, null, null, null, null, false, 0L, false), b.Reason),
            _ => new TerminalOutcome<TerminalChargeResult>(false, false, null, "unexpected reply"),
        };
    }

    public async Task<TerminalOutcome<TerminalCaptureResult>> CaptureAsync(TerminalCaptureRequest req, CancellationToken ct = default)
    {
        var (route, reason) = await RouteAsync(ct).ConfigureAwait(false);
        if (route is null)
            return new TerminalOutcome<TerminalCaptureResult>(false, true, null, reason);
        if (!route.CanChargeCard)
            return new TerminalOutcome<TerminalCaptureResult>(false, true, null, NeedsSecurePairing);
        if (PosWriteGate.Current.Refuses(PosWritePoint.Terminal, "CaptureAsync"))
            return new TerminalOutcome<TerminalCaptureResult>(false, true, null, "design_mode");

        var reply = await SendAsync(route, HttpMethod.Post, "/terminal/capture", req.ToJson(), CaptureTimeout, ct).ConfigureAwait(false);
        return reply switch
        {
            Reply.Answered a => ClassifyCaptureResponse(a.Status, a.Body),
            Reply.NotDelivered nd => new TerminalOutcome<TerminalCaptureResult>(false, true, null, nd.Reason),
            Reply.Broken b => new TerminalOutcome<TerminalCaptureResult>(false, false, new TerminalCaptureResult(false, true, 0L, null, null), b.Reason),
            _ => new TerminalOutcome<TerminalCaptureResult>(false, false, null, "unexpected reply"),
        };
    }

    public async Task<TerminalOutcome<TerminalVoidResult>> VoidAsync(string? deviceId, string? opId, string? transactionId, CancellationToken ct = default)
    {
        var (route, reason) = await RouteAsync(ct).ConfigureAwait(false);
        if (route is null)
            return new TerminalOutcome<TerminalVoidResult>(false, true, null, reason);
        if (!route.CanChargeCard)
            return new TerminalOutcome<TerminalVoidResult>(false, true, null, NeedsSecurePairing);

        var body = new JsonObject();
        if (!string.IsNullOrWhiteSpace(deviceId)) body["deviceId"] = deviceId;
        if (!string.IsNullOrWhiteSpace(opId)) body["opId"] = opId;
        if (!string.IsNullOrWhiteSpace(transactionId)) body["transactionId"] = transactionId;
        // Void shares the 60 s capture timeout.
        var reply = await SendAsync(route, HttpMethod.Post, "/terminal/void", body, CaptureTimeout, ct).ConfigureAwait(false);
        return reply switch
        {
            Reply.Answered { Status: >= 200 and < 300 } => new TerminalOutcome<TerminalVoidResult>(true, false, TerminalVoidResult.Instance, null),
            Reply.Answered { Status: 404 } => new TerminalOutcome<TerminalVoidResult>(false, true, null, null),
            Reply.Answered a => new TerminalOutcome<TerminalVoidResult>(false, false, null, CardJson.BridgeError(a.Body) ?? $"HTTP {a.Status}"),
            Reply.NotDelivered => new TerminalOutcome<TerminalVoidResult>(false, true, null, null),
            Reply.Broken b => new TerminalOutcome<TerminalVoidResult>(false, false, null, b.Reason),
            _ => new TerminalOutcome<TerminalVoidResult>(false, false, null, "unexpected reply"),
        };
    }

    /// <summary>Whether the machine takes pre-authorisations; null when that can't be told.</summary>
    public async Task<bool?> PreauthSupportedAsync(string? deviceId, CancellationToken ct = default)
    {
        var (route, _) = await RouteAsync(ct).ConfigureAwait(false);
        if (route is null || !route.CanChargeCard)
            return null;

        // Unlike StatusOfAsync, the id is not trimmed before it is escaped.
        var path = string.IsNullOrWhiteSpace(deviceId) ? "/terminal/status" : "/terminal/status?deviceId=" + Uri.EscapeDataString(deviceId);
        var reply = await SendAsync(route, HttpMethod.Get, path, null, StatusTimeout, ct).ConfigureAwait(false);
        return reply switch
        {
            Reply.Answered { Status: >= 200 and < 300 } ok => CardJson.IsTrue(CardJson.ParseObject(ok.Body), "preauth"),
            Reply.Answered { Status: 404 } => false,
            _ => null,
        };
    }

    public static TerminalOutcome<TerminalChargeResult> ClassifyPreauthResponse(int code, string raw)
    {
        var resp = CardJson.ParseObject(raw);
        // A 2xx counts only if it carries a readable result. A 2xx without one falls through to
        // the unknown case further down.
        if (code is >= 200 and <= 299 && TerminalChargeResult.FromJson(resp?["result"]) is { } result)
            return new TerminalOutcome<TerminalChargeResult>(CardJson.IsTrue(resp, "ok"), false, result, CardJson.BridgeError(raw));

        if (code is 400 or 401 or 403 or 404)
            return new TerminalOutcome<TerminalChargeResult>(false, true, null,
                (resp is null ? null : CardJson.Str(resp, "code")) ?? CardJson.BridgeError(raw) ?? $"HTTP {code}");

        if (code is >= 200 and <= 299)
            return new TerminalOutcome<TerminalChargeResult>(false, false,
                new TerminalChargeResult("unknown", null, null, null, null, null, null, null, false, 0L, false), "bad preauth response");

        return new TerminalOutcome<TerminalChargeResult>(false, false, null,
            (resp is null ? null : CardJson.Str(resp, "code")) ?? CardJson.BridgeError(raw) ?? $"HTTP {code}");
    }

    public static TerminalOutcome<TerminalCaptureResult> ClassifyCaptureResponse(int code, string raw)
    {
        var resp = CardJson.ParseObject(raw);
        if (code is >= 200 and <= 299 && TerminalCaptureResult.FromJson(resp?["result"]) is { } result)
            return new TerminalOutcome<TerminalCaptureResult>(CardJson.IsTrue(resp, "ok"), false, result, CardJson.BridgeError(raw));

        // For capture only 404 counts as not delivered. A 400, 401 or 403 stays unknown here,
        // unlike charge and preauth.
        if (code == 404)
            return new TerminalOutcome<TerminalCaptureResult>(false, true, null, null);

        if (code is >= 200 and <= 299)
            return new TerminalOutcome<TerminalCaptureResult>(false, false, new TerminalCaptureResult(false, true, 0L, null, null), "bad capture response");

        return new TerminalOutcome<TerminalCaptureResult>(false, false, null,
            (resp is null ? null : CardJson.Str(resp, "code")) ?? CardJson.BridgeError(raw) ?? $"HTTP {code}");
    }

    /// <summary>
    /// A JSON body that remembers whether the stack has taken its bytes. A plain
    /// StringContent is in flight from the moment its headers are written, so a
    /// kiosk that dies mid-upload looks like one that read the request. This one
    /// counts as sent only once all its bytes are written.
    /// </summary>
    private sealed class TrackedJsonContent : HttpContent
    {
        /// <summary>
        /// This holds the whole UTF-8 body.
        /// </summary>
        private readonly byte[] _bytes;

        public TrackedJsonContent(JsonObject body)
        {
            // The body is serialised once. Content-Length is then known up front, and a second
            // write sends identical bytes.
            _bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        }

        public bool Sent { get; private set; }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            await stream.WriteAsync(_bytes).ConfigureAwait(false);
            // Sent is set once the whole body is written, before the flush. If the write throws
            // partway, it stays false and the failure can still be NotDelivered.
            Sent = true;
            await stream.FlushAsync().ConfigureAwait(false);
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _bytes.Length;
            return true;
        }
    }

    /// <summary>
    /// There are three cases. Answered has a status and body; NotDelivered means the kiosk never
    /// got the request; Broken means it may have got it and the outcome is unknown.
    /// </summary>
    private abstract record Reply
    {
        public sealed record Answered(int Status, string Body) : Reply;
        public sealed record NotDelivered(string Reason) : Reply;
        public sealed record Broken(string Reason) : Reply;
    }
}

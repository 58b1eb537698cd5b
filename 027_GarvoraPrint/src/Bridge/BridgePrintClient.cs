using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Print.Bridge;

/// The Garvora side of the hardware bridge.
public sealed class BridgePrintClient
{
    /// The role Garvora is enrolled under.
    public const string Role = "label_printer";

    private readonly TimeSpan _connect;
    private readonly TimeSpan _call;

    /// Passed to the TLS handler to watch the certificate the bridge presents; optional.
    private readonly LanCertWatch? watch;

    public BridgePrintClient(TimeSpan? connectTimeout = null, TimeSpan? callTimeout = null, LanCertWatch? watch = null)
    {
        this.watch = watch;
        _connect = connectTimeout ?? TimeSpan.FromSeconds(3);
        _call = callTimeout ?? TimeSpan.FromSeconds(30);
    }

    private HttpClient Client(string fingerprint, Action<string?> presented) =>
        new(LanTls.CreateHandler(fingerprint, _connect, presented, watch), disposeHandler: true) { Timeout = _call };

    private static StringContent Json(JsonObject o) =>
        new(o.ToJsonString(), Encoding.UTF8, "application/json");

    private static JsonObject? ParseObject(string text)
    {
        // Input that is not JSON, or JSON whose root is not an object, yields null.
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Booleans become "true" or "false", other non-strings keep their JSON text, and a missing key
    /// or a non-value node gives null.
    /// </summary>
    private static string? Str(JsonObject? o, string k) =>
        o?[k] is JsonValue v
            ? v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>()
                : v.GetValueKind() == JsonValueKind.True ? "true"
                : v.GetValueKind() == JsonValueKind.False ? "false"
                : v.ToJsonString()
            : null;

    /// Abandons a pairing this device has nothing to write into.
    ///
    /// Best-effort: a network failure is reported as success.
    private static async Task<bool> AbandonAsync(HttpClient http, string baseUrl, string token, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/pair/abandon");
            req.Content = new ByteArrayContent(Array.Empty<byte>());
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var r = await http.SendAsync(req, ct).ConfigureAwait(false);
            // Whatever the status, the result comes from LanPairAbandon.TokenLeft, not from a
            // success check on the response.
            return LanPairAbandon.TokenLeft((int)r.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Transport failures are treated as success, so the caller proceeds as if the abandon
            // took effect.
            return true;
        }
    }

    /// Pairs over TLS pinned to the fingerprint the user confirmed: POST /pair with the PIN, this
    /// device and its role. The bridge answers with a token and echoes its own fingerprint; an echo
    /// of another one gives up the token it just handed out.
    public async Task<LanPairOutcome<BridgeLink>> PairAsync(string host, int port, string pin, string fingerprint,
        string? deviceId, string? deviceName, CancellationToken ct = default)
    {
        var fp = fingerprint.ToUpperInvariant();
        var baseUrl = LanTls.BaseUrl(host, port, fp);
        string? presented = null;
        using var http = Client(fp, p => presented = p);
        var body = new JsonObject { ["pin"] = pin.Trim(), ["role"] = Role };
        if (!string.IsNullOrWhiteSpace(deviceId)) body["deviceId"] = deviceId;
        if (!string.IsNullOrWhiteSpace(deviceName)) body["deviceName"] = deviceName;
        try
        {
            using var r = await http.PostAsync(baseUrl + "/pair", Json(body), ct).ConfigureAwait(false);
            var code = (int)r.StatusCode;
            if (code == 401) return new LanPairOutcome<BridgeLink>.InvalidPin();
            if (code == 429) return new LanPairOutcome<BridgeLink>.RateLimited();
            if (!r.IsSuccessStatusCode) return new LanPairOutcome<BridgeLink>.Failed($"HTTP {code}");
            var reply = ParseObject(await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var token = Str(reply, "token");
            var echoed = Str(reply, "fingerprint")?.ToUpperInvariant();
            if (echoed is not null && echoed != fp)
                return new LanPairOutcome<BridgeLink>.EchoMismatch(echoed,
                    token is { Length: > 0 } && await AbandonAsync(http, baseUrl, token, ct).ConfigureAwait(false));
            return string.IsNullOrWhiteSpace(token)
                ? new LanPairOutcome<BridgeLink>.Failed("no token in response")
                : new LanPairOutcome<BridgeLink>.Success(new BridgeLink(host, port, token, fp));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            ct.ThrowIfCancellationRequested();
            return presented is not null
                ? new LanPairOutcome<BridgeLink>.FingerprintChanged(presented)
                : new LanPairOutcome<BridgeLink>.Failed(ex.Message);
        }
    }

    /// Sends one encoded job to the bridge's printer. The job id lets the bridge answer a resend
    /// of the same job as deduped rather than print it twice.
    public async Task<BridgePrintOutcome> PrintAsync(BridgeLink link, string jobId, byte[] bytes, CancellationToken ct = default)
    {
        var body = new JsonObject { ["jobId"] = jobId, ["role"] = Role, ["bytes"] = Convert.ToBase64String(bytes) };
        var reply = await PostPrintAsync(link, body, ct).ConfigureAwait(false);
        if (reply is BridgeHttpReply.NotDelivered n)
            return n.PresentedCert is { } cert ? new BridgePrintOutcome.CertChanged(cert) : new BridgePrintOutcome.Unreachable(n.Reason);
        if (reply is not BridgeHttpReply.Answered a) return new BridgePrintOutcome.Failed(((BridgeHttpReply.Broken)reply).Reason);
        var answer = ParseObject(a.Body);
        return a.Status switch
        {
            >= 200 and < 300 => Str(answer, "outcome") switch
            {
                "deduped" => BridgePrintOutcome.Deduped.Instance,
                "queued" => BridgePrintOutcome.QueuedOnPc.Instance,
                _ => BridgePrintOutcome.Printed.Instance,
            },
            401 or 403 => new BridgePrintOutcome.Rejected(Str(answer, "error") ?? $"HTTP {a.Status}"),
            404 => BridgePrintOutcome.NoPrinter.Instance,
            _ => new BridgePrintOutcome.Failed(Str(answer, "error") ?? $"HTTP {a.Status}"),
        };
    }

    public Task<BridgeHttpReply> PostPrintAsync(BridgeLink link, JsonObject body, CancellationToken ct = default) =>
        PostJsonAsync(link, "/print", body, ct);

    /// One read or write operation against the bridge. The transport that told us the
    /// difference: a request that never left this device is safe to repeat against
    /// another printer, one whose body already did is not.
    public async Task<BridgeHttpReply> PostJsonAsync(BridgeLink link, string path, JsonObject body, CancellationToken ct = default)
    {
        string? presented = null;
        // Kept outside the try so the catch can read whether the body went out.
        var sendObs = new TrackedJsonContent(body);
        using var http = Client(link.Fingerprint, p => presented = p);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, link.BaseUrl + path);
            req.Content = sendObs;
            // An empty token sends no Authorization header at all.
            if (link.Token.Length > 0) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", link.Token);

            // Returns once the whole body has been buffered, so the call timeout
            // also covers reading it.
            using var r = await http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            var text = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return new BridgeHttpReply.Answered((int)r.StatusCode, text);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Presenting a different certificate is the one mid-request failure that is
            // provably safe to retry, because it came about before any of the body does.
            ct.ThrowIfCancellationRequested();
            var reason = string.IsNullOrEmpty(ex.Message) ? "network error" : ex.Message;
            if (presented is not null) return new BridgeHttpReply.NotDelivered(reason, presented);
            // A certificate mismatch is checked first and always counts as not delivered;
            // otherwise the reply is Broken once writing the body has begun.
            return sendObs.Sent ? new BridgeHttpReply.Broken(reason) : new BridgeHttpReply.NotDelivered(reason);
        }
        // The response is disposed with the request above — never before the body is read.
    }

    private sealed class TrackedJsonContent : HttpContent
    {
        private readonly byte[] _bytes;
        public TrackedJsonContent(JsonObject body) =>
            _bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        public bool Sent { get; private set; }
        protected override async Task SerializeToStreamAsync(System.IO.Stream stream, TransportContext? context)
        {
            // Set before the write starts, so a failure partway through the body or during the
            // flush leaves Sent true and reports Broken.
            Sent = true;
            await stream.WriteAsync(_bytes, default).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }
        protected override bool TryComputeLength(out long length)
        {
            // The length is declared up front, so the request carries a Content-Length header.
            length = _bytes.Length;
            return true;
        }
    }

    /// What is listening on this machine under loopback, and the locations it reports.
    public static async Task<IReadOnlyList<string>> LocalBridgeLocationsAsync(
        int port, int timeoutMs = 1500, CancellationToken ct = default)
    {
        using var http = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromMilliseconds(timeoutMs),
        })
        { Timeout = TimeSpan.FromMilliseconds(timeoutMs * 2) };

        JsonObject? info;
        try { info = ParseObject(await http.GetStringAsync($"http://127.0.0.1:{port}/local/info", ct).ConfigureAwait(false)); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            ct.ThrowIfCancellationRequested();
            return Array.Empty<string>();
        }
        // Returns an empty list when there is no reply, the reply is not an object, or it has no
        // "links" array. Entries that are not objects, or that have an empty or missing
        // locationId, are dropped.
        if (info?["links"] is not JsonArray a) return Array.Empty<string>();
        return a.OfType<JsonObject>()
            .Select(l => Str(l, "locationId"))
            .Where(id => id is { Length: > 0 })
            .ToList();
    }

    /// Whether a local bridge is already up and announcing itself on one of its ports.
    public static async Task<int?> FindLocalBridgeAsync(int timeoutMs = 600, CancellationToken ct = default)
    {
        using var http = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromMilliseconds(timeoutMs),
        })
        { Timeout = TimeSpan.FromMilliseconds(timeoutMs * 2) };

        // Probes ports 9100 to 9109 in order and returns the first port whose /health response
        // names the bridge service.
        for (int port = 9100; port <= 9109; port++)
            try
            {
                var body = ParseObject(await http.GetStringAsync($"http://127.0.0.1:{port}/health", ct).ConfigureAwait(false));
                if (Str(body, "service") == "garvora-hardware-bridge") return port;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                // A port that fails to answer is skipped, but a cancellation from the caller stops
                // the whole scan.
                ct.ThrowIfCancellationRequested();
            }
        return null;
    }
}

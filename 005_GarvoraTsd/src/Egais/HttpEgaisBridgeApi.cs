using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Print.Bridge;

namespace Garvora.Tsd.Egais;

/// <summary>
/// The bridge's EGAIS HTTP surface over a certificate-pinned connection.
/// NO retries: a second POST of a document is a second document. Every call, reads included,
/// carries a grant from <see cref="IEgaisGrantSource"/>: a read grant for status and lists, a
/// write grant for the two document posts. A transport failure after the body was completely
/// written (<see cref="TrackedContent.Sent"/>) is <see cref="EgaisCall.Uncertain"/>, not
/// "unreachable": the server may already have processed the document.
/// </summary>
public sealed class HttpEgaisBridgeApi : IEgaisBridgeApi, IDisposable
{
    public const string GrantHeader = "X-Garvora-Grant";

    /// <summary>The error prefix the bridge answers with on a 404 when the EGAIS device is not there.</summary>
    public const string NoDeviceMarker = "нет устройства ЕГАИС";

    private readonly string _baseUrl;
    private readonly string _token;
    private readonly IEgaisGrantSource _grants;
    private readonly HttpClient _http;
    /// <summary>
    /// Returns the fingerprint captured since the last read and clears it, or null when no
    /// handshake captured one.
    /// </summary>
    private readonly Func<string> _presented;  // the fingerprint this call's TLS handshake pinned

    public HttpEgaisBridgeApi(string baseUrl, string token, IEgaisGrantSource grants,
        HttpClient http, Func<string>? presented = null)
    {
        // Trimming the trailing slash keeps paths, which all start with "/", from producing a
        // double slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _token = token;
        _grants = grants;
        _http = http;
        // Without a presented source every transport failure reads as Unreachable, never
        // CertChanged.
        _presented = presented ?? (() => null);
    }

    /// <summary>
    /// The pinned client for a stored pairing. The handshake callback captures the presented
    /// certificate fingerprint so <see cref="EgaisCall.CertChanged"/> can carry it.
    /// The <paramref name="watch"/> is the caller's; without one a fresh watch is used.
    /// The timeout is the caller's; null keeps the default of 75 seconds.
    /// </summary>
    public static HttpEgaisBridgeApi ForPairing(EgaisPairing p, IEgaisGrantSource grants,
        TimeSpan? timeout = null, LanCertWatch? watch = null)
    {
        var seen = new PresentedBox();
        // The 4-second value bounds only the handshake; the whole-request timeout is set on the
        // client below.
        var handler = LanTls.CreateHandler(p.Fingerprint, TimeSpan.FromSeconds(4),
            fp => seen.Value = fp, watch ?? new LanCertWatch());
        // A timeout surfaces as TaskCanceledException, which the callers classify as Unreachable,
        // or Uncertain after a completely written POST body.
        var h = new HttpClient(handler) { Timeout = timeout ?? TimeSpan.FromSeconds(75) };
        return new HttpEgaisBridgeApi(LanTls.BaseUrl(p.Host, p.Port, p.Fingerprint),
            p.Token, grants, h, () => seen.Take());
    }

    public Task<EgaisCall> StatusAsync() => GetAsync("/egais/status", o => o);

    public Task<EgaisCall> WaybillsAsync() => GetAsync("/egais/waybills", EgaisRules.ParseWaybills);

    public Task<EgaisCall> RestsAsync() => GetAsync("/egais/rests", EgaisRules.ParseRests);

    public Task<EgaisCall> DocStatusAsync(string identity, string transportId) =>
        GetAsync("/egais/doc-status?identity=" + Uri.EscapeDataString(identity)
                 + "&transportId=" + Uri.EscapeDataString(transportId),
                 o => EgaisRules.ParseDocStatus(o) ?? new EgaisDocStatus(false, false, ""));

    public Task<EgaisCall> ActAsync(JsonObject body) => PostAsync("/egais/waybill/act", body);

    public Task<EgaisCall> WriteoffAsync(JsonObject body) => PostAsync("/egais/writeoff", body);

    private async Task<EgaisCall> GetAsync<T>(string path, Func<JsonObject, T> map)
    {
        // Reads ride the READ grant.
        var grant = await _grants.GrantAsync(false).ConfigureAwait(false);
        if (grant is null) return new EgaisCall.Refused("egais_grant_missing", "");
        using var req = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
        req.Headers.TryAddWithoutValidation(GrantHeader, grant);
        // Without this drain, a fingerprint left over from an earlier handshake could turn this
        // call's failure into CertChanged.
        _presented();  // drain; only a fingerprint captured during this call counts
        try
        {
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Error bodies are read before classification so the bridge's error and code fields
            // can shape the outcome.
            if (!resp.IsSuccessStatusCode) return Classify((int)resp.StatusCode, raw);
            var obj = TsdJson.ParseObject(raw);
            return obj is null ? new EgaisCall.Failed((int)resp.StatusCode, "bad response")
                               : new EgaisOk<T>(map(obj));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or SocketException)
        {
            // A captured fingerprint means the failure came from the pin check, so it is reported
            // as a certificate change rather than a plain outage.
            string? cert = _presented();
            return cert is not null ? new EgaisCall.CertChanged(cert)
                                    : new EgaisCall.Unreachable(e.Message);
        }
    }

    private async Task<EgaisCall> PostAsync(string path, JsonObject body)
    {
        // Sent is tracked inside the content, so only a completely written body counts as transmitted.
        var content = new TrackedContent(Encoding.UTF8.GetBytes(body.ToJsonString()));
        // Writes ride the write grant.
        var grant = await _grants.GrantAsync(true).ConfigureAwait(false);
        // Returning before any send means nothing was transmitted, so retrying with a fresh grant
        // cannot duplicate the document.
        if (grant is null) return new EgaisCall.Refused("egais_grant_missing", "");
        using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path) { Content = content };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
        req.Headers.TryAddWithoutValidation(GrantHeader, grant);
        _presented();  // drain; only a fingerprint captured during this call counts
        try
        {
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return Classify((int)resp.StatusCode, raw);
            // An UNPARSEABLE 200 is Failed, not Unreachable: the document may already have been
            // processed, so "no connection" would invite a second POST.
            var ok = EgaisRules.ParseDocResult(TsdJson.ParseObject(raw));
            return ok is null ? new EgaisCall.Failed((int)resp.StatusCode, "bad response")
                              : new EgaisOk<EgaisDocResult>(ok);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or SocketException)
        {
            // A changed certificate wins over every other reading of the failure.
            string? cert = _presented();
            // Checked before Sent: a pin failure stops the handshake before any body byte can go
            // out.
            if (cert is not null) return new EgaisCall.CertChanged(cert);
            // Only a failure before the body was completely written is Unreachable; after that the
            // outcome is Uncertain: the server may already have processed the document.
            return content.Sent ? new EgaisCall.Uncertain(e.Message)
                                : new EgaisCall.Unreachable(e.Message);
        }
    }

    // Public so the classifier can be tested on its own.
    public static EgaisCall Classify(int code, string raw)
    {
        var o = TsdJson.ParseObject(raw);
        // Missing fields come back as empty strings, so the length checks below choose the
        // fallbacks.
        string error = EgaisRules.S(o, "error");
        string cd = EgaisRules.S(o, "code");
        return code switch
        {
            401 => EgaisCall.NotPaired.Instance,
            // The bridge's refusal code, if it sent one, decides what the caller does next.
            403 or 409 => new EgaisCall.Refused(cd.Length > 0 ? cd : "forbidden", error),
            // 404 without a JSON body, or with the device sentinel, means no device; any other
            // 404 falls through to Failed.
            404 when o is null => new EgaisCall.NoDevice("", true),
            404 when error.StartsWith(NoDeviceMarker, StringComparison.Ordinal)
                => new EgaisCall.NoDevice(error, false),
            // 405: a verb/path mismatch, treated like a missing device endpoint.
            405 => new EgaisCall.NoDevice("", true),
            _ => new EgaisCall.Failed(code, error.Length > 0 ? error : "HTTP " + code.ToString(CultureInfo.InvariantCulture)),
        };
    }

    /// <summary>
    /// Disposing the client also disposes the pinned handler that ForPairing created.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Request content that records whether its body was completely written to the transport,
    /// which decides between Unreachable and Uncertain after a failed POST.
    /// </summary>
    private sealed class TrackedContent : HttpContent
    {
        private readonly byte[] _bytes;
        /// <summary>
        /// Volatile because the flag is set on the send path and read by the catch after the await.
        /// </summary>
        private volatile bool _sent;
        public TrackedContent(byte[] bytes)
        {
            _bytes = bytes;
            Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        public bool Sent => _sent;

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            await stream.WriteAsync(_bytes).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
            // If the write or flush throws, this line is never reached and the POST is reported as
            // Unreachable.
            _sent = true;   // set only once the body is COMPLETE — a cancel mid-write is not "sent"
        }

        /// <summary>
        /// A known length lets the request carry Content-Length instead of chunked encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = _bytes.Length; return true; }
    }
}

/// <summary>The fingerprint THIS call's TLS handshake pinned — a one-shot slot.</summary>
internal sealed class PresentedBox
{
    private string? _value;
    public string? Value { set => Volatile.Write(ref _value, value); }
    /// <summary>
    /// Reading and clearing in one exchange means a fingerprint is handed to exactly one caller.
    /// </summary>
    public string? Take() => System.Threading.Interlocked.Exchange(ref _value, null);
}

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Camera.Data;
using Garvora.Camera.Recorder;
using Garvora.Device.Bridge;

namespace Garvora.Camera.Bridge;

// Keeps this camera alive in the bridge registry: sends the heartbeat every
// 30 s with the camera's LAN address and TLS fingerprint.
//
// The registration payload carries the camera's proxy bearer token only when
// the bridge is pinned. While the bridge asks for a token rotation the
// registrar beats every second until the new version is confirmed.
//
// The heartbeat also records the video state the bridge reports, and a
// refusal (conflict or no room) is turned into a message for the operator.
public sealed class BridgeRegistrar
{
    public const string ErrorCertChanged = "Bridge certificate changed";

    // The refusal message for a camera already registered by another device
    // (409).
    public const string ErrorOwnedByOtherDevice = "Camera registered by another paired device";

    // A move of the camera waits for confirmation on the bridge. Still a
    // conflict (409); only the code in the body tells the two apart.
    public const string VideoTransferPending = "camera_transfer_pending";

    public const string ErrorTransferPending = "Camera move waits for confirmation on the bridge";

    // A registration refused because the registry has no room arrives as 429
    // with this code.
    public const string VideoCameraLimit = "camera_limit";

    public const string ErrorCameraLimit = "The bridge has no room for another camera";

    // The bridge acked without a video field: its video availability is unknown.
    public const string VideoBridgeOld = "bridge_old";

    /// <summary>
    /// The one-second beat is used only while a rotation is in flight; otherwise BeatMs applies.
    /// </summary>
    public const long RotationBeatMs = 1_000L;
    public const long BeatMs = 30_000L;

    private readonly CameraPrefs _prefs;
    private readonly CameraRuntime _rt;
    private readonly string _cameraId;
    private readonly Func<int?> _port;
    private readonly Func<string> _certFingerprint;
    private readonly Func<string, string?> _lanIp;
    private readonly LanCertWatch _watch;
    private readonly Func<BridgeConfig, HttpClient> _client;
    private readonly Func<long> _now;
    private readonly Action<string>? _log;

    public BridgeRegistrar(CameraPrefs prefs, CameraRuntime runtime, string cameraId,
        Func<int?> port, Func<string> certFingerprint,
        Func<string, string?>? lanIp = null, LanCertWatch? watch = null,
        Func<BridgeConfig, HttpClient>? client = null,
        Func<long>? now = null, Action<string>? log = null)
    {
        _prefs = prefs;
        _rt = runtime;
        _cameraId = cameraId;
        _port = port;
        _certFingerprint = certFingerprint;
        _lanIp = lanIp ?? NetUtils.LanIpv4Toward;
        _watch = watch ?? LanCertWatch.Default;
        var clients = new Dictionary<string, HttpClient>();
        _client = client ?? (b =>
        {
            var key = b.Fingerprint ?? "";
            // One client per bridge fingerprint, built lazily under the lock, so concurrent beats
            // share connections and a re-pinned bridge gets a new client. An unpinned bridge
            // shares the "" key.
            lock (clients) return clients.TryGetValue(key, out var c)
                ? c : clients[key] = b.Client(TimeSpan.FromSeconds(8), _watch);
        });
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _log = log;
    }

    // Run on a background task for the app's whole lifetime; cancel to stop.
    public async Task RunAsync(CancellationToken ct)
    {
        // Until the first beat finishes the camera shows as paired but offline.
        _rt.Bridge.Value = new CameraRuntime.Registration(
            Paired: true, Online: false, LastRegisterMs: 0, Error: null, Video: null);
        while (!ct.IsCancellationRequested)
        {
            // While a token rotation is in flight, register again within a
            // second; otherwise wait out a normal beat.
            bool rotating;
            // A thrown cancellation ends the loop; RegisterOnceAsync turns any other exception
            // into an error state and does not throw it.
            try { rotating = await RegisterOnceAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            try { await Task.Delay(TimeSpan.FromMilliseconds(rotating ? RotationBeatMs : BeatMs), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    // One registration attempt. Returns true when the ack started a token
    // rotation — the loop then beats again within a second.
    public async Task<bool> RegisterOnceAsync(CancellationToken ct = default)
    {
        var cfg = _prefs.BridgeConfig();
        if (cfg is null)                              // unpaired
        {
            _rt.Bridge.Value = new CameraRuntime.Registration(
                Paired: false, Online: false, LastRegisterMs: 0, Error: null, Video: null);
            return false;
        }
        var port = _port();
        var ip = _lanIp(cfg.Host);
        // With no port or no LAN address there is nothing to advertise, so no request goes out;
        // the last register time and video state stay as they were.
        if (port is null || string.IsNullOrWhiteSpace(ip))   // server not up / no LAN address
        {
            _rt.Bridge.Update(r => r with
            {
                Paired = true, Online = false, Error = "No LAN address / server not ready",
            });
            return false;
        }
        var baseUrl = $"https://{ip}:{port}";
        var pinned = cfg.Fingerprint != null;
        // The token is announced only to a pinned bridge; an unpinned one
        // drops the TLS pairing state first.
        var tokens = pinned ? _prefs.ProxyTokens()
            : _prefs.UpdateProxyTokens(t => t.WithoutTlsPairing());
        var (sentToken, sentTokenV) = tokens.ToSend();
        var payload = RegisterPayload(_cameraId, _prefs.CameraName,
            baseUrl, _certFingerprint(),
            pinned ? sentToken : null, sentTokenV);
        bool certChanged = false;
        int code = 0;
        string? ack = null;
        bool ok;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, cfg.BaseUrl + "/camera/register")
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json"),
            };
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cfg.Token);
            using var resp = await _client(cfg).SendAsync(req, ct).ConfigureAwait(false);
            code = (int)resp.StatusCode;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            ack = body;
            ok = resp.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            // A certificate mismatch from the pinned watch is told apart from other network
            // errors, so the operator sees a certificate change and not a plain outage.
            certChanged = LanTls.CertChangeIn(e) != null;
            _log?.Invoke("heartbeat failed: " + e.GetType().Name);
            ok = false;
        }
        // Only confirmed beats move the token state on.
        bool rotating = false;
        if (ok && pinned)
        {
            var after = _prefs.UpdateProxyTokens(t => t.OnAck(sentToken, RotateRequested(ack)));
            // Rotating is true only on the ack that started a new pending token. Later acks while
            // it is pending return false unless the state clears and starts again.
            rotating = tokens.Next == null && after.Next != null;
        }
        // The ack string holds the error body on a non-success status, so the refusal code can be
        // read from it.
        var refusal = ok ? null : RefusalOf(code, ack);
        var before = _rt.Bridge.Value;
        _rt.Bridge.Value = new CameraRuntime.Registration(
            Paired: true,
            Online: ok,
            LastRegisterMs: ok ? _now() : before.LastRegisterMs,
            Error: ok ? null
                : certChanged ? ErrorCertChanged
                : refusal == VideoTransferPending ? ErrorTransferPending
                : refusal == VideoCameraLimit ? ErrorCameraLimit
                : refusal != null ? ErrorOwnedByOtherDevice
                : code != 0 ? $"Bridge refused the registration: HTTP {code}"
                : "Bridge not reachable",
            // A refusal becomes the video state; any other failure keeps the
            // last known one.
            Video: ok ? VideoState(ack) : refusal ?? before.Video);
        return rotating;
    }

    // The camera's registration body. The proxy token rides along only when
    // given, its version only with it; the fingerprint only when known.
    public static string RegisterPayload(string cameraId, string name, string baseUrl,
        string? certFingerprint, string? proxyToken, int? proxyTokenV)
    {
        var o = new JsonObject
        {
            ["cameraId"] = cameraId,
            ["name"] = name,
            ["baseUrl"] = baseUrl,
        };
        if (proxyToken != null)
        {
            o["proxyToken"] = proxyToken;
            // The version is never sent without the token.
            if (proxyTokenV is { } v) o["proxyTokenV"] = v;
        }
        if (certFingerprint != null) o["certFingerprint"] = certFingerprint;
        // An absent fingerprint drops the key instead of sending null.
        return o.ToJsonString(Json.Compact);
    }

    // Whether this ack asks the device to rotate its proxy token.
    public static bool RotateRequested(string? ack) =>
        Json.ParseObject(ack) is { } o && Json.BoolOf(o, "proxyTokenRotate") == true;

    // The registration-refusal code on the bridge's error body, or null.
    public static string? RefusalOf(int code, string? body)
    {
        var o = Json.ParseObject(body);
        var bc = o?.Str("code");
        // 409 always counts as a refusal, owned-by-another-device unless the body says transfer
        // pending. 429 counts only with the camera_limit code; other statuses give null.
        return code switch
        {
            409 => bc == VideoTransferPending ? VideoTransferPending : VideoOwnedByOtherDevice,
            429 when bc == VideoCameraLimit => VideoCameraLimit,
            _ => null,
        };
    }

    // Video availability the bridge reports in its ack.
    // Old bridges ack without a video field - treated as unknown.
    public static string VideoState(string? ack) =>
        Json.ParseObject(ack) is { } o && o.ContainsKey("videoTls")
            ? o.Str("video") ?? VideoUpdateRequired
            : VideoBridgeOld;

    public const string VideoTls = "tls";
    public const string VideoPairTlsRequired = "camera_pair_tls_required";
    public const string VideoUpdateRequired = "camera_update_required";
    // Another device owns this camera.
    public const string VideoOwnedByOtherDevice = "camera_owned_by_other_device";
}

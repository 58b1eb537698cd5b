using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Device.Bridge;
using Garvora.Core;

namespace Garvora.Camera.Data;

/// <summary>Small IO helpers shared by the state files. Failures are swallowed — losing a state file is harmless.</summary>
internal static class AtomicFile
{
    /// <summary>
    /// Writing to a sibling .tmp file and moving it over the target means a reader sees either the
    /// old content or the new, never a half-written file.
    /// </summary>
    public static void Write(string path, string text)
    {
        try
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            // The move overwrites an existing target; a crash before it leaves only the .tmp file
            // and the previous state intact.
            File.Move(tmp, path, overwrite: true);
        }
        catch (IOException) { /* harmless */ }
        catch (UnauthorizedAccessException) { /* harmless */ }
    }

    public static string? Read(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}

/// <summary>A paired bridge: host, port, token and the pinned certificate fingerprint.</summary>
public sealed record BridgeConfig(string Host, int Port, string Token, string? Fingerprint = null)
{
    /// <summary>Root URL of the bridge, built from host, port and fingerprint.</summary>
    public string BaseUrl => LanHttp.BaseUrl(Host, Port, Fingerprint);

    /// <summary>An <see cref="System.Net.Http.HttpClient"/> for the bridge's fingerprint, reporting cert changes on <paramref name="watch"/>.</summary>
    public System.Net.Http.HttpClient Client(TimeSpan? callTimeout = null, LanCertWatch? watch = null)
        => LanHttp.Client(Fingerprint, callTimeout, watch: watch);

    /// <summary>Keeps the token out of the printed form.</summary>
    public override string ToString() => $"BridgeConfig {{ Host = {Host}, Port = {Port}, Fingerprint = {Fingerprint} }}";
}

/// <summary>
/// Pair with a Camera bridge: POST <c>{host}:{port}/pair</c> with the PIN and the optional device id and name; on success the bridge
/// returns the token for the new <see cref="BridgeConfig"/>.
/// </summary>
public sealed class BridgePairingClient
{
    private readonly Func<string, System.Net.Http.HttpClient> _clientFor;

    public BridgePairingClient(Func<string, System.Net.Http.HttpClient>? clientFor = null)
    {
        // The factory takes the fingerprint so each pairing gets a client that checks the
        // certificate against that fingerprint.
        _clientFor = clientFor ?? (fp => LanHttp.Client(fp));
    }

    public async Task<LanPairOutcome<BridgeConfig>> PairAsync(
        string host, int port, string pin, string fingerprint, string? deviceId = null, string? deviceName = null, CancellationToken ct = default)
    {
        // The fingerprint is uppercased once here, and the bridge's reported one too, so
        // comparisons and the stored config ignore hex case.
        string fp = fingerprint.ToUpperInvariant();
        // Only the PIN is trimmed; the device id and name go out exactly as given and are left out
        // entirely when blank.
        var body = new JsonObject { ["pin"] = pin.Trim() };
        if (!string.IsNullOrWhiteSpace(deviceId)) body["deviceId"] = deviceId;
        if (!string.IsNullOrWhiteSpace(deviceName)) body["deviceName"] = deviceName;
        string baseUrl = LanHttp.BaseUrl(host, port, fp);
        var http = _clientFor(fp);
        try
        {
            using var content = new System.Net.Http.StringContent(body.ToJsonString(Json.Compact), System.Text.Encoding.UTF8, "application/json");
            using System.Net.Http.HttpResponseMessage resp = await http.PostAsync(baseUrl + "/pair", content, ct).ConfigureAwait(false);
            int code = (int)resp.StatusCode;
            // 401 and 429 are told apart from other failures so the caller can report a wrong PIN
            // or rate limiting rather than a generic HTTP error.
            if (code == 401) return new LanPairOutcome<BridgeConfig>.InvalidPin();
            if (code == 429) return new LanPairOutcome<BridgeConfig>.RateLimited();
            if (!resp.IsSuccessStatusCode) return new LanPairOutcome<BridgeConfig>.Failed($"HTTP {code}");
            JsonObject? reply = Json.ParseObject(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            string? tok = reply is null ? null : Json.Content(Json.Prim(reply, "token"));

            // The bridge reports its fingerprint; a mismatch with the pinned one abandons the pairing.
            string? returned = reply is null ? null : Json.Content(Json.Prim(reply, "fingerprint"))?.ToUpperInvariant();
            // A missing fingerprint in the reply is accepted; only a different one abandons the
            // pairing, and the token received so far is handed to the abandon step.
            if (returned != null && returned != fp)
                return await LanPairAbandon.MismatchAsync<BridgeConfig>(http, baseUrl, returned, tok, ct).ConfigureAwait(false);

            // The fingerprint check runs before this, so a mismatching reply is abandoned even
            // when it carries no token.
            if (string.IsNullOrWhiteSpace(tok)) return new LanPairOutcome<BridgeConfig>.Failed("no token in response");
            return new LanPairOutcome<BridgeConfig>.Success(new BridgeConfig(host, port, tok, fp));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            // A TLS failure caused by the bridge presenting a certificate other than the pinned
            // one is reported as a fingerprint change with the presented value, not as a plain
            // network error.
            var cc = LanTls.CertChangeIn(ex);
            // Other exception types are not caught here and reach the caller.
            return cc is not null ? new LanPairOutcome<BridgeConfig>.FingerprintChanged(cc.Presented) : new LanPairOutcome<BridgeConfig>.Failed(ex.Message.Length > 0 ? ex.Message : "network error");
        }
    }
}

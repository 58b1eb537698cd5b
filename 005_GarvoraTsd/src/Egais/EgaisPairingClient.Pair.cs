/*
 * Pairs the terminal with a bridge on the local network. It sends the PIN, role and device
 * identity over TLS pinned to the confirmed fingerprint and turns each outcome into an
 * EgaisPairResult case. The handler's callback records the certificate fingerprint the server
 * presented, so a failed connection can be reported as a changed fingerprint instead of a generic
 * network error.
 */
using System.Security.Authentication;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Print.Bridge;

namespace Garvora.Tsd.Egais;

public sealed partial class EgaisPairingClient
{
    /// <summary>The role the terminal is enrolled under on the bridge.</summary>
    public const string Role = "egais";

    /// <summary>
    /// POST /pair over TLS pinned to the fingerprint the user confirmed. The bridge answers with a
    /// token and echoes its own fingerprint; an echo of another one gives up the token at once.
    /// </summary>
    public async Task<EgaisPairResult> PairAsync(string host, int port, string pin, string fingerprint,
        string deviceId, string deviceName)
    {
        // Upper-cased once, so the pinned handler, the echo check and the stored pairing all use
        // the same form.
        var fp = fingerprint.ToUpperInvariant();
        var baseUrl = LanTls.BaseUrl(host, port, fp);
        string? presented = null;
        // presented captures the fingerprint the server showed; the client timeout is _timeout
        // when set, otherwise 30 s.
        using var http = new HttpClient(LanTls.CreateHandler(fp, TimeSpan.FromSeconds(4), p => presented = p, new LanCertWatch()))
        { Timeout = _timeout ?? TimeSpan.FromSeconds(30) };
        var body = new JsonObject { ["pin"] = pin.Trim(), ["role"] = Role, ["deviceId"] = deviceId, ["deviceName"] = deviceName };
        try
        {
            using var r = await http.PostAsync(baseUrl + "/pair",
                new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")).ConfigureAwait(false);
            var code = (int)r.StatusCode;
            // 401 means a wrong PIN and 429 rate limiting; any other non-success status becomes a
            // network error carrying the code.
            if (code == 401) return EgaisPairResult.InvalidPin.Instance;
            if (code == 429) return EgaisPairResult.RateLimited.Instance;
            if (!r.IsSuccessStatusCode) return new EgaisPairResult.NetworkError("HTTP " + code);
            var reply = TsdJson.ParseObject(await r.Content.ReadAsStringAsync().ConfigureAwait(false));
            var token = TsdJson.Str(reply, "token");
            var echoed = TsdJson.Str(reply, "fingerprint")?.ToUpperInvariant();
            // A different echoed fingerprint returns EchoMismatch with whether a non-empty token
            // was abandoned; a reply with no echo is accepted.
            if (echoed is not null && echoed != fp)
                return new EgaisPairResult.EchoMismatch(
                    token is { Length: > 0 } && await AbandonAsync(http, baseUrl, token).ConfigureAwait(false));
            if (string.IsNullOrWhiteSpace(token)) return new EgaisPairResult.NetworkError("no token in response");
            var location = TsdJson.Str(reply, "locationId");
            return new EgaisPairResult.Success(new EgaisPairing(host, port, token, fp,
                string.IsNullOrEmpty(location) ? null : location, (_now ?? EgaisRules.NowMs)()));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            // A certificate presented before the failure is reported as a changed fingerprint;
            // otherwise an authentication inner error means no TLS.
            if (presented is not null) return new EgaisPairResult.FingerprintChanged(presented);
            return e.InnerException is AuthenticationException
                ? EgaisPairResult.NoTls.Instance
                : new EgaisPairResult.NetworkError(e.Message);
        }
    }
}

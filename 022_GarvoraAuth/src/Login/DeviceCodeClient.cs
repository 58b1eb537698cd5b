/*
 * Opens a device-code pairing against the brand's API and polls it until it settles, keeping the
 * PKCE verifier and the poll secret on the client. StartAsync sends app details and a challenge
 * derived from a fresh verifier to the start endpoint, maps error statuses to result kinds, and
 * packs the reply together with the verifier into a DeviceCodePairing. ExchangeAsync sends the
 * pairing id, poll secret and verifier to the exchange endpoint and turns the reply's state into a
 * poll outcome. On "tokens" it builds a session and passes it to the adopt delegate before
 * reporting sign-in.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Auth.Session;
using Garvora.Core.Config;
using Garvora.Core.Models;

namespace Garvora.Auth.Login;

/// <summary>
/// The device-code pairing client: start asks the server to open one (PKCE, the verifier
/// stays here), exchange polls it, and a minted sign-in's bearer is adopted through the
/// sessions layer.
/// </summary>
public sealed class DeviceCodeClient : IDeviceCodeApi
{
    readonly AuthHttp http;
    /// <summary>
    /// If this returns false, the exchange reports Failed("wrong_pool") instead of SignedIn.
    /// </summary>
    readonly Func<QrSession, BrandInfo, CancellationToken, Task<bool>> _adopt;

    /// <summary>The real wiring: the bearer is adopted through the sessions layer.</summary>
    public DeviceCodeClient(SessionManager sessions, AuthHttp http)
        : this(http, async (session, brand, ct) =>
        {
            await sessions.SaveQrSessionAsync(session, brand.Circuit, brand.Domain, ct).ConfigureAwait(false);
            // This adopt never refuses, so "wrong_pool" can only come from a delegate given to the
            // other constructor; a failing save propagates as an exception out of ExchangeAsync.
            return true;
        })
    { }

    // The adopt step can be swapped for "accepted" without dragging the whole sessions
    // stack in.
    public DeviceCodeClient(
        AuthHttp http, Func<QrSession, BrandInfo, CancellationToken, Task<bool>> adopt)
    {
        this.http = http;
        _adopt = adopt;
    }

    public async Task<DeviceCodeStartResult> StartAsync(
        BrandInfo brand, DeviceCodeRequest request, CancellationToken ct = default)
    {
        // Only the challenge leaves the client here; the verifier goes into the returned pairing
        // so the exchange can prove it started this pairing.
        var verifier = DeviceCodePkce.NewVerifier();
        var body = new JsonObject
        {
            ["appId"] = request.AppId,
            ["platform"] = request.Platform,
            ["deviceName"] = DeviceName(request.DeviceName),
            ["as"] = new JsonArray(request.As.Select(a => (JsonNode?)a).ToArray()),
            ["codeChallenge"] = DeviceCodePkce.Challenge(verifier),
        };
        // Blank optional fields are left out of the body rather than sent as empty strings.
        if (!string.IsNullOrWhiteSpace(request.InstallId)) body["installId"] = request.InstallId;
        if (!string.IsNullOrWhiteSpace(request.AppVersion)) body["appVersion"] = request.AppVersion;
        if (!string.IsNullOrWhiteSpace(request.Lang)) body["lang"] = request.Lang;

        var r = await http.PostJsonAsync(Url(brand, "start"), body, null, ct, ClientIdentity.Headers()).ConfigureAwait(false);
        var json = r.Json;
        var error = JsonRead.Str(json, "error") ?? "";

        // Order matters: 429 is checked first, then 404/405/422 as Unavailable, then any other
        // non-success as Failed. The server's error text is used when present, otherwise e.g.
        // "http_422".
        if (r.Status == 429) return new DeviceCodeStartResult.RateLimited(RetryAfter(r));
        if (r.Status is 404 or 405 or 422) return new DeviceCodeStartResult.Unavailable(error.Length > 0 ? error : $"http_{r.Status}");
        if (!r.IsSuccess) return new DeviceCodeStartResult.Failed(r.Status, error.Length > 0 ? error : $"http_{r.Status}");

        var pairingId = JsonRead.NonBlank(json, "pairingId");
        var userCode = JsonRead.NonBlank(json, "userCode");
        var pollSecret = JsonRead.NonBlank(json, "pollSecret");
        var verificationUri = JsonRead.NonBlank(json, "verificationUri");
        var verificationUriComplete = JsonRead.NonBlank(json, "verificationUriComplete");
        // A success status with any required field missing or blank still yields Failed, carrying
        // that success status with "invalid_response".
        if (pairingId == null || userCode == null || pollSecret == null || verificationUri == null || verificationUriComplete == null)
            return new DeviceCodeStartResult.Failed(r.Status, "invalid_response");

        // A missing expiresIn becomes 600 and a value of 0 becomes 1. A parseable server expiresAt
        // wins; otherwise the expiry is the client clock plus expiresIn.
        var expiresIn = Math.Max(1, Int(json, "expiresIn") ?? 600);
        var expiresAt = DateTimeOffset.TryParse(JsonRead.Str(json, "expiresAt"), out var at)
            ? at
            : http.Clock.Now.AddSeconds(expiresIn);

        // The server's display code, interval (default 5, at least 1) and "as" list are used when
        // present, else the local formatting and the request's list.
        return new DeviceCodeStartResult.Started(new DeviceCodePairing(
            brand,
            pairingId,
            userCode,
            JsonRead.NonBlank(json, "userCodeDisplay") ?? UserCode.Display(userCode),
            verificationUri,
            verificationUriComplete,
            Math.Max(1, Int(json, "interval") ?? 5),
            expiresIn,
            expiresAt,
            JsonRead.Strings(json, "as") ?? request.As,
            pollSecret,
            verifier));
    }

    public async Task<DeviceCodePoll> ExchangeAsync(DeviceCodePairing pairing, CancellationToken ct = default)
    {
        // A pairing lacking its poll secret or verifier cannot be exchanged, so it is reported as
        // Expired without any request.
        if (pairing.PollSecret is not { } pollSecret || pairing.CodeVerifier is not { } verifier)
            return new DeviceCodePoll.Expired();

        var body = new JsonObject
        {
            ["pairingId"] = pairing.PairingId,
            ["pollSecret"] = pollSecret,
            ["codeVerifier"] = verifier,
        };

        var r = await http.PostJsonAsync(Url(pairing.Brand, "exchange"), body, null, ct, ClientIdentity.Headers()).ConfigureAwait(false);
        var json = r.Json;
        var state = JsonRead.Str(json, "state");

        if (r.Status == 429)
        {
            // With no interval in the body, the current one is doubled, e.g. 5 becomes 10.
            if (state == "slow_down") return new DeviceCodePoll.SlowDown(Int(json, "interval") ?? pairing.Interval * 2);
            return new DeviceCodePoll.RateLimited(RetryAfter(r));
        }
        if (r.Status == 404) return new DeviceCodePoll.NotFound();
        if (!r.IsSuccess) return new DeviceCodePoll.Failed(JsonRead.Str(json, "error") ?? $"http_{r.Status}");

        switch (state)
        {
            case "pending": return new DeviceCodePoll.Pending(Int(json, "interval") ?? pairing.Interval);
            // Denied and expired are terminal, so the pairing is forgotten; pending leaves it
            // intact for the next poll.
            case "denied": { pairing.Forget(); return new DeviceCodePoll.Denied(); }
            case "expired": { pairing.Forget(); return new DeviceCodePoll.Expired(); }
            case "tokens":
            {
                // Stop polling FIRST: the bearer must not travel again.
                pairing.Forget();
                // Forget has already run, so even a malformed envelope leaves this pairing
                // finished.
                var session = QrAuthRepository.SessionFrom(json, out var reason);
                if (session == null) return new DeviceCodePoll.Failed(reason ?? "invalid_response");

                // Device-staff pins the kiosk to the pool's target page, NOT owner-gated:
                // the pairing's identity is the authority.
                var deviceStaff = JsonRead.Str(json, "identity") == "device-staff";
                if (deviceStaff)
                {
                    // ??= keeps a target page that SessionFrom already set; the body's targetPage
                    // only fills a gap.
                    session.TargetPage ??= JsonRead.NonBlank(json, "targetPage");
                    session.RestrictNavigation = true;
                }

                if (!await _adopt(session, pairing.Brand, ct).ConfigureAwait(false))
                    return new DeviceCodePoll.Failed("wrong_pool");

                // For device-staff, each identity field may be null when absent or blank.
                return new DeviceCodePoll.SignedIn(deviceStaff
                    ? new DeviceCodeIdentity(true,
                        JsonRead.NonBlank(json, "ownerId"),
                        JsonRead.NonBlank(json, "locationId"),
                        JsonRead.NonBlank(json, "role"),
                        JsonRead.NonBlank(json, "targetPage"))
                    : DeviceCodeIdentity.Self);
            }
            default: return new DeviceCodePoll.Failed("unknown_state");
        }
    }

    /// <summary>
    /// TrimEnd avoids a double slash: a base ending in "/v1/" with op "start" gives
    /// "/v1/auth/device-code/start".
    /// </summary>
    static string Url(BrandInfo brand, string op) => brand.ApiBase.TrimEnd('/') + "/auth/device-code/" + op;

    /// <summary>
    /// deviceName with control characters stripped and trimmed. Empty falls back to
    /// "Windows PC"; length capped at 64 characters.
    /// </summary>
    internal static string DeviceName(string raw)
    {
        // Control characters are removed before trimming, so "\tDesk\n" becomes "Desk", and null
        // is treated as empty.
        var s = new string((raw ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (s.Length == 0) s = "Windows PC";
        return s.Length > 64 ? s[..64] : s;
    }

    /// <summary>
    /// Only a JSON value readable as an int counts; a missing key, a null object or any other node
    /// yields null, so the caller's default applies.
    /// </summary>
    static int? Int(JsonObject? o, string key) =>
        o is not null && o.TryGetPropertyValue(key, out var n) && n is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;

    /// <summary>The HTTP <c>Retry-After</c> header, delta-seconds form only.</summary>
    static TimeSpan? RetryAfter(AuthReply r) =>
        r.Headers.TryGetValue("Retry-After", out var v) && int.TryParse(v, out var s) && s > 0
            ? TimeSpan.FromSeconds(s) : null;
}

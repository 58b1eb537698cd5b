using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// Admin HTTP client for the four autonomy cloud endpoints —
/// the transport sibling of the shared <see cref="IStationCloud"/> seam.
/// The <see cref="HttpClient"/> must carry the hardened pinned
/// certificate-validation callback (ADR 0007) — validation is NOT
/// disabled. The API base delegate resolves the active API origin per
/// call (anon pool discipline) to <c>{origin}/admin/storage/autonomy/*</c>;
/// the ID token delegate supplies the Firebase ID token for
/// <see cref="RegisterChallengeAsync"/> / <see cref="RegisterAsync"/> (Bearer), or null when signed out
/// (authenticated calls then fail with <c>401 no_session</c>). <see cref="ServerTimeSec"/>
/// tracks the <c>Date</c> header of every response. Device lean: the
/// <see cref="RegisterAsync"/> and <see cref="StationRefreshAsync"/> bodies
/// carry the native <see cref="StationClientInfo"/> snapshot when one is
/// available; <see cref="RegisterChallengeAsync"/> carries none.
/// <c>generateId</c> (no-station, the
/// only consumer) is omitted — the platform owner App Config mint path now
/// lives outside Garvora.
/// </summary>
public sealed class StationCloudClient : IStationCloud
{
    private readonly HttpClient _http;
    private readonly Func<ValueTask<string?>> _apiBase;
    private readonly Func<Task<string?>>? _idToken;
    // Injectable for tests (the native hardware-info behavior itself is
    // Core-tested in ClientInfoTests).
    private readonly Func<JsonObject?> _client;
    private long _serverTimeSec;

    /// <param name="idToken">Firebase ID token for the authenticated
    /// commands, or null when no session (then they fail 401 no_session).</param>
    public StationCloudClient(HttpClient http, Func<ValueTask<string?>> apiBase,
        Func<Task<string?>>? idToken = null, Func<JsonObject?>? client = null)
    {
        _http = http;
        _apiBase = apiBase;
        _idToken = idToken;
        // Defaults to the native snapshot provider when none is injected, so _client is never
        // null.
        _client = client ?? StationClientInfo.Current;
    }

    /// <summary>Last committed server Date (unix s), 0 before the first.</summary>
    public long ServerTimeSec => Interlocked.Read(ref _serverTimeSec);

    public async Task<StationRegisterChallenge> RegisterChallengeAsync(
        string locationId, string installationId, CancellationToken ct = default)
    {
        JsonObject o = await PostAsync(
            "challenge",
            new JsonObject
            {
                ["purpose"] = "register",
                ["locationId"] = locationId,
                ["installationId"] = installationId,
            },
            auth: true,
            ct).ConfigureAwait(false);
        // A missing exp becomes 0 and a missing brand becomes an empty string; only challenge and
        // ownerId are required.
        return new StationRegisterChallenge(
            JsonText.Str(o, "challenge") ?? throw Bad(),
            LanJson.LanLong(o, "exp") ?? 0,
            JsonText.Str(o, "ownerId") ?? throw Bad(),
            JsonText.Str(o, "brand") ?? "");
    }

    public async Task<StationDocs> RegisterAsync(
        string pop, string label, string role,
        CancellationToken ct = default)
    {
        var body = new JsonObject { ["pop"] = pop, ["role"] = role };
        // An empty label leaves the key out entirely rather than sending an empty string.
        if (!string.IsNullOrEmpty(label))
            body["label"] = label;
        // Native device lean ("absent, not null" — key omitted at null).
        JsonObject? snap = _client();
        // The client key is added only when a snapshot exists, so the body never carries a JSON
        // null.
        if (snap is not null)
            body["client"] = snap;
        JsonObject o = await PostAsync("register", body, auth: true, ct).ConfigureAwait(false);
        return Docs(o);
    }

    public async Task<string> StationChallengeAsync(
        string brand, string ownerId, string locationId, string installationId,
        CancellationToken ct = default)
    {
        JsonObject o = await PostAsync(
            "station/challenge",
            new JsonObject
            {
                ["brand"] = brand,
                ["ownerId"] = ownerId,
                ["locationId"] = locationId,
                ["installationId"] = installationId,
            },
            auth: false,
            ct).ConfigureAwait(false);
        // The station challenge is unauthenticated (auth: false); proof of possession comes from
        // the signed pop sent later to refresh.
        return JsonText.Str(o, "challenge") ?? throw Bad();
    }

    public async Task<StationDocs> StationRefreshAsync(
        string pop, CancellationToken ct = default)
    {
        var body = new JsonObject { ["pop"] = pop };
        // Native device lean (omitted off-device) — the teardown refresh.
        JsonObject? snap = _client();
        if (snap is not null)
            body["client"] = snap;
        // Refresh is authenticated only by the pop; no ID token is needed, so it works while
        // signed out.
        JsonObject o = await PostAsync("station/refresh", body, auth: false, ct).ConfigureAwait(false);
        return Docs(o);
    }

    private static StationDocs Docs(JsonObject o)
    {
        // A missing revocations array yields an empty list. Non-string entries are dropped
        // silently instead of failing the whole response.
        var rev = (o["revocations"] as JsonArray ?? new JsonArray())
            .OfType<JsonValue>()
            .Where(v => v.GetValueKind() == System.Text.Json.JsonValueKind.String)
            .Select(v => v.GetValue<string>())
            .ToList();
        StationKitchenDocs? kitchen = null;
        if (o["kitchen"] is JsonObject ko)
        {
            string? roster = JsonText.Str(ko, "roster");
            // Kitchen docs are produced only with a non-empty roster; a kitchen object without one
            // is treated the same as no kitchen at all.
            if (roster is { Length: > 0 })
            {
                var pins = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (JsonObject pin in (ko["pins"] as JsonArray ?? new JsonArray())
                             .OfType<JsonObject>())
                {
                    string? sub = JsonText.Str(pin, "sub");
                    string? entryPoint = JsonText.Str(pin, "pin");
                    // Entries without a sub or pin are skipped. For a duplicate sub the last entry
                    // wins, and an empty pin string is still kept.
                    if (sub is { Length: > 0 } && entryPoint is not null)
                        pins[sub] = entryPoint;
                }
                kitchen = new StationKitchenDocs(roster, pins);
            }
        }
        // Certificate and trust are required; role defaults to "pos", and the version and epoch
        // default to 0 when absent.
        return new StationDocs(
            JsonText.Str(o, "certificate") ?? throw Bad(),
            JsonText.Str(o, "trust") ?? throw Bad(),
            rev,
            LanJson.LanLong(o, "revocationsVersion") ?? 0,
            LanJson.LanLong(o, "deviceEpoch") ?? 0,
            JsonText.Str(o, "role") ?? "pos",
            kitchen);
    }

    /// <summary>
    /// Status 200 marks a transport success whose body lacked a required field, which separates it
    /// from HTTP-level failures.
    /// </summary>
    private static StationCloudException Bad() => new(200, "bad_response");

    private async Task<JsonObject> PostAsync(
        string sub, JsonObject body, bool auth, CancellationToken ct)
    {
        // Resolved on every call, so a change of active origin takes effect on the next request. A
        // trailing slash is trimmed so the path joins cleanly; a null origin fails before any
        // request is built.
        string? origin = (await _apiBase().ConfigureAwait(false))?.TrimEnd('/')
            ?? throw new StationCloudException(0, "no_api_base");
        string url = origin + "/admin/storage/autonomy/" + sub;
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (auth)
        {
            // An absent token delegate and an empty token are both treated as no session, so an
            // authenticated call never goes out without a Bearer header.
            string? idToken = _idToken is null ? null : await _idToken().ConfigureAwait(false);
            if (string.IsNullOrEmpty(idToken))
                throw new StationCloudException(401, "no_session");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        }
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            throw new IOException("network: " + e.Message, e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new IOException("timeout", e);
        }
        using (resp)
        {
            // Server time is taken from every response with a Date header, error statuses
            // included, before the status is checked. The last response to arrive wins the
            // exchange, not the latest Date.
            if (resp.Headers.Date is { } date)
                Interlocked.Exchange(ref _serverTimeSec, date.ToUnixTimeSeconds());
            string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The body is parsed before the status check so an error response can supply its
            // "error" code; an unparseable error body falls back to "http_<status>".
            JsonObject? o = LanJson.Parse(Encoding.UTF8.GetBytes(text));
            if (!resp.IsSuccessStatusCode)
                throw new StationCloudException(
                    (int)resp.StatusCode, (o is null ? null : JsonText.Str(o, "error")) ?? $"http_{(int)resp.StatusCode}");
            // A success status with no JSON object body is reported as 200 bad_response.
            return o ?? throw Bad();
        }
    }
}

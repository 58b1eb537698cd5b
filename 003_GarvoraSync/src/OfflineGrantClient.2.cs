/*
 * Gets signed offline authorization grants from the backend, verifies them against a merged key
 * set, and caches them through IOfflineGrantStore so that dangerous operations can be gated while
 * offline. FetchAsync posts the request and passes the parsed response to AcceptAsync. AcceptAsync
 * verifies the grant, retries once after RefreshKeysAsync on an unknown key id, and saves a
 * StoredGrant. The read paths (NeedsRefresh, CapabilityFor, TokenFor, LanKeys) each reload and
 * reparse the stored JSON through Stored(), so the store is the only state they share. Session,
 * parse and network failures mostly come back as null or a no_grant capability.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Session;

namespace Garvora.Sync;

/// <summary>
/// 「オフライン認可グラント」の取得〜キャッシュ〜危険操作ゲート。
/// オンラインの時にサーバから署名付きグラントを取得し、検証して端末に保存する。
/// オフライン中は端末にキャッシュしたグラントで危険操作の可否を判定する。
/// 端末単体で判定できない時はネットワーク必須側に倒れる(安全側)。
///
/// `OnRevoked` は、以前のグラントより権限が狭まった時と、サーバに拒否(HTTP 403)された時に呼ぶ。
/// </summary>
public sealed class OfflineGrantClient
{
    /// <summary>
    /// Built-in JWKS parsed by Keys() on every call. Its entries win over stored JWKS entries with
    /// the same kid.
    /// </summary>
    private const string PinnedJwks =
        "{\n  \"keys\": [\n    {\n      \"kty\": \"OKP\",\n      \"crv\": \"Ed25519\",\n      \"kid\": \"aws-2026-09-a\",\n      \"x\": \"0tPnII1LpKJ-iRuqBz-XBVbhORpb_Iifh0u6e52uW7c\",\n      \"use\": \"sig\",\n      \"alg\": \"EdDSA\"\n    },\n    {\n      \"kty\": \"OKP\",\n      \"crv\": \"Ed25519\",\n      \"kid\": \"yc-2026-09-a\",\n      \"x\": \"tILBrlhjevPWUNxP1qS9vJc1G3qMI_8Ro3fwqpL3bqk\",\n      \"use\": \"sig\",\n      \"alg\": \"EdDSA\"\n    }\n  ]\n}";

    /// <summary>
    /// Created on first use and only when no client is injected. When its 15-second timeout fires,
    /// the request is cancelled while the caller's token is not, and IsNetwork treats that as a
    /// network failure.
    /// </summary>
    private static readonly Lazy<HttpClient> DefaultHttp =
        new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(15) });

    private readonly IOfflineGrantStore _store;
    private readonly Func<ValueTask<string?>> _apiBase;
    private readonly Func<ValueTask<string?>> _idToken;
    private readonly Func<string> _installationId;
    private readonly HttpClient _http;
    /// <summary>
    /// Wall-clock Unix seconds, passed to verification and to Decide for iat/exp-based checks.
    /// </summary>
    private readonly Func<long> _nowSeconds;
    /// <summary>
    /// Monotonic milliseconds, Environment.TickCount64 by default. The value at save time is stored
    /// so that CapabilityFor can measure a grant's age without relying on the wall clock.
    /// </summary>
    private readonly Func<long> _elapsedMs;
    private readonly Func<ValueTask>? _onRevoked;

    public OfflineGrantClient(
        IOfflineGrantStore store,
        Func<ValueTask<string?>> apiBase,
        Func<ValueTask<string?>> idToken,
        Func<string> installationId,
        HttpClient? http = null,
        Func<long>? nowSeconds = null,
        Func<long>? elapsedMs = null,
        Func<ValueTask>? onRevoked = null)
    {
        _store = store;
        _apiBase = apiBase;
        _idToken = idToken;
        _installationId = installationId;
        // Every instance without an injected client shares the one lazily created HttpClient.
        _http = http ?? DefaultHttp.Value;
        _nowSeconds = nowSeconds ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        _elapsedMs = elapsedMs ?? (() => Environment.TickCount64);
        _onRevoked = onRevoked;
    }

    /// <summary> セッションの API ベースと ID トークンを使うクライアントを作る。 </summary>
    public static OfflineGrantClient ForSession(
        ISessionProviding sessions,
        IOfflineGrantStore store,
        Func<string> installationId,
        HttpClient? http = null,
        Func<ValueTask>? onRevoked = null)
    {
        // The API base is read from the brand on each call. No clock overrides are passed, so the
        // defaults from the constructor apply.
        return new OfflineGrantClient(
            store,
            () => ValueTask.FromResult<string?>(sessions.Brand.ApiBase),
            async () =>
            {
                try
                {
                    // Uses the default cancellation token. Any failure becomes null, which makes
                    // FetchAsync return null without sending a request.
                    return await sessions.CurrentIdTokenAsync(default).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return null;
                }
            },
            installationId,
            http,
            null,
            null,
            onRevoked);
    }

    /// <summary> 検証用(公開)鍵。同梱の固定鍵に、端末に保存した JWKS の鍵を足す(固定鍵が優先)。 </summary>
    public IReadOnlyDictionary<string, byte[]> Keys()
    {
        // Copies the pinned keys first with an ordinal kid comparer, so kids that differ only in
        // case stay distinct.
        var keys = new Dictionary<string, byte[]>(OfflineGrant.KeySet(PinnedJwks), StringComparer.Ordinal);

        foreach (var (kid, bytes) in OfflineGrant.KeySet(_store.LoadJwks()))
        {
            // TryAdd skips kids that are already present, so a stored JWKS can add keys but never
            // replace a pinned one.
            keys.TryAdd(kid, bytes);
        }

        return keys;
    }

    /// <summary> 端末の JWKS を最新化する(ベストエフォート)。 </summary>
    public async Task RefreshKeysAsync(CancellationToken ct = default)
    {
        // BaseAsync returns null when the base is missing or its provider throws, and the refresh
        // then does nothing.
        var b = await BaseAsync().ConfigureAwait(false);
        if (b is null)
        {
            return;
        }

        try
        {
            // The key fetch sends no Authorization header, unlike the grant request.
            using var resp = await _http.GetAsync($"{b}/admin/storage/grant-keys", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // A non-success status leaves the previously cached JWKS as it is.
                return;
            }

            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Cache only a response that parses to a non-empty key set.
            if (OfflineGrant.KeySet(body).Count > 0)
            {
                // Replaces the whole stored JWKS, but Keys() still merges it under the pinned set.
                _store.SaveJwks(body);
            }
        }
        catch (Exception e) when (IsNetwork(e, ct))
        {
        }
    }

    /// <summary>
    /// グラント発行(`POST {base}/admin/storage/grant`)を呼び、検証して保存する。
    /// 成功なら検証済みの内容を返す。オフライン等で取得できない時は null
    /// (呼び出し側は端末にキャッシュしたグラントで判定へ進む)。
    /// HTTP 403 で拒否された時は保存済みのグラントを消して `OnRevoked` を呼ぶ。
    /// </summary>
    public async Task<OfflineGrant.Claims?> FetchAsync(string surface, string? locationId = null, CancellationToken ct = default)
    {
        // Token retrieval is wrapped separately so that a throwing provider is reported as "cannot
        // fetch" (null) rather than propagating.
        string? token;
        try
        {
            token = await _idToken().ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }

        var b = await BaseAsync().ConfigureAwait(false);
        if (token is null || b is null)
        {
            return null;
        }

        var inst = _installationId();
        var request = new JsonObject
        {
            ["installationId"] = inst,
            ["surface"] = surface,
        };
        // Null or empty locationId is not sent. ParseLan then rejects any lan bundle, so such a
        // grant is stored without LAN keys.
        if (!string.IsNullOrEmpty(locationId))
        {
            request["locationId"] = locationId;
        }

        HttpStatusCode status;
        string? body;
        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Post, $"{b}/admin/storage/grant")
            {
                Content = new StringContent(request.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            status = resp.StatusCode;
            // The body is read before the status is checked so that the status handling below can
            // run outside the try block.
            body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (IsNetwork(e, ct))
        {
            return null;
        }

        // A 403 clears the cached grant before the callback runs, so the callback already sees an
        // empty store.
        if (status == HttpStatusCode.Forbidden)
        {
            // The backend refused this installation: drop the cached grant.
            Clear();
            if (_onRevoked is not null)
            {
                await _onRevoked().ConfigureAwait(false);
            }

            return null;
        }

        // Other non-2xx statuses, such as 401 or 500, return null and leave the cached grant
        // untouched.
        if ((int)status < 200 || (int)status > 299)
        {
            return null;
        }

        // Returns null when the body is not a JSON object.
        var value = JsonText.ParseObject(body);
        if (value is null)
        {
            return null;
        }

        return await AcceptAsync(value, locationId, inst, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 発行レスポンスを取り込む(検証 → 保存)。テスト容易性のため internal。
    /// `requestedLocation` は `FetchAsync` が送った対象で、
    /// レスポンスの `lan` 束を厳密に照合する(完全一致でなければ捨てる)。
    /// </summary>
    internal async Task<OfflineGrant.Claims?> AcceptAsync(
        JsonObject resp,
        string? requestedLocation,
        string inst,
        CancellationToken ct = default)
    {
        // A response without a string "grant" is ignored and nothing is stored.
        var grant = JsonText.Str(resp, "grant");
        if (grant is null)
        {
            return null;
        }

        // The issuer is taken from the response's claims; Verify checks it against the token.
        var iss = JsonText.Str(resp["claims"] as JsonObject, "iss") == "garvora:yc" ? "garvora:yc" : "garvora:aws";
        // Owner and subject are passed as null here; the installation id and current time are
        // supplied. The owner and subject stored below come from the verified claims.
        var expect = new OfflineGrant.Expect(iss, null, null, inst, _nowSeconds());
        var result = OfflineGrant.Verify(grant, Keys(), expect);
        // Only the unknown_kid rejection triggers a key refresh, with one re-verification and a
        // fresh timestamp. Any other rejection returns null straight away.
        if (result is OfflineGrant.VerifyResult.Rejected { Code: "unknown_kid" })
        {
            await RefreshKeysAsync(ct).ConfigureAwait(false);
            result = OfflineGrant.Verify(grant, Keys(), expect with { Now = _nowSeconds() });
        }

        if (result is not OfflineGrant.VerifyResult.Valid valid)
        {
            return null;
        }

        var claims = valid.Claims;

        // Falls back to 900 seconds when dangerFreshSeconds is missing, not an integer, zero or
        // negative. For example, 0 becomes 900 and 1200 is kept.
        long freshSeconds = 900;
        if (OfflineGrant.IntegerOf(resp["dangerFreshSeconds"]) is long fresh && fresh > 0)
        {
            freshSeconds = fresh;
        }

        OfflineGrant.Claims? previous = null;
        // The previous grant is read and verified before it is overwritten, with only its issuer
        // given as an expectation. This gives NarrowedBy something to compare against.
        var old = Stored();
        if (old is not null
            && OfflineGrant.Verify(old.Token, Keys(), new OfflineGrant.Expect(old.Iss, null, null, null, null))
                is OfflineGrant.VerifyResult.Valid prior)
        {
            previous = prior.Claims;
        }

        // ObtainedElapsedMs stamps the monotonic clock at save time. The LAN bundle is kept only
        // if it matches the requested location.
        var stored = new StoredGrant(
            grant,
            iss,
            claims.OwnerId,
            claims.Sub,
            inst,
            freshSeconds,
            _elapsedMs(),
            ParseLan(resp, requestedLocation));
        // Saving happens before the narrowing callback, so the callback observes the new grant.
        _store.SaveGrant(stored.ToJson());

        // The callback fires only when a previous grant verified and the new claims are narrower.
        // The first grant never fires it.
        if (previous is not null && previous.NarrowedBy(claims) && _onRevoked is not null)
        {
            await _onRevoked().ConfigureAwait(false);
        }

        return claims;
    }

    /// <summary> 保存済みグラントが無い・検証できない・鮮度の半分を過ぎた・失効まで 30 分未満なら true。 </summary>
    public bool NeedsRefresh()
    {
        var stored = Stored();
        // An absent or unverifiable stored grant always needs a refresh.
        if (stored is null
            || OfflineGrant.Verify(stored.Token, Keys(), new OfflineGrant.Expect(stored.Iss, null, null, null, null))
                is not OfflineGrant.VerifyResult.Valid valid)
        {
            return true;
        }

        var now = _nowSeconds();
        // Uses integer halving. With FreshSeconds 900 and Iat 1000, now 1451 gives 451 > 450, so
        // true. Independently, Exp less than 1800 seconds ahead also gives true.
        return now - valid.Claims.Iat > stored.FreshSeconds / 2 || valid.Claims.Exp - now < 1800;
    }

    /// <summary>
    /// 保存済みグラントで危険操作の可否を判定する。所有者/本人が一致しない、
    /// または検証できなければ `no_grant`(ネットワーク必須)。
    /// </summary>
    public OfflineGrantClient.Capability CapabilityFor(OfflineGrant.Need need, string? ownerId, string? sub)
    {
        var stored = Stored();
        // Cheap string comparison against the stored owner and subject comes first. A mismatch,
        // including a null argument against a stored value, gives no_grant.
        if (stored == null || stored.OwnerId != ownerId || stored.Sub != sub)
        {
            return new Capability(false, "no_grant");
        }

        // Full verification here also checks owner, subject and this installation's id against the
        // token itself.
        if (OfflineGrant.Verify(stored.Token, Keys(), new OfflineGrant.Expect(stored.Iss, ownerId, sub, _installationId(), null))
            is not OfflineGrant.VerifyResult.Valid valid)
        {
            return new Capability(false, "no_grant");
        }

        var elapsed = _elapsedMs();
        // Whole seconds since the grant was saved. For example, obtained at 10,000 ms and now
        // 75,500 ms gives 65. If the tick count is lower than the saved value, as after a restart
        // of the tick source, -1 is passed instead.
        var elapsedSeconds = elapsed >= stored.ObtainedElapsedMs ? (elapsed - stored.ObtainedElapsedMs) / 1000 : -1;
        // Decide receives both clocks and the stored freshness window, and its code is returned as
        // it is.
        var decision = OfflineGrant.Decide(valid.Claims, need, _nowSeconds(), elapsedSeconds, stored.FreshSeconds);
        return new Capability(decision.Allowed, decision.Code);
    }

    /// <summary>
    /// Returns the raw stored token without verifying it or matching owner or subject.
    /// </summary>
    public string? CurrentToken() => Stored()?.Token;

    /// <summary>
    /// Matches owner and subject only against the stored fields. The token is not re-verified.
    /// </summary>
    public string? TokenFor(string? ownerId, string? sub)
    {
        var stored = Stored();
        if (stored is null || stored.OwnerId != ownerId || stored.Sub != sub)
        {
            return null;
        }

        return stored.Token;
    }

    public string? CurrentIssuer() => Stored()?.Iss;

    /// <summary> 所有者/本人/対象が一致し、鍵が一つ以上ある時だけ LAN 鍵束を返す。 </summary>
    public LanGrantKeys? LanKeys(string? ownerId, string? sub, string? locationId)
    {
        var stored = Stored();
        if (stored is null || stored.OwnerId != ownerId || stored.Sub != sub)
        {
            return null;
        }

        var lan = stored.Lan;
        // The stored LAN bundle must be for exactly the requested location.
        if (lan is null || lan.LocationId != locationId)
        {
            return null;
        }

        // Parse keeps a bundle even when every key was filtered out, so an empty key list is
        // rejected here.
        if (lan.Keys.Count == 0)
        {
            return null;
        }

        // Issuer and owner are filled in from the stored grant because the stored bundle carries
        // empty strings for them.
        return new LanGrantKeys(stored.Iss, stored.OwnerId, lan.LocationId, lan.Keys);
    }

    public void Clear()
    {
        _store.ClearGrant();
    }

    /// <summary>
    /// レスポンスの LAN 鍵束を読む。版が 1 で、対象が要求した locationId と完全一致し、
    /// 32 バイトの鍵が一つ以上ある時だけ返す。
    /// </summary>
    internal static LanGrantKeys? ParseLan(JsonObject resp, string? requested)
    {
        if (resp["lan"] is not JsonObject lan)
        {
            return null;
        }

        // The version must parse as integer 1. Any other value, a missing "v" or a non-integer
        // rejects the whole bundle.
        if (OfflineGrant.IntegerOf(lan["v"]) is not 1)
        {
            return null;
        }

        var locationId = JsonText.Str(lan, "locationId");
        // Both sides must be non-empty and equal by ordinal comparison. A missing requested
        // location rejects the bundle.
        if (locationId is null || string.IsNullOrEmpty(requested) || locationId != requested)
        {
            return null;
        }

        var keys = new List<LanGrantKeys.Key>();
        if (lan["keys"] is JsonArray array)
        {
            foreach (var node in array)
            {
                if (node is not JsonObject item)
                {
                    continue;
                }

                // Entries missing id or day are skipped one by one rather than discarding the
                // bundle.
                var id = JsonText.Str(item, "id");
                if (id is null)
                {
                    continue;
                }

                var day = JsonText.Str(item, "day");
                if (day is null)
                {
                    continue;
                }

                // A missing key decodes from the empty string and fails the 32-byte check.
                var bytes = OfflineGrant.DecodeBase64Url(JsonText.Str(item, "key") ?? "");
                if (bytes is not null && bytes.Length == 32)
                {
                    keys.Add(new LanGrantKeys.Key(id, day, bytes));
                }
            }
        }

        if (keys.Count == 0)
        {
            return null;
        }

        // Issuer and owner are left empty here; LanKeys fills them from the stored grant when the
        // keys are handed out.
        return new LanGrantKeys("", "", locationId, keys);
    }

    private async ValueTask<string?> BaseAsync()
    {
        try
        {
            // Trims trailing slashes so that the "/admin/..." paths do not get a doubled slash.
            return (await _apiBase().ConfigureAwait(false))?.TrimEnd('/');
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Counts a cancellation as a network error only when the caller did not request it. A
    /// caller-requested cancellation propagates.
    /// </summary>
    private static bool IsNetwork(Exception e, CancellationToken ct) =>
        e is HttpRequestException or IOException
        || (e is OperationCanceledException && !ct.IsCancellationRequested);

    private StoredGrant? Stored()
    {
        try
        {
            // Any exception from loading or parsing is treated the same as having no stored grant.
            return StoredGrant.Parse(_store.LoadGrant());
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Allowed/Code result handed to callers; Code is "no_grant" or whatever Decide returns.
    /// </summary>
    public sealed record Capability(bool Allowed, string Code);

    /// <summary>
    /// Persisted form of an accepted grant, with the monotonic save time and optional LAN keys.
    /// </summary>
    internal sealed record StoredGrant(
        string Token,
        string Iss,
        string OwnerId,
        string Sub,
        string InstallationId,
        long FreshSeconds,
        long ObtainedElapsedMs,
        LanGrantKeys? Lan)
    {
        /// <summary>
        /// The lan version is not written. Parse does not require it, so a saved bundle reads back.
        /// </summary>
        public string ToJson()
        {
            var obj = new JsonObject
            {
                ["token"] = Token,
                ["iss"] = Iss,
                ["ownerId"] = OwnerId,
                ["sub"] = Sub,
                ["installationId"] = InstallationId,
                ["freshSeconds"] = FreshSeconds,
                ["obtainedElapsedMs"] = ObtainedElapsedMs,
            };

            var lan = Lan;
            if (lan is not null)
            {
                var keys = new JsonArray();
                foreach (var key in lan.Keys)
                {
                    keys.Add(new JsonObject
                    {
                        ["id"] = key.Id,
                        ["day"] = key.Day,
                        ["key"] = Base64Url.Encode(key.Bytes),
                    });
                }

                obj["lan"] = new JsonObject
                {
                    ["locationId"] = lan.LocationId,
                    ["keys"] = keys,
                };
            }

            return obj.ToJsonString();
        }

        /// <summary>
        /// Only the token is required. Missing text fields become "", freshSeconds becomes 900 and
        /// obtainedElapsedMs becomes 0.
        /// </summary>
        public static StoredGrant? Parse(string? json)
        {
            var obj = JsonText.ParseObject(json);
            if (obj is null)
            {
                return null;
            }

            var token = JsonText.Str(obj, "token");
            if (token is null)
            {
                return null;
            }

            LanGrantKeys? lan = null;
            if (obj["lan"] is JsonObject lanObj)
            {
                var locationId = JsonText.Str(lanObj, "locationId");
                if (locationId is not null)
                {
                    var keys = new List<LanGrantKeys.Key>();
                    if (lanObj["keys"] is JsonArray array)
                    {
                        foreach (var node in array)
                        {
                            if (node is not JsonObject item)
                            {
                                continue;
                            }

                            var id = JsonText.Str(item, "id");
                            if (id is null)
                            {
                                continue;
                            }

                            var day = JsonText.Str(item, "day");
                            if (day is null)
                            {
                                continue;
                            }

                            var bytes = OfflineGrant.DecodeBase64Url(JsonText.Str(item, "key") ?? "");
                            if (bytes is not null && bytes.Length == 32)
                            {
                                keys.Add(new LanGrantKeys.Key(id, day, bytes));
                            }
                        }
                    }

                    // Kept even with no usable keys; LanKeys rejects an empty list later.
                    lan = new LanGrantKeys("", "", locationId, keys);
                }
            }

            return new StoredGrant(
                token,
                JsonText.Str(obj, "iss") ?? "",
                JsonText.Str(obj, "ownerId") ?? "",
                JsonText.Str(obj, "sub") ?? "",
                JsonText.Str(obj, "installationId") ?? "",
                Long(obj["freshSeconds"]) ?? 900,
                Long(obj["obtainedElapsedMs"]) ?? 0,
                lan);
        }

        /// <summary>
        /// Shares the integer parsing rules used for the response fields.
        /// </summary>
        private static long? Long(JsonNode? n) => OfflineGrant.IntegerOf(n);
    }
}

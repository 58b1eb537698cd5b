using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Session;

namespace Garvora.Sync;

/// <summary>
/// 에이전트의 오프라인 권한(grant) 클라이언트 — 서버에서 grant를 등록해 받고, 서명을 검증해 저장하며,
/// 저장본으로 기능 허용 여부를 판정한다.
/// <para>검증 키는 내장 공개키 묶음에 <c>admin/storage/grant-keys</c>에서 받아 저장한 키를 더한 것이다.
/// 알 수 없는 kid면 키를 한 번 새로 받아 다시 검증한다.</para>
/// <para>서버가 403을 주면 저장본만 지운 뒤 <c>onRevoked</c>로 회수를 알린다. 새 grant가 이전 grant보다
/// 좁아졌을 때도 <c>onRevoked</c>를 부른다.</para>
/// </summary>
public sealed class OfflineGrantClient
{
    /// <summary>온라인 재등록 최대 간격(초, 4시간).</summary>
    public const long MaxOnlineRefreshIntervalSeconds = 4 * 60 * 60;

    // 내장 공개키 묶음(JWKS) — 저장된 키보다 우선한다.
    private const string EmbeddedKeysJson = """
        {
          "keys": [
            {
              "kty": "OKP",
              "crv": "Ed25519",
              "kid": "aws-2026-09-a",
              "x": "0tPnII1LpKJ-iRuqBz-XBVbhORpb_Iifh0u6e52uW7c",
              "use": "sig",
              "alg": "EdDSA"
            },
            {
              "kty": "OKP",
              "crv": "Ed25519",
              "kid": "yc-2026-09-a",
              "x": "tILBrlhjevPWUNxP1qS9vJc1G3qMI_8Ro3fwqpL3bqk",
              "use": "sig",
              "alg": "EdDSA"
            }
          ]
        }
        """;

    private readonly IOfflineGrantStore _store;
    private readonly Func<ValueTask<string?>> _apiBase;
    private readonly Func<ValueTask<string?>> _idToken;
    private readonly Func<string?> _installationId;
    private readonly HttpClient _http;
    private readonly Func<long> _nowSeconds;
    private readonly Func<long> _elapsedMs;
    private readonly Func<ValueTask>? _onRevoked;

    /// <summary>광역 배제(<c>pointNetworkDisabled</c>)가 반영될 때 올린다.</summary>
    public event Action? PointNetworkDisabledReceived;

    public OfflineGrantClient(IOfflineGrantStore store,
        Func<ValueTask<string?>> apiBase,
        Func<ValueTask<string?>> idToken,
        Func<string?> installationId,
        HttpClient? http = null,
        Func<long>? nowSeconds = null,
        Func<long>? elapsedMs = null,
        Func<ValueTask>? onRevoked = null)
    {
        _store = store;
        _apiBase = apiBase;
        _idToken = idToken;
        _installationId = installationId;
        _http = http ?? DefaultHttp.Value;
        _nowSeconds = nowSeconds ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        _elapsedMs = elapsedMs ?? (() => Environment.TickCount64);
        _onRevoked = onRevoked;
    }

    /// <summary>세션의 API 주소와 ID 토큰을 쓰는 클라이언트를 만든다. 토큰 조회가 예외를 내면
    /// 토큰 없음(null)으로 본다.</summary>
    public static OfflineGrantClient ForSession(ISessionProviding sessions, IOfflineGrantStore store,
        Func<string?> installationId, HttpClient? http = null, Func<ValueTask>? onRevoked = null) =>
        new(store, () => ValueTask.FromResult<string?>(sessions.Brand.ApiBase),
            async () =>
            {
                try { return await sessions.CurrentIdTokenAsync().ConfigureAwait(false); }
                catch (Exception) { return null; }
            }, installationId, http, onRevoked: onRevoked);

    /// <summary>검증에 쓰는 공개키 묶음(kid → 32바이트) — 내장 키에 저장된 키를 더한다.</summary>
    public IReadOnlyDictionary<string, byte[]> Keys()
    {
        // Built-in keys go in first, and stored keys are only added with TryAdd. A downloaded key
        // can therefore add new kids but never replace a built-in one.
        var merged = new Dictionary<string, byte[]>(OfflineGrant.KeySet(EmbeddedKeysJson), StringComparer.Ordinal);
        foreach (var (kid, raw) in OfflineGrant.KeySet(_store.LoadJwks()))
            merged.TryAdd(kid, raw);                      // 같은 kid면 내장 키가 우선한다
        return merged;
    }

    /// <summary>서버의 공개키를 받아 저장한다. 네트워크 실패는 예외 없이 넘기고 저장본으로 계속 간다.</summary>
    public async Task RefreshKeysAsync(CancellationToken ct = default)
    {
        var b = await BaseAsync().ConfigureAwait(false);
        if (b is null) return;
        try
        {
            using var resp = await _http.GetAsync($"{b}/admin/storage/grant-keys", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The body is saved only if at least one key parses, so an empty or malformed response
            // does not overwrite the last good key set.
            if (OfflineGrant.KeySet(body).Count > 0) _store.SaveJwks(body);
        }
        catch (Exception e) when (IsNetwork(e, ct)) { }
    }

    /// <summary>grant 등록. 성공하면 검증·저장하고 클레임을 돌려준다. 실패(토큰·주소 없음, 네트워크,
    /// 비정상 응답, 검증 실패)는 null. 403이면 저장본을 지우고 <c>onRevoked</c>를 부른다.</summary>
    public async Task<OfflineGrant.Claims?> FetchAsync(string surface, string? locationId = null, CancellationToken ct = default)
    {
        // 토큰이나 주소가 없으면 등록을 시도하지 않는다.
        string? token;
        // A token lookup that throws counts as no token, and no request is made.
        try { token = await _idToken().ConfigureAwait(false); }
        catch (Exception) { return null; }
        var b = await BaseAsync().ConfigureAwait(false);
        if (token is null || b is null) return null;

        var inst = _installationId();
        var body = new JsonObject { ["installationId"] = inst, ["surface"] = surface };
        // locationId is sent only when non-empty, which matches ParseLan rejecting an empty
        // requested location.
        if (!string.IsNullOrEmpty(locationId)) body["locationId"] = locationId;

        HttpStatusCode code;
        string raw;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{b}/admin/storage/grant")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            code = resp.StatusCode;
            raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (IsNetwork(e, ct)) { return null; }   // 오프라인 — 저장본으로 계속

        // 403 is checked before the generic non-2xx test so that revocation clears the store
        // instead of being treated as an ordinary failure.
        if (code == HttpStatusCode.Forbidden)
        {
            // 회수 — 저장본만 지우고, 나머지 처리는 호출부에 맡긴다.
            Clear();
            if (_onRevoked is not null) await _onRevoked().ConfigureAwait(false);
            return null;
        }
        if ((int)code is < 200 or >= 300) return null;

        var resp2 = JsonText.ParseObject(raw);
        if (resp2 is null) return null;
        return await AcceptAsync(resp2, locationId, inst, ct).ConfigureAwait(false);
    }

    /// <summary>수신 응답을 검증해 수락한다 — 서명 검증, 저장, 좁아짐 판정을 한다.
    /// grant가 없거나 검증 실패면 null.</summary>
    internal async Task<OfflineGrant.Claims?> AcceptAsync(JsonObject resp, string? requestedLocation,
        string inst, CancellationToken ct = default)
    {
        var grant = JsonText.Str(resp, "grant");
        if (grant is null) return null;

        // 서명 검증 — 알 수 없는 kid면 키를 한 번 새로 받고 다시 검증한다
        var iss = JsonText.Str(resp["claims"] as JsonObject, "iss") == "garvora:yc"
            ? "garvora:yc" : "garvora:aws";
        var expect = new OfflineGrant.Expect(iss, null, null, inst, _nowSeconds());
        var v = OfflineGrant.Verify(grant, Keys(), expect);
        // Only one key refresh and re-verify happens per response, so a bad kid costs at most one
        // extra request.
        if (v is OfflineGrant.VerifyResult.Rejected { Code: "unknown_kid" })
        {
            await RefreshKeysAsync(ct).ConfigureAwait(false);
            // Now is re-read because the key refresh may take up to the HTTP timeout, and the
            // first timestamp could be stale by then.
            v = OfflineGrant.Verify(grant, Keys(), expect with { Now = _nowSeconds() });
        }
        if (v is not OfflineGrant.VerifyResult.Valid ok) return null;

        // 신선도(초) — 없거나 0 이하이면 900초.
        long fresh = OfflineGrant.IntegerOf(resp["dangerFreshSeconds"]) is { } d && d > 0
            ? d : 900;

        // The previous claims must be read before SaveGrant below overwrites the store. Otherwise
        // narrowing would be judged against the new grant itself.
        OfflineGrant.Claims? previous = null;
        if (Stored() is { } prevStored
            && OfflineGrant.Verify(prevStored.Token, Keys(), new(prevStored.Iss)) is OfflineGrant.VerifyResult.Valid pv)
            previous = pv.Claims;

        // LAN 채널 키 — 광역 배제면 저장하지 않는다.
        var disabled = LanJson.LanBool(resp, "pointNetworkDisabled") == true;
        // LAN keys are kept only if the response's location matches the one requested (see
        // ParseLan).
        LanGrantKeys? lan = disabled ? null : ParseLan(resp, requestedLocation);
        var stored = new StoredGrant(grant, iss, ok.Claims.OwnerId, ok.Claims.Sub, inst, fresh, _elapsedMs(), lan, disabled);
        _store.SaveGrant(stored.ToJson());

        // The event is raised after the save, so handlers that read the store see the disabled
        // state.
        if (disabled)
            PointNetworkDisabledReceived?.Invoke();

        // 이전 권한보다 좁아졌으면 회수를 알린다.
        if (previous is not null && previous.NarrowedBy(ok.Claims) && _onRevoked is not null)
            await _onRevoked().ConfigureAwait(false);
        return ok.Claims;
    }

    /// <summary>재등록이 필요한가. 저장본이 없거나 검증이 안 되면 true.</summary>
    public bool NeedsRefresh()
    {
        if (Stored() is not { } s || OfflineGrant.Verify(s.Token, Keys(), new(s.Iss)) is not OfflineGrant.VerifyResult.Valid v)
            return true;
        // 신선도의 절반 경과, 최대 간격 경과, 또는 실효 만료까지 30분 미만이면 재등록한다.
        var now = _nowSeconds();
        var asymptote = OfflineGrant.EffectiveExp(v.Claims.Iat, v.Claims.Exp);
        // With FreshSeconds 900, a refresh is due once more than 450 s have passed since iat. It
        // is also due at 14,400 s regardless of freshness, and whenever under 1,800 s remain
        // before the effective expiry.
        return now - v.Claims.Iat > s.FreshSeconds / 2
            || now - v.Claims.Iat >= MaxOnlineRefreshIntervalSeconds
            || asymptote - now < 1800;
    }

    /// <summary>이 기기·계정으로 주어진 필요가 통과되는가 — <see cref="OfflineGrant.Decide"/>에 저장본을 건넨다.
    /// 경과는 부팅 이후 틱으로만 잰다(틱이 뒤로 가면 -1).</summary>
    public Capability CapabilityFor(OfflineGrant.Need need, string ownerId, string sub)
    {
        // The owner/sub mismatch is rejected before any signature work.
        if (Stored() is not { } s || s.OwnerId != ownerId || s.Sub != sub)
            return new Capability(false, "no_grant");
        // This check also binds the token to this installation, which NeedsRefresh's issuer-only
        // check does not.
        if (OfflineGrant.Verify(s.Token, Keys(), new(s.Iss, ownerId, sub, _installationId())) is not OfflineGrant.VerifyResult.Valid v)
            return new Capability(false, "no_grant");

        var now = _elapsedMs();
        // ObtainedElapsedMs is a TickCount64 reading that is persisted, and ticks restart at boot.
        // A grant obtained at 5,000,000 ms and checked at 5,900,000 ms gives 900 s. After a reboot
        // the reading is usually smaller than the stored one, which gives -1 instead of a negative
        // age.
        var elapsed = now >= s.ObtainedElapsedMs ? (now - s.ObtainedElapsedMs) / 1000 : -1;
        var d = OfflineGrant.Decide(v.Claims, need, _nowSeconds(), elapsed, s.FreshSeconds);
        return new Capability(d.Allowed, d.Code);
    }

    /// <summary>저장된 grant 토큰(없으면 null).</summary>
    public string? CurrentToken() => Stored()?.Token;

    /// <summary>(소유자·주관) 조합의 저장본 토큰(없거나 다른 조합이면 null).</summary>
    public string? TokenFor(string ownerId, string sub)
        => Stored() is { } s && s.OwnerId == ownerId && s.Sub == sub ? s.Token : null;

    /// <summary>저장본의 iss(없으면 null).</summary>
    public string? CurrentIssuer() => Stored()?.Iss;

    /// <summary>(소유자·주관)의 현재 권한이 LAN 광역 배제인가. 저장본 없음·불일치 = false.</summary>
    public bool IsPointNetworkDisabled(string ownerId, string sub)
        => Stored() is { } s && s.OwnerId == ownerId && s.Sub == sub && s.PointNetworkDisabled;

    /// <summary>(소유자·주관)의 저장본이 서명 검증을 통과한 클레임. 없거나 검증 실패 = null.</summary>
    public OfflineGrant.Claims? CurrentClaims(string ownerId, string sub)
    {
        if (Stored() is not { } s || s.OwnerId != ownerId || s.Sub != sub) return null;
        return OfflineGrant.Verify(s.Token, Keys(), new(s.Iss, ownerId, sub, _installationId())) is OfflineGrant.VerifyResult.Valid v
            ? v.Claims : null;
    }

    /// <summary>현재 저장본의 실효 권한 만료(절대 초). 없거나 검증 실패 = null.</summary>
    public long? CurrentExpSeconds(string ownerId, string sub)
    {
        var c = CurrentClaims(ownerId, sub);
        return c is null ? null : OfflineGrant.EffectiveExp(c.Iat, c.Exp);
    }

    /// <summary>현재 권한에 주어진 종류의 PII 권한이 있는가. 저장본 없음·불일치 = false.</summary>
    public bool HasPiiRight(string ownerId, string sub, string kind)
        => CurrentClaims(ownerId, sub)?.HasPii(kind) ?? false;

    /// <summary>(소유자·주관)의 저장본 LAN 키. 저장본이 없거나 다른 조합·다른 위치·광역 배제·키 없음이면 null.</summary>
    public LanGrantKeys? LanKeys(string ownerId, string sub, string locationId)
    {
        if (Stored() is not { } s || s.OwnerId != ownerId || s.Sub != sub || s.PointNetworkDisabled) return null;
        if (s.Lan is not { } lan || lan.LocationId != locationId) return null;
        return lan.Keys.Count == 0 ? null : new LanGrantKeys(s.Iss, s.OwnerId, lan.LocationId, lan.Keys);
    }

    /// <summary>광역 배제 상태를 로컬에 반영한다 — 저장된 클레임은 그대로 두고 LAN 키만 제거한다.
    /// 저장본이 없으면 아무것도 하지 않는다. 이미 배제 상태면 저장은 건너뛰되 알림은 올린다.</summary>
    public void MarkPointNetworkDisabled()
    {
        if (Stored() is not { } s) return;
        // The save is skipped only when the grant is already disabled and holds no LAN keys; the
        // event fires either way.
        if (!s.PointNetworkDisabled || s.Lan is not null)
            _store.SaveGrant((s with { Lan = null, PointNetworkDisabled = true }).ToJson());
        PointNetworkDisabledReceived?.Invoke();
    }

    public void Clear() => _store.ClearGrant();

    /// <summary><c>lan</c> 섹션 파싱 — v1만, 요청한 위치와 같은 <c>locationId</c>일 때만, 검증 통과 키만 담는다
    /// (<c>key</c>는 base64url 32바이트). 키가 하나도 없으면 null.</summary>
    internal static LanGrantKeys? ParseLan(JsonObject resp, string? requested)
    {
        if (resp["lan"] is not JsonObject lan
            || OfflineGrant.IntegerOf(lan["v"]) != 1
            || JsonText.Str(lan, "locationId") is not { } loc
            || string.IsNullOrEmpty(requested)
            || loc != requested)          // 위치 키는 그 위치에서만 통한다
            return null;
        var keys = new List<LanGrantKeys.Key>();
        if (lan["keys"] is JsonArray arr)
            foreach (var n in arr)
                if (n is JsonObject o && JsonText.Str(o, "id") is { } kid && JsonText.Str(o, "day") is { } day
                    && OfflineGrant.DecodeBase64Url(JsonText.Str(o, "key") ?? "") is { } raw && raw.Length == 32)
                    keys.Add(new LanGrantKeys.Key(kid, day, raw));
        // Issuer and owner are left empty here; LanKeys fills them in from the stored grant when
        // it hands the keys out.
        return keys.Count == 0 ? null : new LanGrantKeys("", "", loc, keys);
    }

    private async ValueTask<string?> BaseAsync()
    {
        try
        {
            var b = await _apiBase().ConfigureAwait(false);
            // The trailing slash is trimmed because request paths are appended with a leading "/".
            return b?.TrimEnd('/');
        }
        catch (Exception) { return null; }   // 주소 판독 예외는 경계가 삼킨다
    }

    /// <summary>
    /// HttpClient reports its own timeout as OperationCanceledException with the caller's token not
    /// cancelled. Only that case counts as a network failure.
    /// </summary>
    private static bool IsNetwork(Exception e, CancellationToken ct) =>
        e is HttpRequestException || e is IOException
        || (e is OperationCanceledException && !ct.IsCancellationRequested);   // 타임아웃만, 호출부 취소는 전파

    private StoredGrant? Stored()
    {
        // An unreadable or corrupt stored grant is treated the same as having none.
        try { return StoredGrant.Parse(_store.LoadGrant()); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A single client is created lazily and shared by every instance that is not given its own,
    /// with a 15 s timeout.
    /// </summary>
    private static readonly Lazy<HttpClient> DefaultHttp = new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(15) });

    /// <summary>기능 허용 판정 결과.</summary>
    public sealed record Capability(bool Allowed, string Code);

    /// <summary>저장된 권한.</summary>
    internal sealed record StoredGrant(string Token, string Iss, string OwnerId, string Sub,
        string InstallationId, long FreshSeconds, long ObtainedElapsedMs, LanGrantKeys? Lan,
        bool PointNetworkDisabled = false)
    {
        public string ToJson()
        {
            var o = new JsonObject
            {
                ["token"] = Token,
                ["iss"] = Iss,
                ["ownerId"] = OwnerId,
                ["sub"] = Sub,
                ["installationId"] = InstallationId,
                ["freshSeconds"] = FreshSeconds,
                ["obtainedElapsedMs"] = ObtainedElapsedMs,
            };
            if (Lan is { } lan)
            {
                var keys = new JsonArray();
                foreach (var k in lan.Keys)
                    keys.Add(new JsonObject { ["id"] = k.Id, ["day"] = k.Day, ["key"] = Base64Url.Encode(k.Bytes) });
                o["lan"] = new JsonObject { ["locationId"] = lan.LocationId, ["keys"] = keys };
            }
            // The flag is written only when true, because Parse reads a missing flag as false.
            if (PointNetworkDisabled) o["pointNetworkDisabled"] = true;
            return o.ToJsonString();
        }

        public static StoredGrant? Parse(string? json)
        {
            if (JsonText.ParseObject(json) is not { } o || JsonText.Str(o, "token") is not { } token) return null;

            LanGrantKeys? lan = null;
            if (o["lan"] is JsonObject l && JsonText.Str(l, "locationId") is { } loc)
            {
                var keys = new List<LanGrantKeys.Key>();
                if (l["keys"] is JsonArray arr)
                    foreach (var n in arr)
                        if (n is JsonObject k && JsonText.Str(k, "id") is { } id && JsonText.Str(k, "day") is { } day
                            && OfflineGrant.DecodeBase64Url(JsonText.Str(k, "key") ?? "") is { } raw && raw.Length == 32)
                            keys.Add(new LanGrantKeys.Key(id, day, raw));
                // Unlike ParseLan, this keeps a section with zero keys. LanKeys then returns null
                // for it.
                lan = new LanGrantKeys("", "", loc, keys);
            }

            return new StoredGrant(token,
                JsonText.Str(o, "iss") ?? "",
                JsonText.Str(o, "ownerId") ?? "",
                JsonText.Str(o, "sub") ?? "",
                JsonText.Str(o, "installationId") ?? "",
                Long(o["freshSeconds"]) ?? 900,
                Long(o["obtainedElapsedMs"]) ?? 0,
                lan,
                LanJson.LanBool(o, "pointNetworkDisabled") ?? false);
        }

        private static long? Long(JsonNode? n) => OfflineGrant.IntegerOf(n);
    }
}

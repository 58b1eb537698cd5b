/*
 * Fetches AWS session credentials tagged with a tenant by POSTing to /admin/storage/session with
 * the user's ID token. CredentialsAsync lets one caller in at a time and returns a cached result
 * when the actor and tenant match and the refresh time has not passed. Otherwise, unless a
 * cooldown is active and ignoreCooldown is false, RequestAsync calls the broker. If the token or
 * base URL lookup fails, it returns null without a cooldown. Network, HTTP and response-shape
 * failures go through MarkUnavailable, which starts a 10-minute cooldown and logs a warning once
 * until Clear. Expiry comes from the ISO expiration, else expiresIn, else 30 s.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Core.Support;

namespace Garvora.Auth.Aws;

/// <summary>
/// Брокер AWS-сессии с тегом арендатора (<c>GET /admin/storage/session</c>, ADR-1 §4.8).
/// Кэш на срок кредов с запасом BufferMs; холодный кэш — троттл: фейл не бьёт в брокер на каждый
/// upload, это сетевой UnavailableCooldownMs; <c>ignoreCooldown</c> — явный ретрай
/// (применить тег / ручной проверить).
/// </summary>
public sealed class StorageSessionBroker
{
    /// <summary>
    /// Credentials valid for one hour are refreshed after 55 minutes.
    /// </summary>
    internal const long ExpirationBufferMs = 5 * 60 * 1000;   // перезапрашивать за 5 мин до expiration
    internal const long UnavailableCooldownMs = 10 * 60 * 1000; // недоступен → 10 мин без запросов
    /// <summary>
    /// This is both the lifetime used when no expiry is given and the earliest time a refetch can
    /// happen; with expiry one minute away, refresh lands at now + 30 000, not in the past.
    /// </summary>
    internal const long MinCacheMs = 30 * 1000;               // нижняя граница кэша (сбыст «вечного протухания»)

    private readonly Func<CancellationToken, Task<string?>> _apiBase;
    private readonly Func<CancellationToken, Task<string?>> _idToken;
    /// <summary>
    /// Optional; when it is null, a 401 is not retried.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>>? _refreshedIdToken;
    private readonly AuthHttp _http;
    private readonly ICoreLog _log;

    /// <summary>
    /// Holds a single entry; a successful request for another actor or tenant replaces it.
    /// </summary>
    private Cached? _cached;
    /// <summary>
    /// Zero means no cooldown; MarkUnavailable sets it and Clear resets it.
    /// </summary>
    private long _unavailableUntilMs;
    /// <summary>
    /// Limits the warning to one per Clear.
    /// </summary>
    private bool _warned;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public StorageSessionBroker(
        Func<CancellationToken, Task<string?>> apiBase,
        Func<CancellationToken, Task<string?>> idToken,
        Func<CancellationToken, Task<string?>>? refreshedIdToken,
        AuthHttp http,
        ICoreLog? log = null)
    {
        _apiBase = apiBase;
        _idToken = idToken;
        _refreshedIdToken = refreshedIdToken;
        _http = http;
        _log = log ?? NullCoreLog.Instance;
    }

    public async Task<AwsCredentials?> CredentialsAsync(
        string actor, string tenant, bool ignoreCooldown = false, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var now = _http.Clock.NowMs;

            var cached = _cached;
            // Reused until RefreshAtMs rather than until expiry; a cache hit is served even during
            // a cooldown.
            if (cached is not null && cached.Actor == actor && cached.Tenant == tenant && cached.RefreshAtMs > now)
                return cached.Credentials;

            // During a cooldown callers get null with no network call; ignoreCooldown skips only
            // this check, and the cache is still checked first.
            if (!ignoreCooldown && now < _unavailableUntilMs) return null;

            return await RequestAsync(actor, tenant, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Сброс кэша на смене сессии: протухание свежеполученных кредов без logout не ждать.</summary>
    public void Clear()
    {
        // Also lifts the cooldown and re-arms the warning, so the next call reaches the broker.
        _cached = null;
        _unavailableUntilMs = 0;
        _warned = false;
    }

    private async Task<AwsCredentials?> RequestAsync(string actor, string tenant, CancellationToken ct)
    {
        string? idToken;
        string baseUrl;
        try
        {
            idToken = await _idToken(ct).ConfigureAwait(false);
            // TrimEnd drops trailing slashes so the path joins with one slash; a null base throws
            // inside the try and ends as null.
            baseUrl = (await _apiBase(ct).ConfigureAwait(false))!.TrimEnd('/');
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return null; }
        // No token means null without starting a cooldown.
        if (idToken is null) return null;

        AuthReply reply;
        try
        {
            reply = await PostAsync(baseUrl, idToken, ct).ConfigureAwait(false);

            // 401 «токен истёк» на длинной сессии — ОДИН refresh-and-retry (AuthHttp, 1.2.12):
            // брокер вызывается минимум раз за сессию, иначе «Технический токен истёк»
            // всплывал на холодном входе после долгого простоя.
            if (reply.Status == 401 && _refreshedIdToken is not null)
            {
                string? fresh;
                try { fresh = await _refreshedIdToken(ct).ConfigureAwait(false); }
                // сбой refresh-транспорта — не провал ретрая: 401 уже получен,
                // откат на прежний исход, не ошибка.
                catch (Exception ex) when (ex is not OperationCanceledException) { fresh = null; }
                // Retries only with a different token, since the same token would get the same
                // 401.
                if (fresh is not null && fresh != idToken)
                    reply = await PostAsync(baseUrl, fresh, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (AuthHttp.IsNetwork(ex))
        { return MarkUnavailable("network", ex); }

        // Any status that is not a success, including a 401 that remains after the retry, is
        // logged as for example http_401.
        if (!reply.IsSuccess) return MarkUnavailable($"http_{reply.Status}");

        var json = reply.Json;
        var cloud = JsonRead.Str(json, "cloud");
        // Only the cloud values "aws" and "yc" are accepted.
        if (json is null || (cloud is not "aws" and not "yc")) return MarkUnavailable("bad_response");

        // Арендатор ответа должен совпасть с запрошенным: кэш ключевался бы чужим tenant.
        var respTenant = JsonRead.Str(json, "tenant");
        // An absent or blank tenant in the response is accepted.
        if (!string.IsNullOrWhiteSpace(respTenant) && respTenant != tenant) return MarkUnavailable("tenant_mismatch");

        var credsJson = JsonRead.Obj(json, "credentials");
        var accessKeyId = JsonRead.NonBlank(credsJson, "accessKeyId");
        var secretAccessKey = JsonRead.NonBlank(credsJson, "secretAccessKey");
        var sessionToken = JsonRead.NonBlank(credsJson, "sessionToken");
        if (accessKeyId is null || secretAccessKey is null || sessionToken is null) return MarkUnavailable("no_credentials");

        var now = _http.Clock.NowMs;
        // expiresIn is read as a string; a value that does not parse becomes null.
        var expiresIn = long.TryParse(JsonRead.Str(json, "expiresIn"), out var p) ? (long?)p : null;
        var expiresAtMs = ComputeExpiresAtMs(JsonRead.Str(credsJson, "expiration"), expiresIn, now);
        // AwsCredentials takes seconds, so milliseconds are divided by 1000.
        var creds = new AwsCredentials(accessKeyId, secretAccessKey, sessionToken, expiresAtMs / 1000);

        _cached = new Cached(actor, tenant, creds, RefreshAtMs(expiresAtMs, now));
        return creds;
    }

    private Task<AuthReply> PostAsync(string baseUrl, string idToken, CancellationToken ct)
        => _http.SendAsync(HttpMethod.Post, baseUrl + "/admin/storage/session",
            "{}"u8.ToArray(), "application/json", idToken, null, ct);

    /// <summary>Троттл: фейл кэшируется на cooldown, пока не иссякнет — клиент («все тупняет»).</summary>
    private AwsCredentials? MarkUnavailable(string reason, Exception? e = null)
    {
        // Each failure restarts the 10-minute window from now.
        _unavailableUntilMs = _http.Clock.NowMs + UnavailableCooldownMs;
        if (!_warned)
        {
            _warned = true;
            _log.Warn("auth", "[storage-session] брокер недоступен (" + reason
                + ") — работаем кредами Identity Pool, без тега арендатора", e);
        }
        return null;
    }

    internal static long ComputeExpiresAtMs(string? expirationIso, long? expiresInSec, long nowMs)
    {
        // The ISO expiration wins, and a value without an offset is read as UTC.
        if (expirationIso is not null
            && DateTimeOffset.TryParse(expirationIso, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var parsed))
            return parsed.ToUnixTimeMilliseconds();
        // Used only when positive; with 3600 at now = 1 000 000 the result is 4 601 000.
        if (expiresInSec is > 0) return nowMs + expiresInSec.Value * 1000;
        // If neither value is usable, the result is cached for 30 s.
        return nowMs + MinCacheMs;
    }

    /// <summary>
    /// For example, with now 0 and expiry 3 600 000, max(30 000, 3 300 000) gives 3 300 000.
    /// </summary>
    internal static long RefreshAtMs(long expiresAtMs, long nowMs)
        => Math.Max(nowMs + MinCacheMs, expiresAtMs - ExpirationBufferMs);

    /// <summary>Кэш ключуется актором + арендатором.</summary>
    private sealed record Cached(
        string Actor, string Tenant, AwsCredentials Credentials, long RefreshAtMs);
}

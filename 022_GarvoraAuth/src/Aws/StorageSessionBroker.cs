/*
 * Obtains short-lived S3 credentials for an actor/tenant pair by posting to the broker's
 * storage-session endpoint with the user's ID token, and keeps one cached result. CredentialsAsync
 * runs under a single-entry gate and checks, in order, the cache, the cooldown and finally
 * RequestAsync. RequestAsync validates the reply, rejects a reply naming a different tenant, works
 * out the expiry and stores the new cache entry. Failures in the request or the reply go through
 * MarkUnavailable, which starts a cooldown and logs one warning. Clear resets the cache, the
 * cooldown and the warning flag.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Core.Net;
using Garvora.Core.Support;

namespace Garvora.Auth.Aws;

/// <summary>
/// Брокер <c>/admin/storage/session</c>. Выдаёт временный
/// кред S3-доступа к хранилищу для пары actor/tenant. Если брокер вернул другой
/// <c>tenant</c>, кред отбрасывается. Кеш — по ключу actor + tenant.
/// </summary>
public sealed class StorageSessionBroker
{
    /// <summary>
    /// Credentials are refreshed five minutes before expiry, a failure blocks further requests for
    /// ten minutes, and an entry is never considered fresh for less than thirty seconds.
    /// </summary>
    internal const long ExpirationBufferMs = 300_000;
    internal const long UnavailableCooldownMs = 600_000;
    internal const long MinCacheMs = 30_000;

    private readonly Func<CancellationToken, Task<string?>> _apiBase;
    private readonly Func<CancellationToken, Task<string?>> _idToken;
    /// <summary>
    /// Optional token source that is used only when the broker answers 401.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>>? _refreshedIdToken;
    private readonly AuthHttp _http;
    private readonly ICoreLog _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Holds a single entry, so a request for another actor/tenant pair replaces it.
    /// </summary>
    private Cached? _cached;
    private long _unavailableUntilMs;
    /// <summary>
    /// Limits the unavailability warning to one per Clear.
    /// </summary>
    private bool _warned;

    public StorageSessionBroker(
        Func<CancellationToken, Task<string?>> apiBase,
        Func<CancellationToken, Task<string?>> idToken,
        Func<CancellationToken, Task<string?>>? refreshedIdToken,
        AuthHttp http,
        ICoreLog? log = null)
        => (_apiBase, _idToken, _refreshedIdToken, _http, _log) =
            (apiBase, idToken, refreshedIdToken, http, log ?? NullCoreLog.Instance);

    /// <summary>
    /// Кред брокера: actor = логин оператора, tenant — арендатор, к данным которого нужен доступ.
    /// Ключ кеша = actor + tenant: смена любого → новый запрос.
    /// После сбоя брокер не вызывается <see cref="UnavailableCooldownMs"/>, если не задан <paramref name="ignoreCooldown"/>.
    /// </summary>
    public async Task<AwsCredentials?> CredentialsAsync(
        string actor, string tenant, bool ignoreCooldown = false, CancellationToken ct = default)
    {
        // Serialising callers means a caller that waited behind a successful request finds the new
        // entry in the cache instead of posting again.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var nowMs = _http.Clock.NowMs;
            // The cache is checked before the cooldown, so credentials that are still fresh are
            // returned even while a cooldown is active.
            if (_cached is { } c && c.Actor == actor && c.Tenant == tenant && c.RefreshAtMs > nowMs)
                return c.Credentials;

            // после сбоя — пауза, если её не просили игнорировать.
            if (!ignoreCooldown && nowMs < _unavailableUntilMs) return null;

            return await RequestAsync(actor, tenant, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public void Clear()
    {
        _cached = null;
        // Resetting the cooldown here lets the next call go straight to the broker.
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
            baseUrl = (await _apiBase(ct).ConfigureAwait(false))!.TrimEnd('/');
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // No cooldown is started here, so the next call tries again.
            return null;   // тихо: фолбэк на Identity Pool есть у вызывающего, это не «сбой»
        }
        if (idToken is null) return null;

        AuthReply reply;
        try
        {
            reply = await PostAsync(baseUrl, idToken, ct).ConfigureAwait(false);
            // The request is retried only once, and only with a token that differs from the
            // rejected one.
            if (reply.Status == 401 && _refreshedIdToken is not null)
            {
                string? fresh = null;
                try { fresh = await _refreshedIdToken(ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
                if (fresh is not null && fresh != idToken)
                    reply = await PostAsync(baseUrl, fresh, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (AuthHttp.IsNetwork(ex))
        {
            // Only network exceptions are caught here. Any other exception propagates to the
            // caller.
            return MarkUnavailable("network", ex);
        }

        // A non-success status, including a 401 on the retry, starts the cooldown.
        if (!reply.IsSuccess) return MarkUnavailable($"http_{reply.Status}");

        var json = reply.Json;
        var cloud = JsonRead.Str(json, "cloud");
        if (json is null || cloud is not ("aws" or "yc")) return MarkUnavailable("bad_response");

        // брокер вернул другого арендатора → кред не соответствует таргету, НЕ кешируем.
        var echoedTenant = JsonRead.Str(json, "tenant");
        // A blank or missing echoed tenant is accepted. Only a different tenant is rejected.
        if (!string.IsNullOrWhiteSpace(echoedTenant) && echoedTenant != tenant)
            return MarkUnavailable("tenant_mismatch");

        var credsJson = JsonRead.Obj(json, "credentials");
        var akid = JsonRead.NonBlank(credsJson, "accessKeyId");
        var sak = JsonRead.NonBlank(credsJson, "secretAccessKey");
        var token = JsonRead.NonBlank(credsJson, "sessionToken");
        // All three values must be non-blank, otherwise nothing is cached.
        if (akid is null || sak is null || token is null) return MarkUnavailable("no_credentials");

        var nowMs = _http.Clock.NowMs;
        long? expiresInSec = long.TryParse(JsonRead.Str(json, "expiresIn"), out var e) ? e : null;
        var expiresAtMs = ComputeExpiresAtMs(JsonRead.Str(credsJson, "expiration"), expiresInSec, nowMs);
        // Integer division truncates the expiry to whole seconds.
        var creds = new AwsCredentials(akid, sak, token, expiresAtMs / 1000);
        // Example: with now = 0 and expiry at 3,600,000 ms, refresh is at 3,300,000. With expiry
        // at 120,000, the refresh time is raised to the 30,000 floor.
        _cached = new Cached(actor, tenant, creds, RefreshAtMs(expiresAtMs, nowMs));
        return creds;
    }

    private Task<AuthReply> PostAsync(string baseUrl, string idToken, CancellationToken ct)
        => _http.SendAsync(HttpMethod.Post, baseUrl + "/admin/storage/session", "{}"u8.ToArray(), "application/json", idToken, null, ct);

    private AwsCredentials? MarkUnavailable(string reason, Exception? e = null)
    {
        // Each failure pushes the cooldown to ten minutes from the current time.
        _unavailableUntilMs = _http.Clock.NowMs + UnavailableCooldownMs;
        if (!_warned)
        {
            _warned = true;
            _log.Warn("auth", $"[storage-session] брокер недоступен ({reason}) — работаем кредами Identity Pool, без тега арендатора", e);
        }
        return null;
    }

    /// <summary>
    /// Абсолютный момент истечения кред: ISO <c>expiration</c> предпочтительнее
    /// <c>expiresIn</c>, иначе — <c>+MinCacheMs</c>.
    /// </summary>
    internal static long ComputeExpiresAtMs(string? expirationIso, long? expiresInSec, long nowMs)
    {
        // AssumeUniversal treats a timestamp without an offset as UTC. A string that cannot be
        // parsed falls through to expiresIn.
        if (expirationIso is not null &&
            DateTimeOffset.TryParse(expirationIso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var exp))
            return exp.ToUnixTimeMilliseconds();

        // Example: expiresIn 3600 at now 1,000,000 gives 4,600,000. A null, zero or negative value
        // gives now + 30,000.
        if (expiresInSec is > 0) return nowMs + expiresInSec.Value * 1000;
        return nowMs + MinCacheMs;
    }

    /// <summary>
    /// Запас до истечения, но не раньше MinCacheMs — иначе кред, годный
    /// меньше буфера, был бы вечно «протухшим».
    /// </summary>
    internal static long RefreshAtMs(long expiresAtMs, long nowMs)
        => Math.Max(nowMs + MinCacheMs, expiresAtMs - ExpirationBufferMs);

    private sealed record Cached(string Actor, string Tenant, AwsCredentials Credentials, long RefreshAtMs);
}

using System.Runtime.CompilerServices;
using Garvora.Auth.Net;
using Garvora.Core.Net;
using Garvora.Core.Support;

namespace Garvora.Auth.Aws;

/// <summary>
/// Cognito Identity Pool → AWS-кред (2-шаговый fetch: GetId → GetCredentialsForIdentity) с кешем:
///  · identityId — пока не сменились sub и пулы (GetId не вызывается каждый раз — экономия квоты);
///  · AWS-кред — пока не сменились sub, пулы и idToken, и до отметки (exp − 5 мин).
/// Промах Identity Pool (ResourceNotFound/Conflict) сбрасывает identityId, и 2-я попытка подберёт свежий
/// GetId; NotAuthorized — один раз запрашивается обновлённый idToken. InvalidIdentityPoolConfiguration —
/// терминальная ошибка; TooManyRequests/LimitExceeded — пауза на 30 с (throttle). Прочие ошибки
/// пробрасываются без повтора.
/// </summary>
public sealed class IdentityCredentialsProvider : IS3CredentialsSource
{
    /// <summary>
    /// Cached credentials are reused only while more than 300 s remain. For example, with an
    /// expiration of 10_000 s they are fetched again from 9_700 s on.
    /// </summary>
    private const long CredsTtlSkewSec = 300;
    private const long BackoffMs = 30_000;
    /// <summary>
    /// This gives one retry after a recoverable Cognito error. The catch filter stops matching on
    /// the second pass, so that pass's error propagates unchanged.
    /// </summary>
    private const int MaxAttempts = 2;
    private readonly Func<bool, CancellationToken, Task<string?>> _idToken;
    private readonly CognitoIdentityClient _identity;
    private readonly SkewedClock _clock;
    private readonly Func<(string identityPoolId, string userPoolId)> _pools;
    private readonly ICoreLog _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private (string identityPoolId, string userPoolId)? _cachedPools;
    private string? _cachedSub;
    private string? _cachedIdToken;
    private string? _cachedIdentityId;
    private AwsCredentials? _cachedCreds;
    /// <summary>
    /// A clock deadline in ms. Until it passes, every call throws TooManyRequests without any
    /// network call.
    /// </summary>
    private long _nextAttemptAtMs;

    /// <summary>
    /// Если <paramref name="pools"/> <c>= null</c> — используются <paramref name="identityPoolId"/>/<paramref name="userPoolId"/>,
    /// а при их <c>null</c> — пулы по умолчанию.
    /// </summary>
    public IdentityCredentialsProvider(
        Func<bool, CancellationToken, Task<string?>> idToken,
        CognitoIdentityClient identity,
        SkewedClock clock,
        string? identityPoolId = null,
        string? userPoolId = null,
        ICoreLog? log = null,
        Func<(string, string)>? pools = null)
    {
        (_idToken, _identity, _clock, _log) =
            (idToken, identity, clock, log ?? NullCoreLog.Instance);
        var fixedPools = (identityPoolId ?? "us-east-1:00000000-0000-0000-0000-000000000000", userPoolId ?? "us-east-1_EXAMPLE00");
        _pools = pools ?? (() => fixedPools);
    }

    /// <summary>
    /// S3-кред Identity Pool; признак «действующий (staff) кред» здесь всегда false.
    /// </summary>
    public async Task<ResolvedS3Credentials> ResolveAsync(CancellationToken ct = default)
        => new(await CredentialsAsync(ct).ConfigureAwait(false), false);

    public async Task<AwsCredentials> CredentialsAsync(CancellationToken ct = default)
    {
        // One caller at a time, so concurrent calls never run parallel fetches, and the cache
        // fields come from a single fetch.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This is checked before the token is read, so the pause holds even if the signed-in
            // user changes.
            if (_clock.NowMs < _nextAttemptAtMs)
                throw new CognitoApiException("TooManyRequestsException", "Backoff active — try again later");

            // 1) idToken и sub: без них — NotSignedInException.
            var idToken = await _idToken(false, ct).ConfigureAwait(false)
                ?? throw new NotSignedInException();
            var sub = Jwt.Claim(idToken, "sub") ?? throw new NotSignedInException();

            // 2) сменился sub или пулы → сброс identityId и кред, иначе они подпишут запросы к НЕ ТОМУ пулу.
            var pools = _pools();
            // Only identityId and creds are dropped here. Sub and pools stay stale until a fetch
            // succeeds, so after a failed fetch the next call resets again.
            if (sub != _cachedSub || pools != _cachedPools) { _cachedIdentityId = null; _cachedCreds = null; }

            // 3) быстрый путь: кред жив, sub, пулы и idToken те же.
            if (_cachedCreds is { } cached && sub == _cachedSub
                && pools == _cachedPools && _cachedIdToken == idToken
                && _clock.NowSec < cached.ExpirationEpochSec - CredsTtlSkewSec)
                return cached;

            return await FetchAsync(idToken, sub, pools, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Сбросить кеш.</summary>
    public void Invalidate()
        => (_cachedSub, _cachedPools, _cachedIdToken, _cachedIdentityId, _cachedCreds) = (null, null, null, null, null);

    private async Task<AwsCredentials> FetchAsync(
        string initialIdToken, string sub, (string, string) pools, CancellationToken ct)
    {
        var (identityPoolId, userPoolId) = pools;
        // The client region comes from the identity pool id, so changing pools can also change the
        // region.
        var client = _identity.ForRegion(CognitoIdentityClient.RegionOfIdentityPool(identityPoolId));
        var idToken = initialIdToken;
        // A known identityId skips GetId. Null makes the first pass call GetId.
        var identityId = _cachedIdentityId;

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // The GetId result is cached at once, so if GetCredentialsForIdentity fails, later
                // calls still reuse the id.
                identityId ??= _cachedIdentityId = await client.GetIdAsync(
                    identityPoolId, userPoolId, idToken, ct).ConfigureAwait(false);
                var creds = await client.GetCredentialsForIdentityAsync(
                    identityId, userPoolId, idToken, ct).ConfigureAwait(false);
                // The whole cache is written only on success. After a NotAuthorized retry, the
                // stored idToken is the refreshed one.
                _cachedIdentityId = identityId; _cachedPools = pools;
                _cachedCreds = creds; _cachedIdToken = idToken; _cachedSub = sub;
                return creds;
            }
            catch (CognitoApiException ex) when (attempt < MaxAttempts - 1)
            {
                switch (ex.ErrorType)
                {
                    case "ResourceNotFoundException" or "ResourceConflictException":
                        // Both the local and the cached id are cleared, so the retry pass calls
                        // GetId again.
                        identityId = _cachedIdentityId = null;
                        break;

                    case "NotAuthorizedException":
                        // один раз берём обновлённый idToken; null — сессия утеряна.
                        idToken = await _idToken(true, ct).ConfigureAwait(false) ?? throw new NotSignedInException();
                        break;

                    case "InvalidIdentityPoolConfigurationException":
                        _log.Error("auth", "Identity pool misconfigured — терминальная ошибка, повтор не поможет", ex);
                        throw;

                    case "TooManyRequestsException" or "LimitExceededException":
                        // This is reached only on the first pass. Throttling on the retry
                        // propagates without starting the pause.
                        _nextAttemptAtMs = _clock.NowMs + BackoffMs;
                        throw;

                    default: throw;
                }
            }
        }
    }
}

/*
 * Gets AWS credentials for S3 by trading the user's ID token with Cognito Identity: GetId yields
 * an identity id, then GetCredentialsForIdentity yields the credentials. CredentialsAsync lets one
 * caller in at a time. It reuses cached credentials while the sub and the ID token both match and
 * expiration is more than 300 s away; otherwise FetchAsync asks Cognito again. FetchAsync recovers
 * from some error types with one extra attempt. Throttling errors open a 30 s backoff window in
 * which calls fail at once. Invalidate clears the cached state, so the next call fetches fresh
 * credentials.
 */
using Garvora.Auth.Net;
using Garvora.Core.Net;
using Garvora.Core.Support;

namespace Garvora.Auth.Aws;

/// <summary>
/// AWS credentials для reсord-бакета через Cognito Identity Pool (ADR-1 §4.8 F-4).
/// ID-token юзера («продлевается вместе с сессией», архитектура §2.2) →
/// GetId → GetCredentialsForIdentity. Кэш кредов, инвалидация по sub и leeway 5 мин
/// до expiration (ADR-1 Б4).
/// </summary>
public sealed class IdentityCredentialsProvider : IS3CredentialsSource
{
    /// <summary>
    /// Credentials are reused only while NowSec is below ExpirationEpochSec minus this value; for
    /// example, with expiration 10 000 they are reused until 9 700.
    /// </summary>
    private const long CredsTtlSkewSec = 300L;  // Б4: перечитать до expiration минус 5 мин
    /// <summary>
    /// Counted from the clock's NowMs when a TooManyRequests or LimitExceeded error arrives.
    /// </summary>
    private const long BackoffMs = 30_000L;     // нет пула/прав — не DDoS'им сеть (шаг 4)
    /// <summary>
    /// FetchAsync makes at most two attempts: attempt 0 may recover, and any Cognito error on
    /// attempt 1 propagates.
    /// </summary>
    private const int MaxAttempts = 2;          // флейк/401 — обоснованный повтор

    /// <summary>
    /// Called with false for the current token and with true to force a refresh; a null result
    /// means not signed in.
    /// </summary>
    private readonly Func<bool, CancellationToken, Task<string?>> _idToken;   // force → ID-token
    private readonly CognitoIdentityClient _identity;
    private readonly SkewedClock _clock;
    private readonly string _identityPoolId;
    private readonly string _userPoolId;
    private readonly ICoreLog _log;

    /// <summary>
    /// These four fields describe one user's last successful exchange, and FetchAsync writes all of
    /// them on success.
    /// </summary>
    private string? _cachedSub;
    private string? _cachedIdToken;
    private string? _cachedIdentityId;
    private AwsCredentials? _cachedCreds;
    /// <summary>
    /// Zero until a throttling error arrives; compared with the clock's NowMs.
    /// </summary>
    private long _nextAttemptAtMs;            // backoff-дедлайн
    private readonly SemaphoreSlim _gate = new(1, 1);

    public IdentityCredentialsProvider(
        Func<bool, CancellationToken, Task<string?>> idToken,
        CognitoIdentityClient identity,
        SkewedClock clock,
        string? identityPoolId = null,
        string? userPoolId = null,
        ICoreLog? log = null)
    {
        _idToken = idToken;
        _identity = identity;
        _clock = clock;
        _identityPoolId = identityPoolId ?? "us-east-1:IDENTITY_POOL_ID_PLACEHOLDER";
        _userPoolId = userPoolId ?? "us-east-1_USERPOOLPLACEHOLDER";
        _log = log ?? NullCoreLog.Instance;
    }

    public async Task<ResolvedS3Credentials> ResolveAsync(CancellationToken ct = default)
        => new(await CredentialsAsync(ct).ConfigureAwait(false), StaffOverride: false);

    public async Task<AwsCredentials> CredentialsAsync(CancellationToken ct = default)
    {
        // Cache reads and the fetch that fills the cache cannot interleave between callers.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // During backoff it throws Cognito's own throttling error type without any network
            // call.
            if (_clock.NowMs < _nextAttemptAtMs)
                throw new CognitoApiException("TooManyRequestsException", "Backoff active — try again later");

            var idToken = await _idToken(false, ct).ConfigureAwait(false) ?? throw new NotSignedInException();
            // The sub claim keys the cache; a token without one counts as not signed in.
            var sub = Jwt.Claim(idToken, "sub") ?? throw new NotSignedInException();

            // On a user change the old identity id and credentials are dropped, while _cachedSub
            // is only updated after a successful fetch.
            if (sub != _cachedSub) { _cachedIdentityId = null; _cachedCreds = null; }

            var creds = _cachedCreds;
            // A refreshed ID token for the same sub misses the cache but keeps the cached identity
            // id.
            if (creds is not null && sub == _cachedSub && _cachedIdToken == idToken
                && _clock.NowSec < creds.ExpirationEpochSec - CredsTtlSkewSec)
                return creds;

            return await FetchAsync(idToken, sub, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public void Invalidate()
    {
        _cachedSub = null;
        _cachedIdToken = null;
        _cachedIdentityId = null;
        _cachedCreds = null;
    }

    private async Task<AwsCredentials> FetchAsync(string initialIdToken, string sub, CancellationToken ct)
    {
        // Local copies, because a retry may replace the token or the identity id.
        var idToken = initialIdToken;
        var identityId = _cachedIdentityId;  // сохранён для токена того же юзера

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // GetId is called only when no identity id is known, so a cached id saves one
                // round trip.
                identityId ??= await _identity.GetIdAsync(_identityPoolId, _userPoolId, idToken, ct).ConfigureAwait(false);
                _cachedIdentityId = identityId;
                var creds = await _identity
                    .GetCredentialsForIdentityAsync(identityId, _userPoolId, idToken, ct).ConfigureAwait(false);
                _cachedIdentityId = identityId;
                _cachedCreds = creds;
                _cachedIdToken = idToken;
                _cachedSub = sub;
                return creds;
            }
            catch (CognitoApiException ex)
            {
                if (attempt >= MaxAttempts - 1) throw;

                switch (ex.ErrorType)
                {
                    case "ResourceNotFoundException":      // identityId устарел → переполучить
                    case "ResourceConflictException":
                        // Clearing it makes the retry call GetId again.
                        identityId = null;
                        _cachedIdentityId = null;
                        break;
                    case "NotAuthorizedException":         // ID-token стух → force-refresh (один раз)
                        // The next attempt sends the refreshed token to both Cognito calls.
                        idToken = await _idToken(true, ct).ConfigureAwait(false) ?? throw new NotSignedInException();
                        break;
                    case "InvalidIdentityPoolConfigurationException":  // серверное — повтор не поможет
                        _log.Error("auth", "Identity pool misconfigured — терминальная ошибка, повтор не поможет", ex);
                        throw;
                    case "TooManyRequestsException":
                    case "LimitExceededException":
                        // CredentialsAsync rejects calls until the clock passes this deadline.
                        _nextAttemptAtMs = _clock.NowMs + BackoffMs;
                        throw;
                    // Other error types are not retried.
                    default:
                        throw;
                }
            }
        }
    }
}

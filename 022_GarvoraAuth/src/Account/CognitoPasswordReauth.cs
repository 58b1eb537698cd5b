using Garvora.Auth.Aws;
using Garvora.Auth.Net;
using Garvora.Core.Config;

namespace Garvora.Auth.Account;

/// <summary>Reauthenticates before deletion against a user pool, with the
/// password the user enters again. The password goes through the same entry the
/// login flow uses - USER_PASSWORD_AUTH, the app client - but the tokens that
/// come back are never taken up as the device's session.
/// <para>
/// The tokens are read to check that they name the account this device is on.
/// A refresh token for the wrong account is revoked at once; one for the right
/// account is kept and revoked by DiscardAsync.
/// </para>
/// <para>
/// The MFA session a challenge comes with is kept behind its own lock, so two
/// concurrent attempts cannot answer one session, and is dropped by
/// DiscardAsync.
/// </para>
/// </summary>
public sealed class CognitoPasswordReauth : IDeletionReauth
{
    private CognitoIdpClient _idp;
    private string _clientId;
    private readonly SemaphoreSlim _lock;
    private (string Session, string Username)? _challenge;
    private readonly List<string> _issued;

    public CognitoPasswordReauth(CognitoIdpClient idp, string clientId)
    {
        _idp = idp;
        _clientId = clientId;
        _lock = new SemaphoreSlim(1, 1);
        _issued = [];
    }

    public CognitoPasswordReauth(CognitoIdpClient idp, BrandInfo brand)
        : this(idp.For(brand), brand.UserPoolClientId)
    {
    }

    /// <summary>
    /// The whole attempt runs under _lock, so AuthAsync reads and writes _challenge and _issued
    /// only while the lock is held.
    /// </summary>
    public async Task<ReauthResult> PasswordAsync(
        string email, string password, string expectedSub, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        // Any earlier challenge is dropped: an attempt that ends with something
        // other than a code request must not leave a code thought to be owed.
        try
        {
            _challenge = null;
            // The same normalized name is the fallback username when a challenge names no user.
            string username = email.Trim().ToLowerInvariant();
            return await AuthAsync(
                    username,
                    false,
                    expectedSub,
                    () => _idp.InitiateUserPasswordAsync(_clientId, username, password, ct),
                    ct)
                .ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<ReauthResult> CodeAsync(
        string code, string expectedSub, CancellationToken ct = default)
    {
        // Held across the whole answer: two concurrent replies must not answer
        // one MFA session between them, since a code only works once and the
        // loser would come back as a wrong code.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // When no challenge is pending (none was asked for, or it was already answered or
            // discarded), the result is a bad code, and no call is made.
            if (_challenge is not { } c)
            {
                return new ReauthResult.Failed(ReauthProblem.BadCode);
            }
            // The challenge is cleared before it is answered, so one session is answered at most
            // once. After a wrong code the password step must run again.
            _challenge = null;
            // Only ASCII digits are kept, so spaces or dashes typed into the code are dropped.
            string digits = new string(code.Where(char.IsAsciiDigit).ToArray());
            return await AuthAsync(
                    c.Username,
                    true,
                    expectedSub,
                    () => _idp.RespondToSoftwareTokenMfaAsync(
                        _clientId, c.Username, c.Session, digits, ct),
                    ct)
                .ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task DiscardAsync()
    {
        // This waits without a token for any running attempt to finish, so a refresh token that
        // attempt keeps is also revoked here.
        await _lock.WaitAsync().ConfigureAwait(false);
        string[] issued;
        try
        {
            _challenge = null;
            issued = [.. _issued];
            _issued.Clear();
        }
        finally
        {
            _lock.Release();
        }
        // Revocation runs outside the lock, so a slow revoke does not hold up a new attempt.
        foreach (string token in issued)
        {
            await RevokeQuietlyAsync(token).ConfigureAwait(false);
        }
    }

    private async Task<ReauthResult> AuthAsync(
        string username,
        bool codeStep,
        string expectedSub,
        Func<Task<Tokens.AuthTokens>> call,
        CancellationToken ct)
    {
        Tokens.AuthTokens tokens;
        try
        {
            tokens = await call().ConfigureAwait(false);
        }
        catch (CognitoChallengeException ch)
        {
            // The password was accepted and the authenticator code is asked
            // for: keep the session so CodeAsync can answer it.
            if (ch.ChallengeName == "SOFTWARE_TOKEN_MFA" &&
                !string.IsNullOrEmpty(ch.Session))
            {
                // The challenge's own user id is used when it is present and non-empty; otherwise
                // the normalized e-mail is used.
                _challenge = (
                    ch.Session,
                    ch.ChallengeParameters.GetValueOrDefault("USER_ID_FOR_SRP") is { Length: > 0 } u
                        ? u
                        : username);
                return new ReauthResult.NeedsCode();
            }
            // Any other challenge, or one without a session, is not answered here.
            return new ReauthResult.Failed(ReauthProblem.OtherMethod);
        }
        catch (CognitoApiException ex)
        {
            return new ReauthResult.Failed(Problem(ex, codeStep));
        }
        catch (Exception e) when (AuthHttp.IsNetwork(e) ||
                                  e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return new ReauthResult.Failed(ReauthProblem.Network);
        }

        // The refresh token is kept only so it can be given back later, by
        // DiscardAsync, or at once when the login names another account.
        string? refresh = string.IsNullOrWhiteSpace(tokens.RefreshToken)
            ? null
            : tokens.RefreshToken;
        // Checked before anything is kept: the tokens must name the account
        // this device is signed in as. A login for some other account is given
        // back at once and never added to _issued.
        if (RecentAuth.Sub(tokens.IdToken) != expectedSub)
        {
            if (refresh != null)
            {
                await RevokeQuietlyAsync(refresh).ConfigureAwait(false);
            }
            return new ReauthResult.Failed(ReauthProblem.WrongAccount);
        }
        if (refresh != null)
        {
            _issued.Add(refresh);
        }
        // The access token is not kept; only the id token is returned.
        return new ReauthResult.Fresh(tokens.IdToken);
    }

    private async Task RevokeQuietlyAsync(string refreshToken)
    {
        try
        {
            await _idp.RevokeTokenAsync(_clientId, refreshToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Best effort: the token is dropped even when it could not be revoked.
        }
    }

    public static ReauthProblem Problem(CognitoApiException e, bool codeStep)
    {
        // A null message is treated as empty, so the Contains check below cannot throw.
        string m = (e.Message ?? "").ToLowerInvariant();
        // Arms match in order. The "attempts exceeded" arm must stay above the plain NotAuthorized
        // arm, or a lockout would read as a bad password or code.
        return e.ErrorType switch
        {
            // Cognito answers NotAuthorized both to a wrong password and to a
            // wrong code.
            "NotAuthorizedException" when m.Contains("attempts exceeded") =>
                ReauthProblem.TooManyAttempts,
            "NotAuthorizedException" =>
                codeStep ? ReauthProblem.BadCode : ReauthProblem.BadCredentials,
            "UserNotFoundException" =>
                ReauthProblem.BadCredentials,
            "CodeMismatchException" or "ExpiredCodeException" =>
                ReauthProblem.BadCode,
            "LimitExceededException" or "TooManyRequestsException" or "TooManyFailedAttemptsException" =>
                ReauthProblem.TooManyAttempts,
            "PasswordResetRequiredException" or "UserNotConfirmedException"
                or "InvalidParameterException" =>
                ReauthProblem.OtherMethod,
            _ when e.ErrorType.StartsWith("HTTP 5", StringComparison.Ordinal) =>
                ReauthProblem.Network,
            _ => ReauthProblem.Unknown,
        };
    }
}

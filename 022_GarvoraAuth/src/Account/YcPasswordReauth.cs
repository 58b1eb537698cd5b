using Garvora.Auth.Net;
using Garvora.Auth.Yc;

namespace Garvora.Auth.Account;

/// <summary>Reauthenticates before deletion against a YC login endpoint, with
/// the password the user enters again. The endpoint answers with a whole login,
/// which is not taken up as the device's session: the tokens are checked to name
/// this account, and the refresh token is kept only to be logged out by
/// DiscardAsync, or at once when it names another account.
/// </summary>
public sealed class YcPasswordReauth : IDeletionReauth
{
    private IYcAuthApi _api;
    private readonly object _lock;
    private readonly List<string> _issued;

    public YcPasswordReauth(IYcAuthApi api)
    {
        _api = api;
        _lock = new object();
        _issued = [];
    }

    /// <summary>
    /// There is no lock around the login call, so concurrent attempts can both run; only _issued is
    /// guarded.
    /// </summary>
    public async Task<ReauthResult> PasswordAsync(
        string email, string password, string expectedSub, CancellationToken ct = default)
    {
        Tokens.AuthTokens tokens;
        try
        {
            tokens = await _api
                .LoginAsync(email.Trim().ToLowerInvariant(), password, ct: ct)
                .ConfigureAwait(false);
        }
        catch (YcAuthException ex)
        {
            return new ReauthResult.Failed(Problem(ex));
        }
        catch (Exception e) when (AuthHttp.IsNetwork(e) ||
                                  e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return new ReauthResult.Failed(ReauthProblem.Network);
        }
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
                await LogoutQuietlyAsync(refresh).ConfigureAwait(false);
            }
            return new ReauthResult.Failed(ReauthProblem.WrongAccount);
        }
        if (refresh != null)
        {
            // The lock keeps this add from racing the copy-and-clear in DiscardAsync.
            lock (_lock)
            {
                _issued.Add(refresh);
            }
        }
        return new ReauthResult.Fresh(tokens.IdToken);
    }

    public Task<ReauthResult> CodeAsync(
        string code, string expectedSub, CancellationToken ct = default)
        // A password check either passes or tells which wrong it was - there
        // is no second step to ask for, so no code is ever owed here.
        => Task.FromResult<ReauthResult>(new ReauthResult.Failed(ReauthProblem.BadCode));

    public async Task DiscardAsync()
    {
        string[] issued;
        // The list is copied and cleared under the lock, and logout happens after, since await is
        // not allowed inside a lock block.
        lock (_lock)
        {
            issued = [.. _issued];
            _issued.Clear();
        }
        foreach (string token in issued)
        {
            await LogoutQuietlyAsync(token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Known codes are checked before the status. For example, "user_disabled" with status 403
    /// gives OtherMethod, not BadCredentials.
    /// </summary>
    public static ReauthProblem Problem(YcAuthException e) => e.Code switch
    {
        "user_not_found" or "wrong_password" or "invalid_credentials" or "invalid_password" =>
            ReauthProblem.BadCredentials,
        "rate_limited" or "too_many_requests" => ReauthProblem.TooManyAttempts,
        "password_not_set" or "user_disabled" => ReauthProblem.OtherMethod,
        _ when e.Status == 429 => ReauthProblem.TooManyAttempts,
        _ when e.Status is 401 or 403 => ReauthProblem.BadCredentials,
        _ when e.Status >= 500 => ReauthProblem.Network,
        _ => ReauthProblem.Unknown,
    };

    /// <summary>Logs the refresh token out, ignoring any failure.</summary>
    private async Task LogoutQuietlyAsync(string refreshToken)
    {
        try
        {
            await _api.LogoutAsync(refreshToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Best effort: the token is dropped even when it could not be
            // logged out.
        }
    }
}

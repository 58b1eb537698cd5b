namespace Garvora.Auth.Account;

/// <summary>The result of reauthenticating before account deletion.</summary>
/// <remarks>Deletion needs a fresh login, but never a new login that takes over
/// this device: the password or code is checked, and the login is only accepted
/// when its tokens name the account this device is on.</remarks>
public abstract record ReauthResult
{
    /// <summary>
    /// The private constructor means only the nested records can derive from this type, so callers
    /// can switch over a closed set of three results.
    /// </summary>
    private ReauthResult()
    {
    }

    /// <summary>The check passed, and the login that came back names this
    /// account.
    /// <para>
    /// Only <see cref="IdToken"/> leaves the verifier. The refresh token is kept
    /// by the verifier and given back when the deletion session is discarded.
    /// </para></summary>
    public sealed record Fresh(string IdToken) : ReauthResult
    {
        /// <summary>
        /// This replaces the record's generated ToString, which would print the id token into logs.
        /// </summary>
        public override string ToString() => "Fresh(…)";
    }

    /// <summary>The account wants its second step first - a code from the
    /// authenticator app. Ask for the code and call CodeAsync with it. A verifier
    /// without a second step never returns this.</summary>
    public sealed record NeedsCode() : ReauthResult;

    /// <summary>The check did not pass.</summary>
    public sealed record Failed(ReauthProblem Problem) : ReauthResult;
}

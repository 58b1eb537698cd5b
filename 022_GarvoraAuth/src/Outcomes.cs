using System;
using Garvora.Auth.Tokens;
using Garvora.Core.Config;

namespace Garvora.Auth;

/// <summary>
/// Discriminated union for the result of <see cref="AuthClient.SignInAsync"/>.
/// Callers pattern-match:
/// <code>
/// return outcome switch
/// {
///     SignInOutcome.Success s    =&gt; ...,
///     SignInOutcome.MfaRequired m =&gt; ...,
///     SignInOutcome.Failure f    =&gt; ...,
///     _ =&gt; throw new InvalidOperationException()
/// };
/// </code>
/// </summary>
public abstract record SignInOutcome
{
    /// <summary>Password accepted, no MFA, issuer reachable — tokens ready.</summary>
    public sealed record Success(AuthTokens Tokens, BrandInfo Brand) : SignInOutcome;

    /// <summary>
    /// Sign-in failed; the exception is carried as a value rather than thrown, so callers handle it
    /// in the same switch as the other outcomes.
    /// </summary>
    public sealed record Failure(BrandInfo Brand, Exception Error) : SignInOutcome;
    public sealed record MfaRequired(BrandInfo Brand, MfaChallenge Challenge) : SignInOutcome;
}

/// <summary>
/// Discriminated union for the result of <see cref="AuthClient.RegisterAsync"/>.
/// Symmetric to <see cref="SignInOutcome"/>.
/// </summary>
public abstract record RegisterOutcome
{
    /// <summary>Registered *and* signed-in — tokens ready.</summary>
    public sealed record Success(AuthTokens Tokens, BrandInfo Brand) : RegisterOutcome;

    /// <summary>
    /// Carries no brand, tokens or error, so a pattern match on it has no data to read; it must
    /// stay its own case and not fall through to Success or Failure.
    /// </summary>
    public sealed record Aws : RegisterOutcome;
    public sealed record Failure(BrandInfo Brand, Exception Error) : RegisterOutcome;
}

/// <summary>
/// Opaque handle from <see cref="SignInOutcome.MfaRequired"/>; carries the state needed
/// to drive the second leg.
/// </summary>
public sealed class MfaChallenge
{
    /// <summary>
    /// Internal so only this assembly can mint a challenge; callers just pass the handle back for
    /// the second leg.
    /// </summary>
    internal MfaChallenge(string session, string username, BrandInfo brand, bool explicitBrand, long startedAtMs)
    {
        this.Session = session;
        Username = username;
        Brand = brand;
        ExplicitBrand = explicitBrand;
        StartedAtMs = startedAtMs;
    }

    internal string Session { get; }
    internal string Username { get; }
    public BrandInfo Brand { get; }
    internal bool ExplicitBrand { get; }

    public long StartedAtMs { get; }

    /// <summary>
    /// Prints only brand domain and start time, keeping the session and username out of logs.
    /// </summary>
    public override string ToString() => $"MfaChallenge(brand={Brand.Domain}, startedAtMs={StartedAtMs})";
}

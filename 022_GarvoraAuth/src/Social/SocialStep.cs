using Garvora.Core.Config;

namespace Garvora.Auth.Social;

/// <summary>
/// Outcome of a social provider's interactive sign-in step: whether the user completed
/// the sign-in, cancelled it, or an existing account must be linked before the sign-in
/// can succeed.
///
/// <para>
/// Every step shares one shape so consumers can pattern-match without per-provider
/// special cases. <see cref="SignedIn"/> carries the returned <see cref="Garvora.Core.Config.BrandInfo"/>.
/// </para>
/// </summary>
public abstract record SocialStep
{
    /// <summary>
    /// User completed the provider's sign-in.
    /// </summary>
    public sealed record SignedIn(BrandInfo Brand, SocialProvider Provider, bool IsNewAccount) : SocialStep;

    /// <summary>
    /// The sign-in continues in a browser for <paramref name="Provider"/>.
    /// </summary>
    public sealed record InBrowser(SocialProvider Provider) : SocialStep;

    /// <summary>
    /// The user closed the browser or otherwise abandoned the sign-in.
    /// </summary>
    public sealed record Cancelled(SocialProvider Provider) : SocialStep;

    /// <summary>
    /// An existing account matches the provider's email, and it must be linked before the
    /// sign-in can succeed. <paramref name="Ticket"/> identifies the pending link.
    /// </summary>
    public sealed record LinkRequired(BrandInfo Brand, SocialProvider Provider, string Email, string Ticket) : SocialStep;

    /// <summary>The email is already linked to a different provider.</summary>
    public sealed record LinkedElsewhere(SocialProvider Provider) : SocialStep;

    /// <summary>
    /// The provider proved the identity, but no account exists for it.
    /// <paramref name="Email"/> is the address given by the provider, if any.
    /// </summary>
    public sealed record NoAccount(SocialProvider Provider, string? Email) : SocialStep;

    /// <summary>Provider not available for this sign-in.</summary>
    public sealed record Unavailable(SocialProvider Provider) : SocialStep;

    /// <summary>The sign-in failed; <paramref name="Reason"/> may describe why.</summary>
    public sealed record Failed(SocialProvider Provider, string? Reason) : SocialStep;

    /// <summary>
    /// The pending sign-in expired, so there is nothing to resolve.
    /// </summary>
    public sealed record Stale() : SocialStep;
}

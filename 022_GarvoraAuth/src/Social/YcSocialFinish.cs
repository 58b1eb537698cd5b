using Garvora.Auth.Tokens;

namespace Garvora.Auth.Social;

/// <summary>Outcome of completing Yandex social sign-in.</summary>
public abstract record YcSocialFinish
{
    /// <summary>Signed in (new or returning user). Append tokens to the response.</summary>
    /// <param name="Tokens">Freshly issued tokens.</param>
    /// <param name="IsNewUser">True when this sign-in created the user.</param>
    public sealed record SignedIn(AuthTokens Tokens, bool IsNewUser) : YcSocialFinish;

    /// <summary>
    /// A user with this email already exists and is not linked to Yandex.
    /// The browser must confirm before the account links.
    /// </summary>
    /// <param name="Email">The verified email the ticket is bound to.</param>
    /// <param name="Ticket">Link ticket to submit back, unchanged.</param>
    public sealed record LinkRequired(string Email, string Ticket) : YcSocialFinish;

    /// <summary>The email is linked to another identity provider.</summary>
    public sealed record LinkedElsewhere : YcSocialFinish;

    /// <summary>The server has no Yandex client configured.</summary>
    public sealed record NotConfigured : YcSocialFinish;

    /// <summary>Failure without internal detail. Code is safe to render as a query parameter.</summary>
    /// <param name="Code">Safe error code to render in the redirect.</param>
    public sealed record Failed(string Code) : YcSocialFinish;
}

using Garvora.Auth.Tokens;

namespace Garvora.Auth.Social;

/// <summary>Outcome of completing the "link account" confirmation flow.</summary>
public abstract record LinkResult
{
    /// <summary>The account links and the user is signed in.</summary>
    public sealed record Linked : LinkResult;

    /// <summary>The ticket is missing, unsigned, expired, or already used.</summary>
    public sealed record Expired : LinkResult;

    /// <summary>
    /// The user must sign in again and restart SSO before the account can be linked.
    /// </summary>
    public sealed record ReauthRequired : LinkResult;

    /// <summary>The email is already linked to another social identity or a passkey.</summary>
    public sealed record LinkedElsewhere : LinkResult;

    /// <summary>Storage or service failure. Reason is internal only and never rendered.</summary>
    /// <param name="Reason">Internal description, never rendered to the browser.</param>
    public sealed record Failed(string Reason) : LinkResult;
}

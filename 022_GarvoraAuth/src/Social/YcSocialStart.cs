namespace Garvora.Auth.Social;

/// <summary>Result of beginning an OIDC authorization flow.</summary>
/// <param name="AuthorizeUrl">The issuer authorization URL to redirect to.</param>
/// <param name="State">Anti-replay state value to persist for callback comparison.</param>
/// <param name="CodeVerifier">PKCE code verifier for the token exchange.</param>
/// <param name="Nonce">OIDC nonce expected in the returned token.</param>
/// <param name="ClientId">The OIDC client_id this URL is built for.</param>
public sealed record YcSocialStart(
    string AuthorizeUrl,
    string State,
    string CodeVerifier,
    string Nonce,
    string ClientId);

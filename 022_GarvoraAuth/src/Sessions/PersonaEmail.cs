using Garvora.Auth.Tokens;
using Garvora.Core.Net;

using System;

namespace Garvora.Auth.Sessions
{
    /// <summary>
    /// The person identity read from e-mail addresses and identity tokens.
    /// </summary>
    public static class PersonaEmail
    {
        /// <summary>Shape for inputs the IdP already vouched: trim, lower-case. Null/empty → null.</summary>
        public static string? Normalize(string? email) => email?.Trim().ToLowerInvariant() is { Length: > 0 } trimed ? trimed : null;

        /// <summary>Whether the IdP CLAIMED <c>email_verified</c>.</summary>
        public static bool IsVerified(string idToken) => Jwt.Claims(idToken)?["email_verified"] is System.Text.Json.Nodes.JsonValue v && (v.TryGetValue<bool>(out bool asserted) ? asserted : v.TryGetValue<string>(out string? token) && string.Equals(token.Trim(), "true", StringComparison.OrdinalIgnoreCase));

        /// <summary><see cref="Normalize"/>d only when the IdP claims it verified.</summary>
        public static string? VerifiedOf(string idToken) => IsVerified(idToken) ? Normalize(Jwt.Claim(idToken, "email")) : null;

        /// <summary>The tokens stored as THIS Contour's session; a non-main session
        /// carries the Contour's representative brand when there is one.</summary>
        public static ContourSession SessionOf(string contour, AuthTokens tokens, bool primary) => new(contour, primary ? tokens.ResolvedBrand() : Garvora.Auth.Contour.Contours.Representative(contour) ?? tokens.ResolvedBrand(), Jwt.Claim(tokens.IdToken, "sub"), Jwt.Claim(tokens.IdToken, "email"), IsVerified(tokens.IdToken), primary);
    }

}

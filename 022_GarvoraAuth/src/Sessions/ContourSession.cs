using Garvora.Core.Config;

namespace Garvora.Auth.Sessions;

/// <summary>One signed-in session on a contour: its brand, the account's <c>sub</c> and email from
/// the id token, whether that email is verified, and whether it is the main (primary) session.</summary>
public sealed record ContourSession(string Contour, BrandInfo Brand, string? Sub, string? Email,
    bool EmailVerified, bool Primary);

using Garvora.Core.Config;

namespace Garvora.Auth.Account;

/// <summary>
/// The signed-in owner's session: the brand the id token belongs to, the token itself,
/// and the account's sub once known.
/// </summary>
public sealed record OwnerSession(BrandInfo Brand, string IdToken, string? Sub = null)
{
    /// <summary>Leaves the id token out so it never ends up in logs.</summary>
    public override string ToString() => $"OwnerSession({Brand.Domain}, sub={Sub})";
}

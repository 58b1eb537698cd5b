using Garvora.Core.Net;

namespace Garvora.Core.Session;

/// <summary>Everything the UI needs from an ID token, in one place.</summary>
public static class SessionClaims
{
    private const string OwnerIdClaim = "custom:ownerId";

    /// <param name="idToken">The account's id_token (or refreshed equivalent).</param>
    /// <returns>The ownerId claim, falling back to the Cognito <b>sub</b> for owners.</returns>
    public static string? OwnerId(string idToken) =>
        Jwt.Claim(idToken, OwnerIdClaim) ?? Jwt.Claim(idToken, "sub");

    /// <summary>True for a staff login (its <b>ownerId</b> claim differs from its <b>sub</b>).</summary>
    public static bool IsStaff(string idToken)
    {
        string? ownerId = Jwt.Claim(idToken, OwnerIdClaim);
        // If sub is absent, any ownerId counts as staff. A login without the custom claim is never
        // staff.
        return ownerId is not null && ownerId != Jwt.Claim(idToken, "sub");
    }

    /// <summary>Shown name: <b>name</b>, else the email's local part.</summary>
    public static string? DisplayName(string idToken)
    {
        string? name = Jwt.Claim(idToken, "name");
        if (!string.IsNullOrWhiteSpace(name)) return name;

        string? email = Jwt.Claim(idToken, "email");
        int at = email?.IndexOf('@') ?? -1;
        return at > 0 ? email![..at] : email;
    }
}

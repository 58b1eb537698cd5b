using Garvora.Core.Net;

namespace Garvora.Auth.Account;

/// <summary>The account kind and what deleting each means.</summary>
/// <remarks>The kind is read from the login's own claims, not from anything the
/// user typed, and it chooses what a deletion removes: the owned account for an
/// owner, the user's own identity for a staff member, and nothing here for a
/// device account.</remarks>
public static class AccountKinds
{
    /// <summary>The e-mail domain every device account is created under.</summary>
    public const string DeviceEmailSuffix = "@devices.invalid";

    /// <summary>What deleting an account of this kind means.</summary>
    /// <remarks>null for a device account.</remarks>
    public static DeletionScope? DeletionScope(this AccountKind k) => k switch
    {
        Account.AccountKind.Owner => Account.DeletionScope.OwnedAccount,
        Account.AccountKind.Staff => Account.DeletionScope.SelfIdentity,
        _ => null,
    };

    /// <summary>Detects the account kind from a login's claims.
    /// <para>
    /// A code session, a login_method claim of "code", or an e-mail under
    /// <see cref="DeviceEmailSuffix"/> means a device. Otherwise an account
    /// with no ownerId, or whose ownerId is its own sub, is an owner, and any
    /// other is staff.
    /// </para></summary>
    public static AccountKind Detect(
        string sub, string? ownerId, string? email, string? loginMethod, bool codeSession)
    {
        // Device checks come first, so a code session or a device e-mail is Device even when an
        // ownerId is set.
        if (codeSession || loginMethod == "code"
                        || email?.EndsWith(DeviceEmailSuffix, StringComparison.OrdinalIgnoreCase) == true)
        {
            return AccountKind.Device;
        }
        // A blank ownerId counts as an owner, the same as an ownerId equal to sub.
        return string.IsNullOrWhiteSpace(ownerId) || ownerId == sub
            ? AccountKind.Owner
            : AccountKind.Staff;
    }

    /// <summary>
    /// Returns null when the sub claim is missing or empty. A supplied email takes the place of the
    /// token's own email claim.
    /// </summary>
    public static AccountKind? FromToken(string idToken, bool codeSession, string? email = null)
    {
        string? sub = Jwt.Claim(idToken, "sub");
        return sub is not { Length: > 0 }
            ? null
            : Detect(
                sub,
                Jwt.Claim(idToken, "custom:ownerId"),
                email ?? Jwt.Claim(idToken, "email"),
                Jwt.Claim(idToken, "login_method"),
                codeSession);
    }
}

/*
 * Declares the per-contour authentication port: password sign-in for a brand, token refresh and
 * revocation, with sign-in and refresh able to return null, plus enums naming why a sign-in is
 * needed and how a persona mismatches.
 */
using Garvora.Auth.Tokens;
using Garvora.Auth.Yc;
using Garvora.Core.Config;
using Garvora.Auth.Contour;

namespace Garvora.Auth.Sessions;

public interface IContourAuthPort
{
    Task<AuthTokens?> PasswordAsync(BrandInfo brand, string email, string password, CancellationToken ct);
    Task<AuthTokens?> RefreshAsync(AuthTokens tokens, CancellationToken ct);
    Task RevokeAsync(AuthTokens tokens, CancellationToken ct);
}

public enum NeedsSignInReason { WrongPassword, MfaRequired, NewPasswordRequired, PasswordResetRequired, NotConfirmed, Disabled, RateLimited, ProviderRejected, ProviderUnavailable, ProviderNeedsUser, LinkedElsewhere }
public enum PersonaMismatch { EmailMismatch, EmailUnverified, MainUnverified }

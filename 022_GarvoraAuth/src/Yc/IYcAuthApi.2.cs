/*
 * Auth port for one YC brand. It covers password login and registration, token refresh and logout,
 * code login with an optional PIN, and profile lookup. It also covers password reset and email
 * confirmation. Every call goes to the Brand it exposes.
 */
using Garvora.Auth.Tokens;
using Garvora.Core.Config;

namespace Garvora.Auth.Yc;

/// <summary>
/// The YC auth-port interface. <see cref="Brand"/> is the brand the calls go to.
/// </summary>
public interface IYcAuthApi
{
    BrandInfo Brand { get; }

    Task<AuthTokens> LoginAsync(string email, string password, string? ownerId = null, CancellationToken ct = default);
    Task<AuthTokens> RegisterAsync(string email, string password, CancellationToken ct = default);
    Task<YcRegistration> RegisterOwnerAsync(string email, string password, string lang, CancellationToken ct = default);
    /// <summary>
    /// Takes the refresh token from an earlier login, with the same optional ownerId as LoginAsync.
    /// </summary>
    Task<AuthTokens> RefreshAsync(string refreshToken, string? ownerId = null, CancellationToken ct = default);
    /// <summary>
    /// Logout is keyed by the refresh token, not the access token.
    /// </summary>
    Task LogoutAsync(string refreshToken, CancellationToken ct = default);
    Task<YcLoginCodeResult> LoginWithCodeAsync(string code, string? pin = null, CancellationToken ct = default);
    /// <summary>
    /// MeAsync and ResendConfirmEmailAsync take an access token, so they need an already signed-in
    /// session.
    /// </summary>
    Task<YcMe> MeAsync(string accessToken, CancellationToken ct = default);
    Task PasswordForgotAsync(string email, string? lang = null, CancellationToken ct = default);
    /// <summary>
    /// Pairs with PasswordForgotAsync: the email, the code and the new password are sent together.
    /// </summary>
    Task PasswordResetAsync(string email, string code, string newPassword, CancellationToken ct = default);
    Task<bool> ConfirmEmailAsync(string email, string code, CancellationToken ct = default);
    Task<bool> ResendConfirmEmailAsync(string accessToken, string lang, CancellationToken ct = default);
}

/*
 * Declares the account API bound to one brand: password login and refresh, each optionally scoped
 * by an owner id, plain and owner registration, logout by refresh token, and code login with an
 * optional PIN. It also covers a profile lookup by access token, password reset in two steps
 * (request, then code with the new password), and email confirmation with a resend that reports
 * success as a bool.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Garvora.Auth.Net;
using Garvora.Auth.Tokens;
using Garvora.Core.Config;

namespace Garvora.Auth.Yc;

public interface IYcAuthApi
{
    BrandInfo Brand { get; }
    Task<AuthTokens?> LoginAsync(string email, string password, string? ownerId = null, CancellationToken ct = default);
    Task<AuthTokens?> RegisterAsync(string email, string password, CancellationToken ct = default);
    Task<YcRegistration?> RegisterOwnerAsync(string email, string password, string lang, CancellationToken ct = default);
    Task<AuthTokens?> RefreshAsync(string refreshToken, string? ownerId = null, CancellationToken ct = default);
    Task LogoutAsync(string refreshToken, CancellationToken ct = default);
    Task<YcLoginCodeResult?> LoginWithCodeAsync(string code, string? pin = null, CancellationToken ct = default);
    Task<YcMe?> MeAsync(string accessToken, CancellationToken ct = default);
    Task PasswordForgotAsync(string email, string? lang = null, CancellationToken ct = default);
    Task PasswordResetAsync(string email, string code, string newPassword, CancellationToken ct = default);
    Task<bool> ConfirmEmailAsync(string email, string code, CancellationToken ct = default);
    Task<bool> ResendConfirmEmailAsync(string accessToken, string lang, CancellationToken ct = default);
}

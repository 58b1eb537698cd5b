/*
 * Immutable records describing the gateway's current-user profile, a code-login result with its
 * navigation settings, and a registration's tokens plus email-verification flag.
 */
namespace Garvora.Auth.Yc;

public sealed record YcMe(
    string UserId,
    string Email,
    bool EmailVerified,
    string? Status,
    string? ActiveOwner,
    string? ActiveRole);

/// <summary>Токены + поля deep-link'а.</summary>
public sealed record YcLoginCodeResult(
    YcUser User,
    Tokens.AuthTokens Tokens,
    string? TargetPage,
    bool RestrictNavigation,
    IReadOnlyList<string>? OrderStatusFilters,
    string? OrderDisplayMode);

public sealed record YcRegistration(Tokens.AuthTokens Tokens, bool EmailVerified);

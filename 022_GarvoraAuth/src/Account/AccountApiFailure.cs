/*
 * Carries one failed account or onboarding API call as a record: HTTP status, error code and retry
 * flag, plus optional server-sent details. Network() builds the status-0 offline failure and marks
 * it retryable.
 */
namespace Garvora.Auth.Account;

/// <summary>Typed account/onboarding API failure mirror.</summary>
public sealed record AccountApiFailure(
    int Status,
    string Code,
    bool Retryable,
    int? RetryAfterSec = null,
    string? Reason = null,
    IReadOnlyList<string>? Fields = null,
    string? NextAction = null,
    string? Cloud = null,
    string? Brand = null,
    string? App = null,
    IReadOnlyList<string>? AllowedScopes = null,
    string? CurrentAckVersion = null,
    int? MaxAuthAgeSeconds = null)
{
    public const string Offline = "offline";
    public const string InvalidResponse = "invalid_response";
    public const string AuthRequired = "auth_required";

    public static AccountApiFailure Network() => new(0, Offline, true);
}

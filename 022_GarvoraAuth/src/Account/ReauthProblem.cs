/*
 * Reasons a re-authentication attempt can fail, from rejected credentials to network errors.
 */
namespace Garvora.Auth.Account;

/// <summary>Why re-authentication failed.</summary>
public enum ReauthProblem
{
    BadCredentials,
    BadCode,
    WrongAccount,
    TooManyAttempts,
    Network,
    OtherMethod,
    Unknown,
}

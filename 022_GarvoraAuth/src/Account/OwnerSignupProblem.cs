using System.Collections.Generic;

namespace Garvora.Auth.Account;

/// <summary>
/// What went wrong during a failed signup attempt, normalized across providers
/// so the consuming onboarding UI can route the user to the right recovery path
/// without parsing provider-specific message strings.
///
/// <para>Kinds:</para>
/// <list type="bullet">
///   <item><term><see cref="OwnerSignupProblemKind.DuplicateEmail"/></term>
///     <description>The email is already registered. Route the user to sign-in
///       instead of showing a generic error.</description></item>
///   <item><term><see cref="OwnerSignupProblemKind.PolicyRejected"/></term>
///     <description>The signup was rejected by policy.
///       <c>Brand</c> is populated when the vendor flagged a brand-name guard
///       (e.g. Firebase blocking emails containing "firebase"); otherwise this
///       covers password-complexity and weak-password failures.</description></item>
///   <item><term><see cref="OwnerSignupProblemKind.MalformedInput"/></term>
///     <description>The vendor rejected the submitted email or password as
///       malformed before evaluating policy.</description></item>
///   <item><term><see cref="OwnerSignupProblemKind.RateLimited"/></term>
///     <description>Too many requests. Caller should back off; nothing is wrong
///       with the user's input.</description></item>
///   <item><term><see cref="OwnerSignupProblemKind.ServerError"/></term>
///     <description>Transport failure or a 5xx response. Typically retryable.</description></item>
///   <item><term><see cref="OwnerSignupProblemKind.ProtocolError"/></term>
///     <description>A malformed response body or a protocol-level invariant
///       violation. Not user-actionable.</description></item>
///   <item><term><see cref="OwnerSignupProblemKind.EmailPasswordNotEnabled"/></term>
///     <description>The vendor account does not have the email/password
///       provider enabled. <c>Code</c> carries the provider-specific error key
///       (e.g. Firebase's <c>OPERATION_NOT_ALLOWED</c>) for diagnostics.</description></item>
///   <item><term><see cref="OwnerSignupProblemKind.Unknown"/></term>
///     <description>An unrecognized vendor error code. Diagnostic signal that
///       the adapter needs mapping. Page and fall through to a generic message;
///       the raw <c>Code</c> is included for logging.</description></item>
/// </list>
///
/// <para>
/// Signup uses its own type instead of sharing <see cref="AccountProblem"/>
/// because signup is the only flow with a two-step shape (create → follow-up
/// sign-in) and the only one where duplicate-email is first-class. Forgot and
/// reset already map 1:1 to the right UI and don't benefit from a richer shape;
/// signup does.
/// </para>
/// </summary>
public sealed record OwnerSignupProblem(
    OwnerSignupProblemKind Kind,
    string? Code = null,
    bool Retryable = false,
    IReadOnlyList<string>? Fields = null,
    string? Reason = null,
    string? Brand = null);

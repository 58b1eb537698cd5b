namespace Garvora.Auth.Login;

/// <summary>
/// The outcomes of one device-code pairing poll (<c>POST /auth/device-code/exchange</c>).
/// </summary>
public abstract record DeviceCodePoll
{
    /// <summary>Keep polling at <paramref name="Interval"/> seconds.</summary>
    public sealed record Pending(int Interval) : DeviceCodePoll;

    /// <summary>429 <c>slow_down</c> — widen the poll interval (body <c>interval</c>, else twice the current one) and keep polling.</summary>
    public sealed record SlowDown(int Interval) : DeviceCodePoll;

    /// <summary>
    /// Both end the pairing; the client has already forgotten its poll secret and verifier.
    /// </summary>
    public sealed record Denied : DeviceCodePoll;
    public sealed record Expired : DeviceCodePoll;

    /// <summary>404 <c>not_found</c> — the pairing is gone.</summary>
    public sealed record NotFound : DeviceCodePoll;

    /// <summary>429 <c>rate_limited</c> — not <c>slow_down</c>; stop for <paramref name="RetryAfter"/> (the HTTP header) before polling again.</summary>
    public sealed record RateLimited(TimeSpan? RetryAfter) : DeviceCodePoll;

    /// <summary>
    /// Reached only after the session was adopted; Identity is Self unless the server reported
    /// device-staff.
    /// </summary>
    public sealed record SignedIn(DeviceCodeIdentity Identity) : DeviceCodePoll;

    /// <summary>Exchange HTTP failure, an unknown state, a malformed <c>tokens</c> envelope, or a refused adopt — stop polling.</summary>
    public sealed record Failed(string Reason) : DeviceCodePoll;
}

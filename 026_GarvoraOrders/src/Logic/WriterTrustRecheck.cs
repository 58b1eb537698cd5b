using Garvora.Auth.Aws;

namespace Garvora.Orders.Logic;

/// <summary>
/// Rate gate for re-verifying a Verified cached trust: at most one re-check per window, so a sustained outage
/// costs one failing read per window rather than one per request.
/// <para><c>_lastAt</c> records the time of the last re-check <b>attempt</b>, success or failure: resetting it on success would
/// let a flapping or partial read loop refetch every request.</para>
/// <para>Single-instance by design: the window is held in memory.</para>
/// </summary>
public sealed class WriterTrustRecheck
{
    private readonly long _minIntervalMs;
    private readonly Lock _lock = new();
    private long? _lastAt;

    public WriterTrustRecheck(long minIntervalMs = 60_000) => _minIntervalMs = minIntervalMs;

    /// <summary>
    /// True only for a cached Verified trust whose last re-check is older than the window. Non-Verified trust is never
    /// rechecked.
    /// </summary>
    public bool ShouldRecheck(WriterTrust? trust, long nowMs)
    {
        // The lock makes the check and the stamp one step, so two concurrent requests in the same
        // window cannot both get true.
        using var _ = _lock.EnterScope();
        if (trust != WriterTrust.Verified) return false;
        // The first call after construction always passes. A clock that moves backwards gives a
        // negative gap, which keeps the gate shut until the window has passed again.
        if (_lastAt is { } last && nowMs - last < _minIntervalMs) return false;
        _lastAt = nowMs;
        return true;
    }
}

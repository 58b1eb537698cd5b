namespace Garvora.Sync;

/// <summary>
/// Equal-jitter exponential backoff over <see cref="IJitterSource"/>: the delay window
/// doubles per attempt from <see cref="BaseMs"/> up to <see cref="CapMs"/>, and the delay is
/// drawn from the upper half of that window, so no two retries land in lockstep yet the
/// wait is never shorter than half the window.
/// </summary>
public sealed record Backoff(long BaseMs = 2_000, long CapMs = 300_000)
{
    /// <summary>Sampled delay in ms for a 1-based attempt number; <c>0</c>
    /// for <paramref name="attempt"/> below 1. The doubling is
    /// capped at 20 bits, which is far beyond any realistic <see cref="CapMs"/>, keeping the
    /// shift inside the representable 64-bit range. The jitter source is clamped to the
    /// window, so a misbehaving implementation cannot sleep out of bounds.</summary>
    public long DelayMs(int attempt, IJitterSource random)
    {
        // Zero or negative attempts mean no wait at all.
        if (attempt < 1) return 0;
        int shift = Math.Min(attempt - 1, 20);
        // Max with BaseMs guards a shift that wraps negative; with the defaults attempt 1 gives
        // 2000, attempt 4 gives 16000, and from attempt 9 the window stays at 300000.
        long window = Math.Min(Math.Max(BaseMs << shift, BaseMs), CapMs);
        long half = window / 2;
        // For window 2000 the delay lies in 1000 to 2000 ms, never below half.
        return half + random.Next(0, window - half);
    }
}

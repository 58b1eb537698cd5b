namespace Garvora.Courier.Core;

/// <summary>
/// How long loaded menu/location rows count as current before they are re-read.
/// </summary>
public static class LocationsFreshness
{
    /// <summary>
    /// One minute, e.g. last load at 0 ms and now 60_000 ms reloads.
    /// </summary>
    public const long MaxAgeMs = 60_000;

    /// <summary>
    /// Reload when forced, when there was no network load yet, or when the last one is at
    /// least the bound old.
    /// </summary>
    public static bool ShouldReload(long? lastNetworkAtMs, long nowMs, bool force, long maxAgeMs = MaxAgeMs) =>
        force || lastNetworkAtMs == null || nowMs - lastNetworkAtMs.Value >= maxAgeMs;
}

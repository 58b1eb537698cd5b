/*
 * Immutable record grouping concurrency caps, a prefetch flag, byte thresholds, a trim interval
 * and an optional revision.
 */
namespace Garvora.Pos.Data;

public sealed record MenuPhotoCacheLimits(
    int Parallel,
    int BackgroundParallel,
    bool PrefetchAllowed,
    long TargetBytes,
    long HighWaterBytes,
    long LowWaterBytes,
    long ReserveBytes,
    int DiskIoParallel,
    TimeSpan TrimInterval,
    long? Revision);

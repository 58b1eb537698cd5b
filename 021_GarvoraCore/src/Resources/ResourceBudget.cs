/*
 * Holds one immutable snapshot of resource limits (decoded-image memory, parallelism, disk, trim
 * thresholds and UI toggles) together with metadata saying which revision it is, why it was issued
 * and from what elapsed time it is valid. SameLimits compares only the limit values.
 * ResourceCeiling is a separate positional record of seven upper values.
 */
using System.Collections.Generic;
namespace Garvora.Core.Resources;
public sealed record ResourceBudget {
  /// <summary>
  /// Version defaults to 1, while every other number defaults to zero and every flag to false, so a
  /// budget created with no initializers allows no prefetch, effects or background polls.
  /// </summary>
  public int Version { get; init; } = 1;
  public long Revision { get; init; }
  public IReadOnlyList<string> Reasons { get; init; } = System.Array.Empty<string>();
  public long ValidAtElapsedMs { get; init; }
  public MemoryPressure PressureMode { get; init; }
  public long DecodedTotalBytes { get; init; }
  public long MenuDecodedBytes { get; init; }
  public long CustomerDecodedBytes { get; init; }
  public long WarmDecodedBytes { get; init; }
  public int WarmAheadRows { get; init; }
  public long MaxDecodedPixelsPerRequest { get; init; }
  public int DecodeParallel { get; init; }
  public int DownloadParallel { get; init; }
  public int BackgroundDownloadParallel { get; init; }
  public bool PrefetchAllowed { get; init; }
  public long DiskPhotoTargetBytes { get; init; }
  public long DiskReserveBytes { get; init; }
  public int DiskIoParallel { get; init; }
  public long TrimHighWaterBytes { get; init; }
  public long TrimLowWaterBytes { get; init; }
  public int TrimIntervalMin { get; init; }
  public bool EffectsAllowed { get; init; }
  public bool BackgroundUiPollsAllowed { get; init; }
  public int SamplingPeriodSec { get; init; }

  /// <summary>
  /// Revision, Reasons and ValidAtElapsedMs are left out, so budgets that differ only in metadata
  /// match here even though the record's generated Equals would tell them apart; a null argument
  /// throws NullReferenceException.
  /// </summary>
  public bool SameLimits(ResourceBudget other) =>
    Version == other.Version &&
    PressureMode == other.PressureMode &&
    DecodedTotalBytes == other.DecodedTotalBytes &&
    MenuDecodedBytes == other.MenuDecodedBytes &&
    CustomerDecodedBytes == other.CustomerDecodedBytes &&
    WarmDecodedBytes == other.WarmDecodedBytes &&
    WarmAheadRows == other.WarmAheadRows &&
    MaxDecodedPixelsPerRequest == other.MaxDecodedPixelsPerRequest &&
    DecodeParallel == other.DecodeParallel &&
    DownloadParallel == other.DownloadParallel &&
    BackgroundDownloadParallel == other.BackgroundDownloadParallel &&
    PrefetchAllowed == other.PrefetchAllowed &&
    DiskPhotoTargetBytes == other.DiskPhotoTargetBytes &&
    DiskReserveBytes == other.DiskReserveBytes &&
    DiskIoParallel == other.DiskIoParallel &&
    TrimHighWaterBytes == other.TrimHighWaterBytes &&
    TrimLowWaterBytes == other.TrimLowWaterBytes &&
    TrimIntervalMin == other.TrimIntervalMin &&
    EffectsAllowed == other.EffectsAllowed &&
    BackgroundUiPollsAllowed == other.BackgroundUiPollsAllowed &&
    SamplingPeriodSec == other.SamplingPeriodSec;
}
public sealed record ResourceCeiling(
  long DecodedTotalBytes,
  long WarmDecodedBytes,
  long MaxDecodedPixels,
  int DecodeParallel,
  int DownloadParallel,
  long DiskTargetBytes,
  int DiskIoParallel);

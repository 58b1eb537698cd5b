using System.Collections.Generic;

namespace Garvora.Core.Resources;

/// <summary>Free-disk tier → cache target (evredor Automation Protocol Section 30.20).
/// Tiers are upper-bound inclusive checks, first match wins (as RAM/CPU).</summary>
public sealed record DiskTier(long MaxFreeBytesInclusive, long TargetBytes);

/// <summary>
/// The evredor Automation Protocol Section 30.18 offer table — every bucket, divisor, ceiling
/// and tier, exactly as specified. XC0016 guard: every order and limit is frozen by
/// resource-policy/v1 (record exactly those limits, bump evredor-garvora PolicyVersion for any
/// change).
/// </summary>
public static class ResourcePolicyTable
{
    /// <summary>Offer/policy version — ResourcePolicyOfferV1.</summary>
    public const int PolicyVersion = 1;

    /// <summary>Resource snapshot schema version.</summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// The L suffix keeps every size product in long; 2 * GiB and 20 * GiB would overflow int
    /// arithmetic.
    /// </summary>
    public const long MiB = 1024L * 1024L;
    public const long GiB = 1024L * MiB;

    /// <summary>
    /// Worked example: 64 MiB available gives 8 MiB at /8, a 32 MiB customer ceiling at /2, and
    /// 2,097,152 pixels at /8 then /4 bytes per pixel.
    /// </summary>
    public const long AvailableDivisor = 8; // GetAvailable
    public const long ProcessBudgetDivisor = 4; // GetProcessBudget
    public const long ProcessHeadroomDivisor = 4; // GetProcessWorkingSet floor
    public const long WarmDivisor = 4; // WarmCeiling = process / 4
    public const long CustomerDivisor = 2; // CustomerCeiling = available / 2
    public const long PixelsBudgetDivisor = 8; // available / 8 / 4 bytes
    public const long MinVisiblePixels = 65_536; // evredor-pos MinDecoded floor
    public const long WarningDivisor = 2; // ramWarning = available / 2
    public const long CriticalDivisor = 4; // ramCritical = available / 4

    /// <summary>
    /// Two cores fall in CPU tier 1, which offers a parallel count of 2.
    /// </summary>
    public const int UnknownCores = 2;

    public const long UnknownDiskTargetBytes = 128 * MiB;
    /// <summary>
    /// 16 GiB capacity / 50 is about 328 MiB, under the 512 MiB minimum. 200 GiB / 50 is 4 GiB,
    /// over the 2 GiB maximum.
    /// </summary>
    public const long DiskReserveMinBytes = 512 * MiB;
    public const long DiskReserveMaxBytes = 2 * GiB;
    public const long DiskReserveCapacityDivisor = 50; // reserve = clamp(capacity / 50)
    /// <summary>
    /// For a 512 MiB target: headroom is 128 MiB, high water is about 51 MiB (/10), and low water
    /// is about 410 MiB (* 4 / 5).
    /// </summary>
    public const long DiskHeadroomDivisor = 4; // targetBytes / 4
    public const long TrimHighWaterDivisor = 10; // targetBytes / 10
    public const long TrimLowWaterNumerator = 4; // * 4
    public const long TrimLowWaterDenominator = 5; // / 5
    public const long LargeDiskFreeBytes = 20 * GiB; // > 20 GiB free
    /// <summary>
    /// 1,440 minutes is one day.
    /// </summary>
    public const int TrimIntervalLargeMin = 24 * 60;
    public const int TrimIntervalSmallMin = 15;

    public const int DiskIoSsd = 2;
    public const int DiskIoOther = 1;

    public const int SamplingPeriodSec = 60;

    /// <summary>Anti-oscillation: 5 minutes calm (evredor-pos AutoPolicy.RaiseCalm).</summary>
    public const long RaiseCalmMs = 300_000;

    /// <summary>Anti-oscillation: 3 samples calm.</summary>
    public const int RaiseCalmSamples = 3;

    /// <summary>Anti-oscillation: 60 s between raises.</summary>
    public const long RaiseSpacingMs = 60_000;

    /// <summary>Anti-oscillation: 25% headroom to raise.</summary>
    public const long RaiseDivisor = 4;
    public const long RaiseFloorDecodedBytes = MiB;
    public const long RaiseFloorPixels = 65_536;
    public const int RaiseFloorParallel = 1;
    public const long RaiseFloorDiskBytes = 16 * MiB;

    /// <summary>RAM tier for a given effective byte ceiling (ceiling inclusive).
    /// Null = unknown → smallest tier (Automation Protocol Section 22,
    /// ResourceUnknown).</summary>
    public static RamTier RamTierFor(long? effectiveRamBytes)
    {
        // A null reading means unknown and maps to the smallest tier, not the largest.
        if (effectiveRamBytes is not { } b) return RamTiers[0];
        foreach (var tier in RamTiers)
        {
            // Tiers must stay in ascending ceiling order, because the first tier whose bound is
            // not exceeded wins.
            if (b <= tier.MaxRamBytesInclusive) return tier;
        }

        // This is reached only if the last tier stops being long.MaxValue.
        return RamTiers[RamTiers.Count - 1];
    }

    /// <summary>CPU tier for a given effective core count (ceiling inclusive).</summary>
    public static CpuTier CpuTierFor(int cores)
    {
        // Zero or negative core counts match the first tier.
        foreach (var tier in CpuTiers)
        {
            if (cores <= tier.MaxCoresInclusive) return tier;
        }

        return CpuTiers[CpuTiers.Count - 1];
    }

    /// <summary>Cache target for a given free-disk byte count.</summary>
    public static long DiskTierTarget(long freeBytes)
    {
        // Negative free space matches the first tier. The first bound is int.MaxValue, which is 2
        // GiB minus one byte.
        foreach (var tier in DiskTiers)
        {
            if (freeBytes <= tier.MaxFreeBytesInclusive) return tier.TargetBytes;
        }

        return DiskTiers[DiskTiers.Count - 1].TargetBytes;
    }

    /// <summary>evredor Automation Protocol Section 30.18 RAM tiers (ceiling inclusive),
    /// in evredor-pos's exact order.</summary>
    public static readonly IReadOnlyList<RamTier> RamTiers =
    [
        new("s", 4 * GiB, 24 * MiB, 4 * MiB, 2, 2_073_600), // <= 4 GiB
        new("m", 12 * GiB - 1, 64 * MiB, 16 * MiB, 4, 4_194_304), // > 4 GiB .. <= 12 GiB - 1
        new("l", long.MaxValue, 192 * MiB, 48 * MiB, 8, 8_294_400), // >= 12 GiB
    ];

    /// <summary>evredor Automation Protocol Section 30.18 CPU tiers (ceiling inclusive).</summary>
    public static readonly IReadOnlyList<CpuTier> CpuTiers =
    [
        new(2, 1, 2), // <= 2 cores
        new(4, 2, 3), // <= 4 cores
        new(int.MaxValue, 3, 4), // > 4 cores
    ];

    /// <summary>Free-disk target tiers (upper-bound inclusive, first match wins —
    /// Automation Protocol Section 30.20):
    /// 128 MiB below 2 GiB free, 512 MiB up to 20 GiB free, 2 GiB above.</summary>
    public static readonly IReadOnlyList<DiskTier> DiskTiers =
    [
        new(int.MaxValue, 128 * MiB), // < 2 GiB
        new(20 * GiB, 512 * MiB), // <= 20 GiB
        new(long.MaxValue, 2 * GiB), // > 20 GiB
    ];
}

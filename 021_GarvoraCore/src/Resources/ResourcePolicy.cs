using System;
using System.Linq;
using System.Collections.Generic;

namespace Garvora.Core.Resources;

/// <summary>The evaluator's bounded carry: no clocks live here, only the last
/// monotonic instant, the gate's start and sample count, and each profile's own
/// last-raise instant (item 10). Restart, a snapshot with another
/// <c>schemaVersion</c> and a backward clock start the whole state over; a resume
/// starts the calm gate over.</summary>
public sealed record ResourcePolicyState
{
    public required ResourceBudget Budget { get; init; }
    public required ResourceCeiling Ceiling { get; init; }
    public long LastSampleElapsedMs { get; init; }
    public long? CalmSinceElapsedMs { get; init; }
    public int CalmSamples { get; init; }
    public long? LastMemoryRaiseElapsedMs { get; init; }
    public long? LastCpuRaiseElapsedMs { get; init; }
    public long? LastDiskRaiseElapsedMs { get; init; }
}

/// <summary>Pure policy math. No clock, no file: a snapshot and the prior state in, a
/// state out. Decisions are deterministic, hysteretic, and independent.</summary>
public static class ResourcePolicy
{
    public static ResourcePolicyState Evaluate(DeviceResourceSnapshot snapshot)
        => Evaluate(snapshot, null);
    public static ResourcePolicyState Evaluate(DeviceResourceSnapshot snapshot,
                                               ResourcePolicyState? previous)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var reasons = new List<string>();
        var target = Target(snapshot, reasons, out var tier);
        var now = snapshot.ElapsedMs;
        bool calm = IsCalm(snapshot);

        // A restart is forced by a first call, a budget or snapshot of another version, or a clock
        // that went backward. A backward clock would make every elapsed difference below negative,
        // so the calm and spacing arithmetic could not be trusted.
        bool restart = previous is null
                    || previous.Budget.Version != 1
                    || snapshot.SchemaVersion != 1
                    || now < previous.LastSampleElapsedMs;

        ResourceCeiling effective;
        long? calmSince;
        int calmSamples;
        long? computedMem, computedCpu, computedDisk;

        if (restart)
        {
            // The first evaluation has nothing to restart from, so it adds no restart reason.
            if (previous is not null) reasons.Add("policy:restart");
            // On restart the target is taken whole, with no hysteresis, and all three raise
            // instants are cleared, so the first raise after a restart is never spacing-blocked.
            effective = target;
            calmSince = calm ? now : null;
            calmSamples = calm ? 1 : 0;
            computedMem = computedCpu = computedDisk = null;
        }
        else
        {
            var p = previous!;
            // A resume counts only if it is stamped after the last sample, so one resume stamp
            // that is seen again on later snapshots does not keep resetting the calm gate.
            bool resumed = snapshot.ResumedAtElapsedMs is { } stamp
                        && stamp > p.LastSampleElapsedMs;
            if (resumed) reasons.Add("lifecycle:resumed");

            if (calm)
            {
                // The sample that ends a non-calm run or follows a resume opens a new calm window
                // of one sample at now.
                calmSince = resumed || p.CalmSinceElapsedMs is null ? now : p.CalmSinceElapsedMs;
                calmSamples = resumed || p.CalmSinceElapsedMs is null ? 1 : p.CalmSamples + 1;
            }
            else
            {
                calmSince = null;
                calmSamples = 0;
            }

            // The sustain gate covers the memory and CPU profiles. Disk is gated only
            // by its own raise spacing.
            bool gate = calm
                     && calmSamples >= 3
                     && calmSince is { } since
                     && now - since >= 300_000;
            bool memGate = gate && Spaced(p.LastMemoryRaiseElapsedMs, now);
            bool cpuGate = gate && Spaced(p.LastCpuRaiseElapsedMs, now);
            // Disk raises ignore calmness and depend only on the 60 s spacing.
            bool diskGate = Spaced(p.LastDiskRaiseElapsedMs, now);

            var prev = p.Ceiling;

            // Raises recover a quarter (or the floor, if larger) per profile per gate;
            // lowering is immediate (that is contained in Merge). Each raise sets its own
            // profile's instant, independently (item 10). else-if alone is not enough: a
            // single gate may recover both profiles at once, and a hold must be reported
            // only when no profile raised at all.
            bool memRaised = false, memHeld = false;
            bool cpuRaised = false, cpuHeld = false;
            bool diskRaised = false, diskHeld = false;
            // All memory fields share memGate and the same flags. In one call a profile can be
            // raised or held but never both, since its gate is the same for each of its fields.
            var warm = Merge(prev.WarmDecodedBytes, target.WarmDecodedBytes,
                             1_048_576, memGate,
                             ref memRaised, ref memHeld);
            var pixels = Merge(prev.MaxDecodedPixels, target.MaxDecodedPixels,
                               65_536, memGate,
                               ref memRaised, ref memHeld);
            var decodeParallel = (int)Merge(prev.DecodeParallel, target.DecodeParallel,
                                            1, cpuGate, ref cpuRaised, ref cpuHeld);
            var downloadParallel = (int)Merge(prev.DownloadParallel, target.DownloadParallel,
                                              1, cpuGate, ref cpuRaised, ref cpuHeld);
            var diskBytes = Merge(prev.DiskTargetBytes, target.DiskTargetBytes,
                                  16_777_216, diskGate,
                                  ref diskRaised, ref diskHeld);
            var diskParallel = (int)Merge(prev.DiskIoParallel, target.DiskIoParallel,
                                          1, diskGate, ref diskRaised, ref diskHeld);

            // The total is merged apart from warm, so the two can recover at different rates.
            // Build therefore caps warm at a quarter of the merged total again.
            long total = Merge(prev.DecodedTotalBytes, target.DecodedTotalBytes,
                               1_048_576, memGate,
                               ref memRaised, ref memHeld);

            effective = new ResourceCeiling(
                DecodedTotalBytes: total, WarmDecodedBytes: warm, MaxDecodedPixels: pixels,
                DecodeParallel: decodeParallel, DownloadParallel: downloadParallel,
                DiskTargetBytes: diskBytes, DiskIoParallel: diskParallel);

            // When a profile did not raise, its old instant is kept, so spacing always counts from
            // that profile's last actual raise.
            computedMem = memRaised ? now : p.LastMemoryRaiseElapsedMs;
            computedCpu = cpuRaised ? now : p.LastCpuRaiseElapsedMs;
            computedDisk = diskRaised ? now : p.LastDiskRaiseElapsedMs;
            if (memHeld) reasons.Add("hold:memory");
            if (cpuHeld) reasons.Add("hold:cpu");
            if (diskHeld) reasons.Add("hold:disk");
        }

        var budget = Build(snapshot, effective, tier, reasons);

        // Same limits as the prior budget: same revision, so a consumer reapplying
        // nothing has nothing to do. A restart always publishes a fresh revision:
        // a successor's 1 must never be mistaken for the prior instance's content (item 12).
        long revision = previous is null
            ? 1
            : (budget.SameLimits(previous.Budget) && !restart
                ? previous.Budget.Revision : previous.Budget.Revision + 1);
        budget = budget with { Revision = revision };
        return new ResourcePolicyState
        {
            Budget = budget,
            Ceiling = effective,
            LastSampleElapsedMs = now,
            CalmSinceElapsedMs = calmSince,
            CalmSamples = calmSamples,
            LastMemoryRaiseElapsedMs = computedMem,
            LastCpuRaiseElapsedMs = computedCpu,
            LastDiskRaiseElapsedMs = computedDisk,
        };
    }

    public static bool IsCalm(DeviceResourceSnapshot s)
        => s.Pressure is MemoryPressure.Normal or MemoryPressure.Warning
        && s.Thermal is not (ThermalState.Serious or ThermalState.Critical)
        && !s.Suspended;

    public static ResourceCeiling Target(DeviceResourceSnapshot s, List<string> reasons,
                                         out RamTier tier)
    {
        // Non-positive sizes count as unknown. The smaller known bound wins, for example a 4 GiB
        // device with a 2 GiB limit uses 2 GiB. Both unknown gives null.
        var ram = MinKnown(Positive(s.PhysicalBytes), Positive(s.EffectiveLimitBytes));
        tier = ResourcePolicyTable.RamTierFor(ram);
        reasons.Add(ram is null ? "ram:unknown" : "ram:" + tier.Id);

        long decoded = tier.DecodedTotalBytes;
        // Each cap lowers the tier value only if smaller, and it adds its reason only then.
        // Pressure halving or quartering applies after all caps.
        if (s.AvailableBytes is { } available)
            decoded = Cap(decoded, NonNegative(available) / 8, "cap:available", reasons);
        if (s.ProcessBudgetBytes is { } iosReady)
            decoded = Cap(decoded, NonNegative(iosReady) / 4, "cap:process-budget", reasons);
        if (s.ProcessHeadroomBytes is { } headroom)
            decoded = Cap(decoded, NonNegative(headroom) / 4, "cap:headroom", reasons);
        switch (s.Pressure)
        {
            case MemoryPressure.Warning:
                decoded /= 2;
                reasons.Add("pressure:warning");
                break;
            case MemoryPressure.Critical:
                decoded /= 4;
                reasons.Add("pressure:critical");
                break;
        }

        // The pixel limit follows the decoded budget at one pixel per 8 bytes, never below 65,536.
        // For example, 64 MiB gives 8,388,608 pixels, still capped by the tier.
        long maxPixels = Math.Min(tier.MaxDecodedPixels, Math.Max(65_536, decoded / 8));
        switch (s.Render)
        {
            case RenderAcceleration.Hardware:
                break; // hardware follows the normal tiers
            case RenderAcceleration.Software:
                // Software rendering is held to the pixel limit of the first RAM tier row.
                maxPixels = Math.Min(maxPixels, ResourcePolicyTable.RamTiers[0].MaxDecodedPixels);
                reasons.Add("render:software");
                break;
            case RenderAcceleration.Unknown:
                reasons.Add("render:unknown");
                break;
        }

        // Under critical memory pressure or a critical thermal state, nothing stays warm.
        long warm = s.Pressure == MemoryPressure.Critical
                 || s.Thermal == ThermalState.Critical
            ? 0
            : Math.Min(tier.WarmDecodedBytes, decoded / 4);

        // Effective cores win over logical ones; an unknown count takes the two-core row.
        var effectiveCores = Positive(s.EffectiveCores);
        // Zero or negative core counts count as unknown, so the logical count or the two-core row
        // is used instead.
        var cores = effectiveCores ?? Positive(s.LogicalCores);
        if (cores is null) reasons.Add("cpu:unknown");
        var cpu = ResourcePolicyTable.CpuTierFor(cores ?? 2);
        int decodeParallel = cpu.DecodeParallel;
        if (s.Thermal == ThermalState.Serious) reasons.Add("thermal:serious");
        if (s.Thermal == ThermalState.Critical) reasons.Add("thermal:critical");
        if (s.Pressure == MemoryPressure.Critical || s.Thermal is ThermalState.Serious or ThermalState.Critical)
            decodeParallel = 1; // background decodes stop before the customer path starves

        long disk;
        if (s.DiskFreeBytes is { } df)
        {
            long free = NonNegative(df);
            long reserve = DiskReserve(s.DiskCapacityBytes);
            long usable = Math.Max(0, free - reserve);
            // Example: 100 GiB capacity gives a 2 GiB reserve. With 10 GiB free, usable is 8 GiB
            // and the target is at most 2 GiB, further limited by the free-space tier.
            disk = Math.Min(ResourcePolicyTable.DiskTierTarget(free), usable / 4);
            if (free <= reserve) reasons.Add("disk:low");
        }
        else
        {
            disk = 134_217_728;
            reasons.Add("disk:unknown");
        }

        // A fast SSD keeps two reads in flight; a spinning disk keeps one, since
        // seek contention makes more than one costly (guide 4.3, diskIo).
        int diskParallel = s.DiskKind == DiskKind.Ssd ? 2 : 1;

        return new ResourceCeiling(decoded, warm, maxPixels, decodeParallel,
                                   cpu.DownloadParallel, disk, diskParallel);
    }

    /// <summary>One GiB of cache headroom per fifty GiB of disk, held between
    /// 512 MiB and 2 GiB; an unknown capacity uses the floor (guide 4.1).</summary>
    public static long DiskReserve(long? capacityBytes)
        => Math.Clamp(NonNegative(capacityBytes ?? 0) / 50,
                      536_870_912L,
                      2_147_483_648L);

    private static ResourceBudget Build(DeviceResourceSnapshot s, ResourceCeiling c,
                                        RamTier tier, List<string> reasons)
    {
        // Only an explicit true counts as low power; null is treated as off.
        bool lowPower = s.LowPowerMode is true;
        bool backgroundOk = s.Foreground;
        bool suspended = s.Suspended;
        if (!backgroundOk) reasons.Add("lifecycle:background");
        if (suspended) reasons.Add("lifecycle:suspended");
        if (lowPower) reasons.Add("power:low");

        // Nothing is kept warm in the background, while suspended or in low power. warmAhead drops
        // to zero with it.
        long warm = backgroundOk && !suspended && !lowPower
                 ? Math.Min(c.WarmDecodedBytes, c.DecodedTotalBytes / 4)
                 : 0;
        int warmAhead = warm > 0 ? tier.WarmAheadRows : 0;
        // Max guards against a zero parallelism coming from the table or ceiling.
        int decodeParallel = Math.Max(1, lowPower ? 1 : c.DecodeParallel);
        int downloadParallel = Math.Max(1, c.DownloadParallel);
        long? freeB = s.DiskFreeBytes is { } fb ? NonNegative(fb) : null;
        long diskReserve = DiskReserve(s.DiskCapacityBytes);
        // Unknown free space still allows prefetch. Free space at or below the reserve stops it,
        // and with it all background downloads.
        bool prefetch = freeB is not { } f || f > diskReserve;
        // One download slot is always left for foreground work. Low power keeps at most one
        // background slot.
        int backgroundParallel = downloadParallel - 1;
        if (!backgroundOk || suspended || s.Pressure == MemoryPressure.Critical || !prefetch)
            backgroundParallel = 0;
        else if (lowPower)
            backgroundParallel = Math.Min(backgroundParallel, 1);
        bool effects = s.Render == RenderAcceleration.Hardware
                    && backgroundOk && !suspended && !lowPower
                    && s.Pressure != MemoryPressure.Critical
                    && s.Thermal is not (ThermalState.Serious or ThermalState.Critical);
        bool backgroundPolls = backgroundOk && !suspended && !lowPower;

        // A volume with more than 20 GiB free trims once a day; otherwise, and when
        // the free space is unknown, every fifteen minutes.
        int trimIntervalMin = freeB is { } cap
            && cap > 21_474_836_480L
                ? 1440
                : 15;

        return new ResourceBudget
        {
            Version = 1,
            Reasons = [.. reasons],
            ValidAtElapsedMs = s.ElapsedMs,               // last input instant (item 12)
            PressureMode = s.Pressure,
            DecodedTotalBytes = c.DecodedTotalBytes,
            MenuDecodedBytes = c.DecodedTotalBytes,      // recommended floor for the critical lane
            CustomerDecodedBytes = c.DecodedTotalBytes / 2, // protected half for the active customer
            WarmDecodedBytes = warm,
            WarmAheadRows = warmAhead,
            MaxDecodedPixelsPerRequest = c.MaxDecodedPixels,
            DecodeParallel = decodeParallel,
            DownloadParallel = downloadParallel,
            BackgroundDownloadParallel = backgroundParallel,
            PrefetchAllowed = prefetch,
            DiskPhotoTargetBytes = c.DiskTargetBytes,
            DiskReserveBytes = diskReserve,
            DiskIoParallel = Math.Max(1, c.DiskIoParallel),
            TrimHighWaterBytes = c.DiskTargetBytes + c.DiskTargetBytes / 10,
            TrimLowWaterBytes = c.DiskTargetBytes * 4 / 5,
            TrimIntervalMin = trimIntervalMin,
            EffectsAllowed = effects,
            BackgroundUiPollsAllowed = backgroundPolls,
            SamplingPeriodSec = 60,
        };
    }

    // Raises are throttled: a quarter more (or the floor, if larger) per open gate,
    // never past the target. Lowering is always immediate.
    private static long Merge(long prev, long target, long floor, bool gate,
                              ref bool raised, ref bool held)
    {
        // Equal or lower targets apply at once. A zero prev still recovers, because the step is at
        // least the floor.
        if (target <= prev) return target;
        if (!gate)
        {
            held = true;
            return prev;
        }
        raised = true;
        long step = Math.Max(prev / 4, floor);
        // Example: prev 8 MiB, target 64 MiB, floor 1 MiB gives a step of 2 MiB and a result of 10
        // MiB. With prev 60 MiB the step is 15 MiB, which passes the target, so 64 MiB is
        // returned. Comparing against target - step keeps prev + step from overshooting.
        return prev <= target - step ? prev + step : target;
    }

    // Per-profile spacing gate (item 10): each profile raises at most once per
    // raise interval, independently — no shared quartet instant, no starvation
    // of one profile behind another's raises.
    private static bool Spaced(long? lastRaise, long now)
        => lastRaise is not { } last || now - last >= 60_000;

    private static long Cap(long value, long cap, string reason, List<string> reasons)
    {
        if (cap >= value) return value;
        reasons.Add(reason);
        return cap;
    }

    private static long NonNegative(long v) => v < 0 ? 0 : v;

    private static long? Positive(long? v) => v is > 0 ? v : null;

    private static int? Positive(int? v) => v is > 0 ? v : null;

    private static long? MinKnown(long? a, long? b)
        => a is { } x ? b is { } y ? Math.Min(x, y) : x : b;
}

public sealed record RamTier(string Id, long MaxRamBytesInclusive, long DecodedTotalBytes,
                             long WarmDecodedBytes, int WarmAheadRows, long MaxDecodedPixels);

public sealed record CpuTier(int MaxCoresInclusive, int DecodeParallel, int DownloadParallel);

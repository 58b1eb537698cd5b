namespace Garvora.Platform.Resources;

using System.Buffers.Binary;
using Garvora.Core.Resources;

/// <summary>Raw resource inputs that were not already part of <see cref="DeviceResourceSnapshot"/>.</summary>
public sealed record WindowsResourceFacts
{
    /// <summary>Memory load reported by Windows, zero through one hundred.</summary>
    public int? MemoryLoadPercent { get; init; }

    /// <summary>Whether Windows signaled low physical memory.</summary>
    public bool? LowMemory { get; init; }

    /// <summary>The input that produced the memory level.</summary>
    public string? PressureSource { get; init; }

    /// <summary>Working-set limit of the active job, when finite.</summary>
    public long? JobMemoryLimitBytes { get; init; }

    /// <summary>Volume root containing the cache path.</summary>
    public string? CacheVolumeRoot { get; init; }

    /// <summary>File system reported for the cache volume.</summary>
    public string? CacheFileSystem { get; init; }

    /// <summary>Removable, fixed, remote, or carrier-specific drive class.</summary>
    public WindowsDriveType CacheDriveType { get; init; }

    /// <summary>Windows storage bus identifier, when storage enumeration succeeded.</summary>
    public int? CacheBusType { get; init; }

    /// <summary>Normalized and OS-reported render engine facts.</summary>
    public WindowsRenderFacts Render { get; init; } = WindowsRenderFacts.Unknown;

    /// <summary>Battery charge percent, null without a deterministic battery.</summary>
    public int? BatteryPercent { get; init; }
}

/// <summary>A normalized device snapshot with auditable native inputs.</summary>
public sealed record WindowsResourceSample(
    DeviceResourceSnapshot Snapshot, WindowsResourceFacts Facts);

/// <summary>Deterministic interpretation shared by Windows sampling and its tests.</summary>
public static class WindowsResourceRules
{
    /// <summary>Percentage below which the device is conserving resources.</summary>
    public const int WarningFreePercent = 10;

    /// <summary>Percentage below which the device is under critical pressure.</summary>
    public const int CriticalFreePercent = 5;

    /// <summary>Windows storage bus type value for SD cards.</summary>
    public const int BusSd = 12;

    /// <summary>Windows storage bus type value for MMC cards.</summary>
    public const int BusMmc = 13;

    /// <summary>Windows storage bus type value for virtual disks.</summary>
    public const int BusVirtual = 14;

    /// <summary>Windows storage bus type value for file-backed virtual disks.</summary>
    public const int BusFileBackedVirtual = 15;

    /// <summary>Windows storage bus type value for NVMe drives.</summary>
    public const int BusNvme = 17;

    /// <summary>Windows storage bus type value for iSCSI targets.</summary>
    public const int BusIscsi = 9;
    /// <summary>Converts raw OS memory signals into one pressure level.</summary>
    public static MemoryPressure Pressure(
        bool? lowSignaled, long? totalBytes, long? availBytes,
        out string? source)
    {
        source = null;
        // A low-memory signal outranks the byte counts. A signal of false is only used when no
        // usable counts exist.
        if (lowSignaled == true)
        {
            source = "notification";
            return MemoryPressure.Critical;
        }

        if (totalBytes is > 0 && availBytes is >= 0)
        {
            source = "load";
            // Multiplying instead of dividing keeps the comparison exact in whole numbers. With
            // 8000 MiB total, 400 MiB free gives 40000, which is not below 40000, so exactly five
            // percent free is Warning, not Critical.
            var percent = availBytes.Value * 100L;
            if (percent < totalBytes.Value * CriticalFreePercent)
                return MemoryPressure.Critical;
            if (percent < totalBytes.Value * WarningFreePercent)
                return MemoryPressure.Warning;
            return MemoryPressure.Normal;
        }

        if (lowSignaled == false)
        {
            source = "notification";
            return MemoryPressure.Normal;
        }

        return MemoryPressure.Unknown;
    }

    /// <summary>Decodes the active power-status block without treating missing APIs as usage.</summary>
    public static (bool? OnBattery, bool? Saved, int? Percent) Power(WindowsPowerStatus? status)
    {
        if (status is not { } native)
            return (null, null, null);

        // In the power block, flag bit 128 marks a device with no system battery, so it never
        // counts as on battery. A flag of 255 means unknown, so the AC line value decides.
        bool? onBattery = native.BatteryFlag != 255 && (native.BatteryFlag & 128) != 0
            ? false
            : native.AcLineStatus switch { 0 => true, 1 => false, _ => null };
        bool? saved = native.SystemStatusFlag switch { 0 => false, 1 => true, _ => null };
        // Values above one hundred, such as the 255 that means unknown, become null.
        int? percent = native.BatteryLifePercent <= 100 ? native.BatteryLifePercent : null;
        return (onBattery, saved, percent);
    }

    /// <summary>Classifies removable media separately from remote and carrier-specific storage.</summary>
    public static DiskKind ClassifyDisk(
        WindowsDriveType driveType, WindowsStorageFacts? storage)
    {
        // The drive type is checked first, so remote volumes are classed as network even when
        // storage facts exist.
        if (driveType == WindowsDriveType.Remote)
            return DiskKind.Network;
        if (driveType is WindowsDriveType.NoRootDir or WindowsDriveType.RamDisk or WindowsDriveType.CdRom)
            return DiskKind.Unknown;
        if (storage is null)
            return DiskKind.Unknown;

        // Bus checks run before the seek penalty. SD and MMC count as eMMC, and virtual or
        // iSCSI buses hide the physical medium.
        if (storage.BusType is BusSd or BusMmc)
            return DiskKind.Emmc;
        if (storage.BusType is BusVirtual or BusFileBackedVirtual or BusIscsi)
            return DiskKind.Unknown;
        if (storage.BusType is BusNvme)
            return DiskKind.Ssd;
        return storage.SeekPenalty switch
        {
            true => DiskKind.Hdd,
            false => DiskKind.Ssd,
            _ => DiskKind.Unknown,
        };
    }

    public static int? DecodeBusType(ReadOnlySpan<byte> descriptor, int returned)
    {
        if (returned < 32 || descriptor.Length < 32)
            return null;

        // The size field at offset 4 reports how much of the descriptor was filled. The bus type
        // sits in the four bytes at offset 28, so both the returned count and that size must reach
        // 32.
        var size = BinaryPrimitives.ReadInt32LittleEndian(descriptor[4..]);
        return size < 32 ? null : BinaryPrimitives.ReadInt32LittleEndian(descriptor[28..]);
    }

    public static bool? DecodeSeekPenalty(ReadOnlySpan<byte> descriptor, int returned)
    {
        if (returned < 9 || descriptor.Length < 9)
            return null;

        // The seek-penalty answer is the single byte at offset 8, so at least nine bytes are
        // required.
        return descriptor[8] != 0;
    }

    /// <summary>Normalizes Windows render-tier facts while preserving their exact units and counts.</summary>
    public static WindowsRenderFacts ClassifyRender(
        int? tier,
        bool softwareOnlyProcess,
        double? scale = null,
        int? monitors = null,
        long? viewport = null)
    {
        // A software-only process overrides any tier. Tier 1 gives unknown acceleration, and a
        // null or negative tier gives unknown.
        var (acceleration, backend) = (softwareOnlyProcess, tier) switch
        {
            (true, _) => (RenderAcceleration.Software, "software-only"),
            (_, 0) => (RenderAcceleration.Software, "warp"),
            (_, 1) => (RenderAcceleration.Unknown, "dx-partial"),
            (_, >= 2) => (RenderAcceleration.Hardware, "dx"),
            _ => (RenderAcceleration.Unknown, "unknown"),
        };
        return new WindowsRenderFacts(
            acceleration,
            backend,
            tier is >= 0 and <= 2 ? tier : null,
            scale is > 0 ? scale : null,
            monitors is > 0 ? monitors : null,
            viewport is > 0 ? viewport : null);
    }

    /// <summary>The one deterministic log line tying activation, signal, budget, and outcome together.</summary>
    public static string Describe(ResourceBudget b, WindowsResourceSample s)
    {
        var a = s.Snapshot;
        var f = s.Facts;
        // Budget fields come before the bar and device readings after it. Unknown values print as
        // "?".
        return $"rev={b.Revision} reasons={string.Join(',', b.Reasons)} decoded={Mb(b.DecodedTotalBytes)}MiB decode={b.DecodeParallel} " +
            $"disk={Mb(b.DiskPhotoTargetBytes)}MiB io={b.DiskIoParallel} effects={(b.EffectsAllowed ? 1 : 0)} | " +
            $"ram={Mb(a.PhysicalBytes)} eff={Mb(a.EffectiveLimitBytes)} avail={Mb(a.AvailableBytes)} load={N(f.MemoryLoadPercent)} " +
            $"pressure={a.Pressure.ToString().ToLowerInvariant()}({f.PressureSource ?? "none"}) low={Flag(f.LowMemory)} " +
            $"cores={N(a.LogicalCores)}/{N(a.EffectiveCores)} vol={f.CacheFileSystem ?? "?"}:{f.CacheDriveType.ToString().ToLowerInvariant()}:{a.DiskKind.ToString().ToLowerInvariant()} " +
            $"free={Mb(a.DiskFreeBytes)}/{Mb(a.DiskCapacityBytes)} render={f.Render.Backend}:{a.Render.ToString().ToLowerInvariant()} tier={N(f.Render.Tier)} " +
            $"scale={f.Render.Scale?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"} battery={Flag(a.OnBattery)} saver={Flag(a.LowPowerMode)} " +
            $"fg={(a.Foreground ? 1 : 0)} sleep={(a.Suspended ? 1 : 0)}";
    }

    /// <summary>
    /// Floors to whole MiB, so 1,572,864 bytes prints as 1. Invariant culture keeps the line the
    /// same in every locale.
    /// </summary>
    internal static string Mb(long? v) => v is { } n ? (n / 1048576L).ToString(System.Globalization.CultureInfo.InvariantCulture) : "?";
    internal static string N(int? v) => v?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?";
    internal static string Flag(bool? v) => v is { } f ? f ? "1" : "0" : "?";
}

namespace Garvora.Core.Resources;

/// <summary>
/// One producer-side resource sample.
/// </summary>
public sealed record DeviceResourceSnapshot
{
    /// <summary>Serialized layout version; 1 for snapshots from this release.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Non-empty machine platform token.</summary>
    public string Platform { get; init; } = "";

    /// <summary>Time since sampler start; normally never negative.</summary>
    public long ElapsedMs { get; init; }

    /// <summary>UTC wall-clock sample time.</summary>
    public DateTimeOffset? SampledAtUtc { get; init; }

    /// <summary>Physical memory; zero and null mean unknown.</summary>
    public long? PhysicalBytes { get; init; }

    /// <summary>Effective memory limit, including a container limit if present.</summary>
    public long? EffectiveLimitBytes { get; init; }

    /// <summary>Remaining host-observable memory.</summary>
    public long? AvailableBytes { get; init; }

    /// <summary>Aggregate host memory pressure.</summary>
    public MemoryPressure Pressure { get; init; }

    /// <summary>Smaller of the process limit and available memory.</summary>
    public long? ProcessBudgetBytes { get; init; }

    /// <summary>Budget minus resident memory after the producer's floor.</summary>
    public long? ProcessHeadroomBytes { get; init; }

    /// <summary>Logical processors; zero and null mean unknown.</summary>
    public int? LogicalCores { get; init; }

    /// <summary>CPU observation constrained by affinity/quota, if known.</summary>
    public int? EffectiveCores { get; init; }

    /// <summary>Operating system thermal state.</summary>
    public ThermalState Thermal { get; init; }

    /// <summary>Total volume bytes for the cache; zero and null mean unknown.</summary>
    public long? DiskCapacityBytes { get; init; }

    /// <summary>Available volume bytes; zero is a real observation.</summary>
    public long? DiskFreeBytes { get; init; }

    /// <summary>Storage transport classification for the cache volume.</summary>
    public DiskKind DiskKind { get; init; }

    /// <summary>Hardware render capability, separate from budgets.</summary>
    public RenderAcceleration Render { get; init; }

    /// <summary>AC/battery observation; null means unknown.</summary>
    public bool? OnBattery { get; init; }

    /// <summary>Platform power-saver observation; null means unknown.</summary>
    public bool? LowPowerMode { get; init; }

    /// <summary>False while the application is inactive; true by default.</summary>
    public bool Foreground { get; init; } = true;

    /// <summary>Platform suspension state mirrored by an application model.</summary>
    public bool Suspended { get; init; }

    /// <summary>Optional resume timestamp/token from the host event source.</summary>
    public long? ResumedAtElapsedMs { get; init; }
}

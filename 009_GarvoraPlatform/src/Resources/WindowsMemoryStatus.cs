namespace Garvora.Platform.Resources;

/// <summary>Raw Windows physical-memory measurement.</summary>
public sealed record WindowsMemoryStatus(
    long? TotalPhysBytes,
    long? AvailPhysBytes,
    int? LoadPercent);

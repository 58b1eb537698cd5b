namespace Garvora.Platform.Resources;

/// <summary>Raw volume/drive measurement.</summary>
public sealed record WindowsVolumeFacts(
    string Root,
    long? CapacityBytes,
    long? FreeBytes,
    WindowsDriveType DriveType,
    string? FileSystem);

namespace Garvora.Core.Resources;

/// <summary>
/// Access transport of the volume holding a path, taken from the mount (not from rotational
/// latency: USB VMs report spinning media). Not a binary SSD switch.
/// </summary>
public enum DiskKind
{
    /// <summary>
    /// Unknown means the mount revealed no transport.
    /// </summary>
    Unknown,
    Hdd,
    Ssd,
    Emmc,
    Network
}

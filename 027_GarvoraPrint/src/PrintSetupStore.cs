using System.Text.Json;

namespace Garvora.Print;

/// Print module.
public static class PrintModule
{
    /// <summary>
    /// Module identifier string.
    /// </summary>
    public const string Name = "Garvora.Print";
}

/// Printer destination.
public enum PrintDestination
{
    /// The printer connected to this device.
    Device,

    /// The printer connected to the PC, using the PC queue.
    PcQueue
}

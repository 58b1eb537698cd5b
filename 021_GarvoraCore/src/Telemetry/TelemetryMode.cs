namespace Garvora.Core.Telemetry;

/// <summary>Global mode. Off sends nothing; Shadow executes exactly today's path and adds a
/// signed beside-the-side-effect POST; Enforce is human delivery plus the reliable line for
/// Critical and exit terminals</summary>
public enum TelemetryMode
{
    /// <summary>
    /// Member zero, so an unset mode is Off and sends nothing.
    /// </summary>
    Off,
    Shadow,
    Enforce,
}

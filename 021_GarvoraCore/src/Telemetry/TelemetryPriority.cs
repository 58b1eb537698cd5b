namespace Garvora.Core.Telemetry;

/// <summary>Reliable priorities are the product contract (exactly once), not a delivery
/// mode. Diagnostic adds diagnostic context to an ordinary cell, never a row and never a
/// notification</summary>
public enum TelemetryPriority
{
    /// <summary>
    /// Ordered by severity; only Critical gets Enforce's reliable line.
    /// </summary>
    Diagnostic,
    Notice,
    Error,
    Critical,
}

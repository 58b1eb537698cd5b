namespace Garvora.Orders.Shift;

/// <summary>
/// Returned from Clock action failure.
/// UI component should open target page depending on the failure reason.
/// </summary>
public enum ClockFix
{
    None,          // dismiss only
    Retry,         // transient blip: re-read → Replay
    ScanQr,        // no verified QR stamp: camera first
    AllowGeo,      // grant location permission on the phone
    Refresh,       // stale outlet config: clear so picks re-read
    /// <summary>
    /// Carries no remark; it is the last failure reason, for clocking out with checks still open.
    /// </summary>
    ConfirmOpenChecks,
}

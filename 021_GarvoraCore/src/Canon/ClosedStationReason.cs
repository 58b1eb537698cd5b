namespace Garvora.Core.Canon;

/// Whether a locked station's close came from an explicit host Mark-closed
/// (staff bearer) or only from the time-based schedule.
public enum ClosedStationReason
{
    Set,
    /// <summary>
    /// Schedule means no explicit Mark-closed was recorded.
    /// </summary>
    Schedule,
}

/*
 * Publishing state for tracked positions: idle, success, unsupported, rejected or failed.
 */
namespace Garvora.Delivery.Tracking;

public enum TrackPublishStatus
{
    Idle,
    Ok,
    Unsupported,
    Rejected,
    Failed,
}

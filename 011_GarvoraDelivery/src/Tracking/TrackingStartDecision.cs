/*
 * Says whether tracking starts, or which setting or permission blocks it.
 */
namespace Garvora.Delivery.Tracking;

public enum TrackingStartDecision
{
    Start,
    SkipBackgroundDisabled,
    SkipNoLocationPermission,
    SkipNoFgsLocationPermission,
}

/*
 * Outcome of starting location updates: started, permission denied, or unavailable.
 */
namespace Garvora.Delivery.Tracking;

public enum LocationStartResult
{
    Started,
    Denied,
    Unavailable,
}

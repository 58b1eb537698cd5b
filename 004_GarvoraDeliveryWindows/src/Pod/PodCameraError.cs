/*
 * Two enums for the camera: its lifecycle states and its failure kinds.
 */
namespace Garvora.Delivery.Windows.Pod;

public enum PodCameraState
{
    Starting,
    Live,
    Taken,
    NoCamera,
    NoAccess,
    Unavailable
}

public enum PodCameraError
{
    None,
    NoCamera,
    NoAccess,
    Unavailable
}

using Garvora.Camera.Data;
using Garvora.Camera.Recorder;

namespace Garvora.Camera;

// The screens the app can show.
public enum CameraScreenKind
{
    ModePicker,
    SignIn,
    Pair,
    Repair,
    Permission,
    Camera,
    ViewerList,
    ViewerDetail,
}

// Whether web video can work for a camera.
public enum VideoStatus
{
    /// <summary>
    /// The values line up with the video-state codes the bridge reports in its ack and refusals.
    /// </summary>
    Secure,
    BridgeOld,
    NeedsTlsPair,
    ServerUnavailable,
    OwnedByOtherDevice,
    TransferPending,
    CameraLimit,
}

// Why a viewer is blocked.
public enum ViewerBlock
{
    NeedsUpdate,
    NeedsTlsPair,
}

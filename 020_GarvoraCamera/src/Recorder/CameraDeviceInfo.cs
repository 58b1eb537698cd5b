using Garvora.Camera.Data;

namespace Garvora.Camera.Recorder;

/// <summary>
/// One capture device on the machine the recorder is running on.
/// </summary>
public sealed record CameraDeviceInfo(string Id, string Name, LensChoice Lens);

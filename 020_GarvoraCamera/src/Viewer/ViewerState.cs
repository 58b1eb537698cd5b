namespace Garvora.Camera.Viewer;

/// <summary>
/// The owner dashboard: whether the camera list is loading, the last list loaded (null before
/// the first), and the last load error.
/// </summary>
public sealed record ViewerState(bool Loading, IReadOnlyList<CameraDto>? Cameras, string? Error);

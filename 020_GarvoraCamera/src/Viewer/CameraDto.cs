/*
 * Holds a camera's id, name, online state, last-seen time and video.
 */
namespace Garvora.Camera.Viewer;

public sealed record CameraDto(
  string CameraId, string Name = "", bool Online = false, long LastSeenMs = 0, string? Video = null);

/*
 * Describes one camera by identifier and display name, with a flag marking it as back-facing.
 */
namespace Garvora.Scan.Windows.Camera;

public sealed record CameraInfo(string Id, string Name, bool IsBack);

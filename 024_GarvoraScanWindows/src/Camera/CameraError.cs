namespace Garvora.Scan.Windows.Camera;

/// <summary>Why <see cref="WindowsCamera.StartAsync"/> couldn't produce frames.</summary>
public enum CameraError
{
    /// <summary>
    /// Only None means frames are flowing.
    /// </summary>
    None,
    NoCamera,
    NoAccess,
    Unavailable,
}

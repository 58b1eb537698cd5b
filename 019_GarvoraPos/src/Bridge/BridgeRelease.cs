namespace Garvora.Pos.Bridge;

/// <summary>
/// A bridge build: its version, the installer URL, and the installer's
/// SHA-256 digest.
/// </summary>
public sealed record BridgeRelease(
    string Version, string InstallerUrl, string InstallerSha256);

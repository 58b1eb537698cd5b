namespace Garvora.Platform;

/// <summary>
/// Способ установки приложения.
/// </summary>
public enum InstallChannel
{
    /// <summary>
    /// Unpackaged means no package identity, so the WNS provider stays unavailable.
    /// </summary>
    Unpackaged,
    Store,
    Sideload
}

namespace Garvora.Platform;

/// <summary>
/// Канал установки приложения.
/// </summary>
public enum InstallChannel
{
    /// <summary>
    /// Zero is the default, so an unset value reads as Unpackaged.
    /// </summary>
    Unpackaged = 0,
    Store = 1,
    Sideload = 2,
}

namespace Garvora.Auth.Login;

/// <summary>
/// The <c>platformHint</c> sent with a device-code sign-in: <c>"linux"</c> on Linux, otherwise <c>"windows"</c>.
/// </summary>
public static class DeviceCodePlatform
{
    /// <summary>
    /// Every non-Linux system, macOS included, reports windows.
    /// </summary>
    public static string Current =>
        For(System.OperatingSystem.IsLinux());
    public static string For(bool linux) =>
        linux ? "linux" : "windows";
}

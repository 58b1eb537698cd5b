using Microsoft.Win32;

namespace Garvora.UI.Theme;

/// <summary>
/// Reads the OS appearance preference the way Windows defines it - the
/// personalization registry - instead of inferring it from a window
/// background.
/// </summary>
public static class SystemTheme
{
    private const string Personalize =
        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// <c>AppsUseLightTheme == 0</c>. An absent or unreadable value defaults
    /// to Light. Never throws on a registry fault.
    /// </summary>
    public static bool IsDark()
    {
        try
        {
            var key = Registry.CurrentUser.OpenSubKey(Personalize);
            using var _ = key;
            // The DWORD value reads back as int. A missing key, a missing value or any other value
            // type all yield Light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch (Exception ex) when (
            ex is System.Security.SecurityException
            or UnauthorizedAccessException
            or System.IO.IOException)
        {
            // Only the three exception types above are absorbed, and they also mean Light.
            return false;
        }
    }
}

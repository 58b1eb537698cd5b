/*
 * Tells whether Windows apps are set to dark mode by reading the per-user personalization registry
 * key.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Security;

namespace Garvora.UI.Theme;

public static class SystemTheme
{
    private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public static bool IsDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Personalize);
            // Dark only when the value is the integer 0; a missing key, a missing value or any
            // other value counts as light.
            return key?.GetValue("AppsUseLightTheme") is 0;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Registry access errors are treated as light.
            return false;
        }
    }
}

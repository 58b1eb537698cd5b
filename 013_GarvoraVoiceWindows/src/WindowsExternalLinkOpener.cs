using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Garvora.Voice.Windows;

/// <summary>
/// Opens an https URL in the OS default browser through the shell
/// (UseShellExecute). Only https is allowed: a javascript:/file: URL must
/// never reach the shell.
/// </summary>
public sealed class WindowsExternalLinkOpener : IVoiceExternalLinkOpener
{
    /// <summary>Stateless — one instance process-wide.</summary>
    public static readonly WindowsExternalLinkOpener Instance = new();

    /// <inheritdoc />
    public bool OpenUrl(string url)
    {
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Only shell launch failures become false. Other exception types still propagate to
            // the caller.
            return false;
        }
    }
}

using System.Diagnostics;
using Garvora.Auth.Social;

namespace Garvora.Auth.UI;

/// <summary>
/// The system browser — the "operates via the system default browser; no embedded
/// web view" rule, for the desktop Garvora apps (<c>PosAuthClients</c>).
/// <c>ProcessStartInfo.UseShellExecute = true</c> hands the URL to Windows' own
/// <c>http://</c> handler (whatever the user has set as default). The caller has
/// already bound the URL via <see cref="SocialIntent"/>.
/// </summary>
public static class SystemBrowser
{
    /// <summary>Open <paramref name="url"/> in the system default browser. Only
    /// <c>https://</c> is handed over — the provider authorisation leg is always
    /// https; anything else is a programming error, surfaced as <c>false</c>.</summary>
    public static bool Open(string url)
    {
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            using Process? p = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // A null Process still counts as success, because the shell may hand the URL to a
            // browser that is already running.
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // no handler / shell refused — the UI degrades to "couldn't open the browser"
            return false;
        }
    }
}

using System.ComponentModel;
using System.Diagnostics;

namespace Garvora.Pos.Print;

public static class PosSheetSystemPrint
{
    /// <summary>Deterministic host filename for an opaque PDF handoff.</summary>
    public static string FileName(string kind, DateTimeOffset? now = null)
    {
        // Anything but an ASCII letter, digit, '-' or '.' becomes '-', so "z report" gives
        // "z-report".
        var safe = new string(kind.Select(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' ? ch : '-').ToArray());
        // Repeatable only when now is given: one second past the Unix epoch gives
        // "garvora-receipt-1000.pdf".
        return $"garvora-{safe}-{(now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds()}.pdf";
    }

    /// <summary>
    /// Hands an opaque PDF to the host's document/print handler without parsing it.
    /// Failure is explicit false; callers should keep their own print semantics and global busy state.
    /// </summary>
    public static Task<bool> PrintAsync(byte[] pdf, string kind, int copies, CancellationToken ct = default)
    {
        try
        {
            var tempPath = Path.Combine(Path.GetTempPath(), FileName(kind));
            File.WriteAllBytes(tempPath, pdf);
            var psi = OperatingSystem.IsWindows()
                ? new ProcessStartInfo(tempPath) { UseShellExecute = true, Verb = "print" }
                : new ProcessStartInfo("xdg-open", [tempPath]) { UseShellExecute = false };
            using var p = Process.Start(psi);
            // On Windows the shell may hand the file to an already running handler and return no
            // process, so null still counts as success there.
            return Task.FromResult(p is not null || OperatingSystem.IsWindows());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            return Task.FromResult(false);
        }
    }
}

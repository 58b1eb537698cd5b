using System.Diagnostics;
using System.Globalization;

namespace Garvora.Camera.Clips;

/// <summary>
/// The clip cut on ffmpeg: the planned parts joined by the concat demuxer, each trimmed to its
/// in-range offsets, by stream copy (segments carry a keyframe a second). Its <see cref="Cut"/> is
/// the <see cref="ClipWorker.Cutter"/>.
/// </summary>
public sealed class ClipCutter(string ffmpeg = "ffmpeg", Action<string>? log = null)
{
    /// <summary>Cutting a ten-minute clip by copy takes seconds; a cut still running after this is
    /// given up.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

    /// <summary>A failed cut leaves no output behind, so the worker never uploads half a clip.</summary>
    public bool Cut(string segmentsDir, IReadOnlyList<ClipPlan.Part> parts, string outFile)
    {
        var list = outFile + ".txt";
        File.WriteAllLines(list, parts.SelectMany(p => new[]
        {
            "file '" + Path.GetFullPath(Path.Combine(segmentsDir, p.Name)).Replace("'", "'\\''") + "'",
            "inpoint " + Seconds(p.StartOffsetMs),
            "outpoint " + Seconds(p.EndOffsetMs),
        }));
        var ok = false;
        try
        {
            var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-nostdin", "-f", "concat", "-safe", "0",
                         "-i", list, "-c", "copy", "-avoid_negative_ts", "make_zero", "-movflags", "+faststart", "-y", outFile })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi) ?? throw new IOException("ffmpeg did not start");
            var errors = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(Timeout)) { p.Kill(entireProcessTree: true); p.WaitForExit(); }
            ok = p.ExitCode == 0 && new FileInfo(outFile) is { Exists: true, Length: > 0 };
            if (!ok) log?.Invoke("clip cut failed: " + errors.Result.Trim());
            return ok;
        }
        finally
        {
            File.Delete(list);
            if (!ok) File.Delete(outFile);
        }
    }

    static string Seconds(long ms) => (ms / 1000.0).ToString("0.000", CultureInfo.InvariantCulture);
}

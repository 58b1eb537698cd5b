using System.Globalization;
using Garvora.Camera.Recorder;

namespace Garvora.Camera.Data;

/// <summary>
/// Shared display helpers: byte sizes, relative time, and the settings-screen
/// archive-hours estimator computed from the target bitrate for the chosen
/// quality / fps / bitrate mode.
/// </summary>
public static class Formats
{
    public static string Ago(long ageMs,
        string justNow, Func<long, string> seconds, Func<long, string> minutes, Func<long, string> hours)
    {
        // Negative ages, for example from clock skew, are treated as zero and show as just now.
        long ms = Math.Max(ageMs, 0);
        // The number passed to the formatter is floored, so 59,999 ms gives seconds(59).
        if (ms < 60_000)
            return ms < 5_000 ? justNow : seconds(ms / 1000);
        if (ms < 3_600_000)
            return minutes(ms / 60_000);
        return hours(ms / 3_600_000);
    }

    /// <summary>Short human byte size ("12 MB", "1.5 GB") - whole MB
    /// below 1 GB, one decimal GB above.</summary>
    public static string Bytes(long bytes)
    {
        double mb = bytes / (1024.0 * 1024.0);
        // The cutoff is at 1024 MB; 1.5 GiB shows as "1.5 GB", and the invariant culture always
        // uses '.' as the decimal point.
        return mb < 1024
            ? $"{mb.ToString("0", CultureInfo.InvariantCulture)} MB"
            : $"{(mb / 1024.0).ToString("0.0", CultureInfo.InvariantCulture)} GB";
    }

    /// <summary>Hours of video the archive holds, as a raw number;
    /// <see cref="EstimatedArchiveHours"/> formats it as a string.</summary>
    public static double ArchiveHours(CameraSettings s)
    {
        int bps = BitrateTable.TargetBitrate(s.Quality, s.Fps, s.BitrateMode);
        // A zero or negative target bitrate gives 0 rather than dividing by zero.
        if (bps <= 0) return 0;
        // Bytes divided by bytes per second gives seconds, then divided by 3600 gives hours; 4 GiB
        // at 2,000,000 bps is 4,294,967,296 / 250,000 / 3600 ≈ 4.8 h.
        return CameraSettingsWire.Bytes(s.Archive) / (bps / 8.0) / 3600.0;
    }

    /// <summary>Settings-screen readout: how many hours of video the archive
    /// will hold at the currently-selected quality / fps / bitrate ladder
    /// choice. One decimal under 10 h, whole number at/above.</summary>
    public static string EstimatedArchiveHours(CameraSettings s)
    {
        double hours = ArchiveHours(s);
        if (hours <= 0) return "0";
        return hours < 10
            ? hours.ToString("0.0", CultureInfo.InvariantCulture)
            : Math.Round(hours, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
    }
}

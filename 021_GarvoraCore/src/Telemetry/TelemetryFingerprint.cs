using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Core.Telemetry;

/// <summary>
/// Groups repeats of one fault: the same app, kind and error class with the same top frames (or,
/// without a stack, the same message up to its numbers) give the same 16-hex fingerprint; an HTTP
/// failure is keyed by method, normalized URL, status and code.
/// </summary>
public static class TelemetryFingerprint
{
    private const int Frames = 5;
    private static readonly Regex Digits = new(@"\d+", RegexOptions.CultureInvariant);

    /// <summary>The canonical text the fingerprint hashes.</summary>
    public static string Input(FingerprintInput i)
    {
        var parts = new List<string> { i.App, i.Kind };
        if (i.Kind == "http")
        {
            parts.Add(i.Method?.ToUpperInvariant() ?? "");
            parts.Add(i.Url is null ? "" : TelemetryScrub.NormalizeUrl(i.Url));
            parts.Add(i.Status?.ToString(CultureInfo.InvariantCulture) ?? "");
            parts.Add(i.Code ?? "");
        }
        else
        {
            parts.Add(i.ErrorName ?? "");
            var frames = (i.Stack ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(Frames).ToList();
            parts.Add(frames.Count > 0 ? string.Join("\n", frames) : Digits.Replace(i.Message ?? "", "0"));
        }
        return string.Join("|", parts);
    }

    /// <summary>The first 16 hex digits of the SHA-256 of <paramref name="input"/>.</summary>
    public static string Fingerprint(string input) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(input)))[..16];
}

using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Core.SupportDiag;

namespace Garvora.Core.Telemetry;

/// <summary>
/// The scrubbing floor of every telemetry text: URL queries, JWTs, bearer values, e-mails, card and
/// phone numbers go the way <see cref="DiagScrub"/> takes them; denied keys lose their values.
/// </summary>
public static class TelemetryScrub
{
    private static readonly Regex IdSegment = new(
        @"^(?:\d+|[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}|(?=[A-Za-z_-]*\d)[A-Za-z0-9_-]{16,})$",
        RegexOptions.CultureInvariant);

    /// <param name="scrubPaths">Also turn user directories in file paths into "~".</param>
    /// <param name="keepDigits">Leave digit runs alone (a user agent's version and build numbers
    /// are no card or phone).</param>
    public static string ScrubString(string? s, bool scrubPaths = false, bool keepDigits = false)
    {
        if (string.IsNullOrEmpty(s)) return s ?? "";
        var t = scrubPaths ? TelemetryV2.StripUserDirs(s) : s;
        if (!keepDigits) return DiagScrub.ScrubString(t);
        t = DiagScrub.UrlQuery.Replace(t, m => m.Groups[1].Value);
        t = DiagScrub.Jwt.Replace(t, "[redacted]");
        t = DiagScrub.Bearer.Replace(t, m => m.Groups[1].Value + " [redacted]");
        return DiagScrub.Email.Replace(t, m => m.Groups[1].Value + "***@" + m.Groups[2].Value);
    }

    /// <summary>A copy with every string scrubbed and denied keys redacted.</summary>
    public static JsonObject ScrubObject(JsonObject data) => (JsonObject)DiagScrub.ScrubNode(data)!;

    /// <summary>A key whose value must never be sent (token, password, cookie, pin …).</summary>
    public static bool IsDeniedKey(string key) => DiagScrub.IsSecretKey(key);

    /// <summary>The URL without query or fragment, id-like path segments (numbers, GUIDs, long
    /// tokens with digits) replaced by ":id", so "/orders/123?x=1" reads "/orders/:id".</summary>
    public static string NormalizeUrl(string url)
    {
        var cut = url.IndexOfAny(['?', '#']);
        var path = cut >= 0 ? url[..cut] : url;
        var scheme = path.IndexOf("://", StringComparison.Ordinal);
        // The host stays as it is; only the segments after it are looked at.
        var start = scheme >= 0 ? path.IndexOf('/', scheme + 3) : 0;
        if (start < 0) return path;
        var segments = path[start..].Split('/');
        for (var i = 0; i < segments.Length; i++)
            if (IdSegment.IsMatch(segments[i])) segments[i] = ":id";
        return path[..start] + string.Join('/', segments);
    }

    /// <summary>At most <paramref name="max"/> characters.</summary>
    [return: NotNullIfNotNull(nameof(s))]
    public static string? Cut(string? s, int max) => s is null || s.Length <= max ? s : s[..max];
}

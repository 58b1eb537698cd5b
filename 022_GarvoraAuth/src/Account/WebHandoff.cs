using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Auth.Net;

namespace Garvora.Auth.Account;

/// <summary>Outcome of a web-handoff issue attempt; the error is a short machine code.</summary>
public sealed record WebHandoffIssue(string? Code, string? Error)
{
    public bool Ok => Code is not null;
    public static WebHandoffIssue Fail(string error) => new(null, error);
}

/// <summary>
/// Cross-surface deep link (app → web), issue side. The bearer session is traded for a
/// single-use link code that the web page redeems.
/// </summary>
public static class WebHandoff
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// 14 characters from the same Crockford base32 alphabet used by support codes.
    /// </summary>
    private static readonly Regex CodeRe = new("^[0-9A-HJKMNP-TV-Z]{14}\\z", RegexOptions.CultureInvariant);
    public const string LinkCodePath = "/auth/link-code";
    /// <summary>The handoff page: <c>BASE/LOCALE/app-handoff/#lk=CODE</c>.</summary>
    public const string PagePath = "app-handoff/";

    /// <summary>POST /auth/link-code over <paramref name="http"/> with the Origin header
    /// (omitted when <paramref name="origin"/> is blank). Normalized 14-char code or a short
    /// error code.</summary>
    public static async Task<WebHandoffIssue> IssueAsync(AuthHttp http, string apiBase, string bearer,
        string? origin, CancellationToken ct = default)
    {
        // A null or empty bearer fails before any request is made. A whitespace-only bearer is
        // still sent.
        if (string.IsNullOrEmpty(bearer)) return WebHandoffIssue.Fail("no_session");
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(origin))
            headers["Origin"] = origin!.TrimEnd('/');
        AuthReply reply;
        // Only exceptions that AuthHttp.IsNetwork accepts become "network". Any other exception
        // propagates to the caller.
        try
        {
            reply = await http.SendAsync(HttpMethod.Post, apiBase.TrimEnd('/') + LinkCodePath,
                Encoding.UTF8.GetBytes("{}"), "application/json", bearer, headers, ct, Timeout).ConfigureAwait(false);
        }
        catch (Exception e) when (AuthHttp.IsNetwork(e)) { return WebHandoffIssue.Fail("network"); }
        if (!reply.IsSuccess) return WebHandoffIssue.Fail(ErrorCode(reply));
        // The code is trimmed and uppercased before the 14-character check, so a lowercase code
        // from the server is accepted.
        var code = reply.Json?["code"] is JsonValue v && v.TryGetValue<string>(out var c)
            ? c.Trim().ToUpperInvariant() : null;
        return code is not null && CodeRe.IsMatch(code) ? new WebHandoffIssue(code, null) : WebHandoffIssue.Fail("bad_response");
    }

    /// <summary>Error-body code, tolerating both the old flat string and the nested guard
    /// object (<c>{"error":{"code":"windows_only"}}</c>).</summary>
    private static string ErrorCode(AuthReply r)
    {
        // Order of precedence is a flat string, then the nested code, else "http_" plus the
        // status, for example "http_500".
        var e = r.Json?["error"];
        if (e is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s)) return s;
        if (e is JsonObject o && o["code"] is JsonValue ov && ov.TryGetValue<string>(out var os) && !string.IsNullOrWhiteSpace(os))
            return os;
        return "http_" + r.Status;
    }

    /// <summary>The handoff URL for the POS Design page. The code, device, platform and the
    /// optional <paramref name="location"/> are percent-encoded.</summary>
    public static string PosDesignUrl(string adminWebBase, string locale, string code,
        string deviceId, string platform, string? location)
    {
        var sb = new StringBuilder();
        // Parameters go after '#', so browsers keep them out of the page request. adminWebBase and
        // locale are inserted without escaping.
        sb.Append(adminWebBase.TrimEnd('/')).Append('/').Append(locale).Append('/').Append(PagePath)
          .Append("#lk=").Append(Uri.EscapeDataString(code))
          .Append("&to=pos-design")
          .Append("&device=").Append(Uri.EscapeDataString(deviceId))
          .Append("&platform=").Append(Uri.EscapeDataString(platform));
        // location is added only when it is non-empty.
        if (!string.IsNullOrEmpty(location)) sb.Append("&location=").Append(Uri.EscapeDataString(location));
        return sb.ToString();
    }
}

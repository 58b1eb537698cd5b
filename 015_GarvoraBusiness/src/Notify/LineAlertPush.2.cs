namespace Garvora.Business.Notify;

// Line-alert push contract: matching, presentation text, dedup key, launch
// extras and admin Web URL resolution (the OS toast/launch mechanics are host code).

/// <summary>The PBX line-alert FCM data shape.</summary>
public static class LineAlertPush
{
    public const string ChatType = "work-chat";
    public const string Alert = "pbx.line";

    public static bool Matches(IReadOnlyDictionary<string, string>? d)
        => d != null && d.GetValueOrDefault("type") == ChatType
                     && d.GetValueOrDefault("alert") == Alert;

    /// <summary>Account-relative Web navigation only (`/telephony?…`, never a
    /// protocol-relative, backslash, scheme, or quote/whitespace-polluted
    /// value).</summary>
    public static string? SafeAdminPath(string? link)
    {
        var p = (link ?? "").Trim();
        // Rejects "//host" and "/\host", either of which can be read as a reference to another
        // host.
        if (!p.StartsWith('/') || p.StartsWith("//", StringComparison.Ordinal)
                               || p.StartsWith("/\\", StringComparison.Ordinal)) return null;
        // Paths longer than 512 characters are refused outright rather than truncated.
        if (p.Length > 512) return null;
        foreach (var c in p)
            if (char.IsWhiteSpace(c) || c is '"' or '\'' or '<' or '>') return null;
        return p;
    }

    /// <summary>Presentation text + dedup key, or null when the payload is not
    /// a line alert.</summary>
    public static LineAlertNotice? Present(IReadOnlyDictionary<string, string>? d)
    {
        if (!Matches(d)) return null;
        string? Pick(params string[] keys) => keys
            .Select(k => NonBlank(d!.GetValueOrDefault(k)))
            .FirstOrDefault(v => v != null);

        // Each name in the list is tried in order, and blank values are skipped: an all-space
        // title falls through to fromName.
        var title = Pick("title", "fromName") ?? "Garvora";
        var body = Pick("body", "preview") ?? "";
        var msgId = Pick("messageId", "eventId");

        var extras = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only non-blank values among the fixed launch keys are forwarded, and any other data keys
        // are dropped.
        foreach (var k in LaunchKeys) if (Pick(k) is { } v) extras[k] = v;

        return new LineAlertNotice(
            title,
            body,
            SafeAdminPath(d!.GetValueOrDefault("link")),
            msgId == null ? null : "pbx-line:" + msgId,
            extras);
    }

    /// <summary>The data keys forwarded as launch extras.</summary>
    static readonly string[] LaunchKeys =
        ["type", "alert", "link", "loc", "messageId", "channelId", "eventId"];

    /// <summary>Compose an admin Web URL from a configured base, a
    /// locale, and a server `link`. The base may carry a trailing slash; an
    /// empty path defaults to the telephony lines page, and anything fancier
    /// than an account-relative path yields null.</summary>
    public static string? WebUrl(string? adminWebBase, string? lang, string? path)
    {
        var baseUrl = (adminWebBase ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0) return null;
        // Only a null or empty path gets the default page; a whitespace-only path goes through
        // validation, fails, and yields null.
        var target = string.IsNullOrEmpty(path) ? "/telephony?tab=lines" : SafeAdminPath(path);
        if (target == null) return null;
        var l = string.IsNullOrWhiteSpace(lang) ? "en" : lang!.Trim();
        return baseUrl + "/" + l + target;
    }

    static string? NonBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}

/// <summary>A line alert resolved for presentation.</summary>
public sealed record LineAlertNotice(
    string Title,
    string Body,
    /// <summary>Validated account-relative path (starts `/`), or null.</summary>
    string? Link,
    /// <summary>Dedup/identity `pbx-line:<messageId|eventId>`, or null.</summary>
    string? Key,
    /// <summary>Exactly the FCM data entries to forward afterwards.</summary>
    IReadOnlyDictionary<string, string> LaunchExtras);

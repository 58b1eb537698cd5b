namespace Garvora.Business.Notify;

/// <summary>
/// Pure translation of the server's `type=work-chat,alert=pbx.line` push into a
/// harmless admin deep link. `link` is untrusted data: every accepted route must
/// be `/`-rooted and must not contain authority or markup characters before the
/// shell resolves it to an ADMIN URL.
/// </summary>
public static class LineAlertPush
{
    public const string ChatType = "work-chat";
    public const string Alert = "pbx.line";

    /// <summary>
    /// The event is not checked. Any work-chat packet that carries this alert matches, and
    /// GuestChatPush.Matches rejects exactly those packets, so the two never both claim one packet.
    /// </summary>
    public static bool Matches(IReadOnlyDictionary<string, string>? d) =>
        d is not null
        && d.GetValueOrDefault("type") == ChatType
        && d.GetValueOrDefault("alert") == Alert;

    /// <summary>
    /// Relative only, at most 512 characters, no network-path or backslash
    /// authority form, no whitespace, quote or angle-bracket character.
    /// </summary>
    public static string? SafeAdminPath(string? link)
    {
        var p = (link ?? "").Trim();
        // A leading "//" or "/\" would be read as a network path. Length is measured after
        // trimming.
        if (!p.StartsWith('/') || p.StartsWith("//", StringComparison.Ordinal)
            || p.StartsWith("/\\", StringComparison.Ordinal) || p.Length > 512)
            return null;
        // These characters are rejected anywhere in the path, not only at its start.
        foreach (var c in p)
            if (char.IsWhiteSpace(c) || c is '"' or '\'' or '<' or '>') return null;
        return p;
    }

    public static LineAlertNotice? Present(IReadOnlyDictionary<string, string>? d)
    {
        if (!Matches(d)) return null;
        // The fixed title is used only when both title and fromName are blank.
        var title = NonBlank(d!.GetValueOrDefault("title"))
                 ?? NonBlank(d.GetValueOrDefault("fromName"))
                 ?? "Garvora";
        var body = NonBlank(d.GetValueOrDefault("body"))
                ?? NonBlank(d.GetValueOrDefault("preview"))
                ?? "";
        // An unsafe link yields a null path, but the notice is still produced, and the raw link is
        // still copied into the launch data below.
        var path = SafeAdminPath(d.GetValueOrDefault("link"));
        var message = NonBlank(d.GetValueOrDefault("messageId"))
                   ?? NonBlank(d.GetValueOrDefault("eventId"));
        var launch = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in LaunchKeys)
        {
            var value = NonBlank(d.GetValueOrDefault(key));
            if (value is not null) launch[key] = value;
        }
        // The dedup key is per message only. This notice carries no collapse key.
        return new LineAlertNotice(title, body, path,
            message is null ? null : "pbx-line:" + message, launch);
    }

    /// <summary>
    /// Resolve a validated admin route against the admin web base and language
    /// the calling shell booted with. Without a path it opens the telephony
    /// lines tab. `SafeAdminPath` is an early filter, not the safety boundary.
    /// </summary>
    public static string? WebUrl(string adminWebBase, string lang, string? path)
    {
        // Trailing slashes are stripped so that exactly one '/' joins base and language. A blank
        // base gives null.
        var b = (adminWebBase ?? "").Trim().TrimEnd('/');
        if (b.Length == 0) return null;
        // An empty path opens the default lines route. A non-empty path is validated again here,
        // and one that fails gives null rather than the default route.
        var p = string.IsNullOrEmpty(path) ? "/telephony?tab=lines" : SafeAdminPath(path);
        if (p is null) return null;
        var l = string.IsNullOrWhiteSpace(lang) ? "en" : lang.Trim();
        // For example, base "B/", lang " ru " and path null give "B/ru/telephony?tab=lines".
        return b + "/" + l + p;
    }

    private static string? NonBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static readonly string[] LaunchKeys =
        ["type", "alert", "link", "loc", "messageId", "channelId", "eventId"];
}

public sealed record LineAlertNotice(
    string Title,
    string Body,
    string? WebPath,
    string? DedupKey,
    IReadOnlyDictionary<string, string> LaunchData);

namespace Garvora.Business.Menu;
/// <summary>The per-channel write rule (client convenience only; authorization is server-side):
/// owner → all channels; a "menu" or "settings" section grant → Web only; platforms → owner only.</summary>
public static class ChannelRights
{
    public static readonly System.Collections.Generic.IReadOnlySet<string> WebSections =
        new System.Collections.Generic.HashSet<string> { "menu", "settings" };

    /// <summary>
    /// Owners pass for every channel. Section names are trimmed and lowercased, so " Menu " grants
    /// Web. Null or empty sections never grant anything.
    /// </summary>
    public static bool CanEdit(SalesChannel channel, bool isOwner, System.Collections.Generic.IReadOnlyCollection<string>? sections) =>
        isOwner || (!SalesChannels.IsPlatform(channel)
                    && sections is not null && sections.Any(s => WebSections.Contains(s.Trim().ToLowerInvariant())));
}

/// <summary>Typed failure of a channel API call.</summary>
public sealed class ChannelApiException(int status, string? code) : Exception(code ?? "http_" + status)
{
    public int Status { get; } = status;
    public string? Code { get; } = code;
}

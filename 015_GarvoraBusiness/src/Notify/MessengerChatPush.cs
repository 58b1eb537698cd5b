using System.Text.RegularExpressions;

namespace Garvora.Business.Notify;

/// <summary>
/// Guest messages must notify once, even when the store app receives the same
/// message over more than one transport. A <c>work-chat</c> guest event is
/// collapsed by its conversation (or, without one, by its message) and
/// deduplicated by the message id.
/// </summary>
public static class GuestChatPush
{
    public const string ChatType = "work-chat";

    /// <summary>
    /// Ordinal prefix tests, so matching is case-sensitive. "Guest.x" does not count as a guest
    /// event.
    /// </summary>
    public static bool IsGuestEvent(string? ev) =>
        ev is not null && (ev.StartsWith("guest.", StringComparison.Ordinal)
                        || ev.StartsWith("ticket.", StringComparison.Ordinal));

    /// <summary>
    /// The relay bulletin also announces non-guest work-chat room messages and
    /// can carry the store's internal alerts (`alert=pbx.line`). Only guest
    /// events without an alert match.
    /// </summary>
    public static bool Matches(IReadOnlyDictionary<string, string>? d) =>
        d is not null
        && d.GetValueOrDefault("type") == ChatType
        && IsGuestEvent(d.GetValueOrDefault("event"))
        && string.IsNullOrEmpty(d.GetValueOrDefault("alert"));

    /// <summary>
    /// The anchors plus the {1,128} quantifier bound the whole id, not a substring.
    /// </summary>
    private static readonly Regex IdRegex = new("^[A-Za-z0-9._:-]{1,128}$", RegexOptions.Compiled);

    /// <summary>
    /// Resolve the conversation through its dedicated field first, then through
    /// the canonical deep link. The value is adversary-influenced: only the
    /// backend id alphabet is accepted, and it is returned unchanged. Any
    /// mutation of the id would mint a phantom conversation instead of opening
    /// the authorised one.
    /// </summary>
    public static string? ConversationOf(IReadOnlyDictionary<string, string>? d)
    {
        if (d is null) return null;
        // A valid conversationId field wins, even if the link names a different conversation.
        var direct = Valid(d.GetValueOrDefault("conversationId"));
        if (direct is not null) return direct;

        var link = (d.GetValueOrDefault("link") ?? "").Trim();
        // This is a prefix test only. Any link that begins with these characters is parsed.
        if (!link.StartsWith("/team-chat", StringComparison.Ordinal)) return null;
        var q = link.IndexOf('?');
        if (q < 0) return null;
        var query = link[(q + 1)..];
        // The fragment is cut before splitting, so "c=abc#x" yields "abc".
        var fragment = query.IndexOf('#');
        if (fragment >= 0) query = query[..fragment];
        foreach (var pair in query.Split('&'))
        {
            var eq = pair.IndexOf('=');
            // Pairs with no name or no '=' are skipped. The first "c" pair decides the result,
            // even when it is invalid, so later "c" pairs are never tried. For example,
            // "/team-chat?x=1&c=ab%3A1" gives "ab:1".
            if (eq <= 0 || pair[..eq] != "c") continue;
            // '+' becomes a space before unescaping. A space fails the id pattern, so such a value
            // yields null rather than an altered id.
            try { return Valid(Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '))); }
            catch (UriFormatException) { return null; }
        }
        return null;
    }

    /// <summary>
    /// Convert a guest-message live payload into the common chat notice. The
    /// fallback title is supplied by the platform UI so it is localised by the
    /// shell rather than by adversary-shaped data. A payload TITLE is accepted
    /// only for the separate ticket.* events.
    /// </summary>
    public static GuestChatNotice? Present(
        IReadOnlyDictionary<string, string>? d,
        Func<string, string> titleFor)
    {
        if (!Matches(d)) return null;
        // Matches has already proved that d is non-null and that "event" is present, so the
        // indexer cannot throw.
        var ev = d!["event"];
        // A payload title is used only for ticket.* events. Other guest events always take the
        // shell-supplied title.
        var title = ev.StartsWith("ticket.", StringComparison.Ordinal)
            ? NonBlank(d.GetValueOrDefault("title")) ?? titleFor(ev)
            : titleFor(ev);
        var body = NonBlank(d.GetValueOrDefault("body"))
                ?? NonBlank(d.GetValueOrDefault("preview"))
                ?? "";
        var conversation = ConversationOf(d);
        var launch = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in LaunchKeys)
        {
            var value = NonBlank(d.GetValueOrDefault(key));
            if (value is not null) launch[key] = value;
        }
        // Overwrites any raw conversationId copied above with the validated one. It is left as
        // copied when validation fails.
        if (conversation is not null) launch["conversationId"] = conversation;
        var message = NonBlank(d.GetValueOrDefault("messageId"))
                   ?? NonBlank(d.GetValueOrDefault("eventId"));
        // The collapse key is per conversation when one resolves, otherwise per message, otherwise
        // null. The dedup key is per message. For example, messageId "m7" with conversation "c1"
        // gives collapse "guest:c1" and dedup "guest|m7".
        return new GuestChatNotice(
            title, body, conversation,
            conversation is not null ? "guest:" + conversation
                : message is null ? null : "guest-msg:" + message,
            message is null ? null : "guest|" + message,
            launch);
    }

    private static string? Valid(string? id)
    {
        var trimmed = (id ?? "").Trim();
        // Returns the trimmed id, so surrounding whitespace in the payload does not reject an
        // otherwise valid id.
        return trimmed.Length is > 0 and <= 128 && IdRegex.IsMatch(trimmed) ? trimmed : null;
    }

    /// <summary>
    /// Returns the original string untrimmed. Blank means null, empty or whitespace only.
    /// </summary>
    private static string? NonBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static readonly string[] LaunchKeys =
        ["type", "event", "conversationId", "ticketId", "messageId", "channelId", "eventId"];
}

public sealed record GuestChatNotice(
    string Title,
    string Body,
    string? ConversationId,
    string? CollapseKey,
    string? DedupKey,
    IReadOnlyDictionary<string, string> LaunchData);

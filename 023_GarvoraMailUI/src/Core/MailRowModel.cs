/*
 * Turns mailbox message metadata or a server draft into one flat row record of display strings and
 * flags for a mail list. For picks who to show (the recipients for outgoing mail, the sender
 * otherwise) and fills localized placeholders for blank names and subjects. It maps tag ids to
 * display names and joins the non-empty parts into an accessible label. ForDraft builds the same
 * shape from a draft: a scheduled or draft badge comes before a shortened body text, and unread,
 * starred and tags are left empty.
 */
using Garvora.Mail.Api;
using Garvora.Mail.Logic;
using Garvora.Mail.UI.Strings;

namespace Garvora.Mail.UI.Core;

/// <summary>Display model projected from mailbox UI metadata.</summary>
public sealed record MailRowModel(
    string Id,
    string Who,
    string Initial,
    string Subject,
    string Snippet,
    string Time,
    bool Unread,
    bool HasAttachments,
    bool Starred,
    IReadOnlyList<string> Tags,
    string AccessibleName)
{
    /// <summary>Build a model from message metadata and its delivery folder.</summary>
    public static MailRowModel For(MailMessageMeta m, MailView view, MailDateFormat dates)
    {
        // Mail counts as outgoing when the whole view is Sent or when the message's own folder is
        // "sent", so a sent message shown in another view still lists its recipients.
        bool outgoing = view.Kind == MailViewKind.Sent || m.Folder == "sent";
        // Each recipient shows its display name when it is non-empty and its address otherwise,
        // joined with ", ". An empty To list yields an empty string, which the check below
        // catches.
        string who = outgoing
            ? string.Join(", ", m.To.Select(t =>
                MailAddresses.DisplayNameOf(t) is { Length: > 0 } name ? name : MailAddresses.AddressOf(t)))
            : MailAddresses.DisplayNameOf(m.From) is { Length: > 0 } name
                ? name
                : MailAddresses.AddressOf(m.From);
        // Whitespace-only results fall back to the no-sender text, and Initial is then taken from
        // that placeholder.
        if (who.Trim().Length == 0) who = MailStrings.ListNoSender;

        string subject = m.Subject.Trim().Length > 0 ? m.Subject.Trim() : MailStrings.ListNoSubject;
        // A null Tags list is treated as empty. TagName returns null for unknown ids and
        // OfType<string> drops those, so ["important","custom"] yields only the important display
        // name.
        var tags = (m.Tags ?? new()).Select(MailTexts.TagName).OfType<string>().ToList();
        bool unread = MailListOps.IsUnread(m);
        string time = dates.List(m.Date);
        // Blank parts are filtered out before joining, so a read message without attachments gives
        // "who, subject, time" with no empty slots.
        string label = string.Join(", ", new[]
        {
            unread ? MailStrings.ListUnread : "",
            who,
            subject,
            time,
            m.HasAttachments ? MailStrings.ListAttachmentsMark : "",
        }.Where(x => x.Length > 0));
        // Starred comes from the raw "important" tag id in the metadata, not from a separate flag.
        return new MailRowModel(
            m.MessageId,
            who,
            MailAddresses.Initial(who),
            subject,
            m.Snippet.Trim(),
            time,
            unread,
            m.HasAttachments,
            (m.Tags ?? new()).Contains("important"),
            tags,
            label);
    }

    /// <summary>Build a model for a server draft row.</summary>
    public static MailRowModel ForDraft(MailServerDraft d, MailDateFormat dates)
    {
        // Draft rows show recipients by address only, and the no-sender placeholder is used when
        // there are none.
        string who = d.To.Count > 0 ? string.Join(", ", d.To.Select(MailAddresses.AddressOf)) : MailStrings.ListNoSender;
        string subject = d.Subject.Trim().Length > 0 ? d.Subject.Trim() : MailStrings.ListNoSubject;
        // The scheduled badge needs both status "scheduled" and a non-empty SendAt; any other case
        // gets the plain draft badge.
        string badge = d.Status == "scheduled"
            && d.SendAt is { Length: > 0 } sendAt
                ? MailStrings.ListScheduledFor(dates.Full(sendAt))
                : MailStrings.ListDraftBadge;
        // The creation time is used when the draft has no update time.
        string time = dates.List(d.UpdatedAt ?? d.CreatedAt);
        // Newlines become spaces so the snippet fits on one line.
        string snippet = d.Text.Replace('\n', ' ').Trim();
        // The snippet is cut to 140 characters, so a 200-character body keeps its first 140.
        if (snippet.Length > 140) snippet = snippet[..140];
        // The accessible label here is always badge, who and subject, with no time part.
        return new MailRowModel(
            d.Id,
            who,
            MailAddresses.Initial(who),
            subject,
            badge + (snippet.Length > 0 ? " · " + snippet : ""),
            time,
            false,
            d.Attachments.Count > 0,
            false,
            Array.Empty<string>(),
            string.Join(", ", badge, who, subject));
    }
}

using Garvora.Mail.Api;
using Garvora.Mail.Logic;

namespace Garvora.Mail.UI.Core;

/// <summary>One file of a compose session: picked and uploading, uploaded, failed, or a forwarded original.</summary>
public sealed record MailComposeFile
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public long Size { get; init; }
    public string Mime { get; init; } = "";
    public MailComposeFileStatus Status { get; init; }
    /// <summary>The upload the send references, once <see cref="MailComposeFileStatus.Ready"/>.</summary>
    public MailUploadedFile? Uploaded { get; init; }
    /// <summary>The original's attachment a forward copies at send time.</summary>
    public MailAttachment? ForwardSource { get; init; }
    public string Error { get; init; } = "";
}

/// <summary>A mail arrival from a push or the SSE stream: ids to navigate by, labels to show.</summary>
public sealed record MailPushEvent(string EventId, string OwnerId, string MailboxId, string MessageId,
    string MailboxName, string FromName, string Subject, bool Hidden)
{
    /// <summary>The message this arrival opens.</summary>
    public MailPushTarget Target => new(OwnerId, MailboxId, MessageId);
}

/// <summary>The message a notification or deep link points at; an empty owner means any.</summary>
public sealed record MailPushTarget(string OwnerId, string MailboxId, string MessageId);

/// <summary>The header fields a reply, reply-all or forward starts from.</summary>
public sealed record MailComposeDraft
{
    public MailComposeMode Mode { get; init; }
    public IReadOnlyList<string> To { get; init; } = [];
    public IReadOnlyList<string> Cc { get; init; } = [];
    public string Subject { get; init; } = "";
    public string InReplyTo { get; init; } = "";
    public bool ReplyOnly { get; init; }
    public string FromLocal { get; init; } = "";
    public IReadOnlyList<MailAttachment> ForwardAttachments { get; init; } = [];
}

/// <summary>Who a reply goes to and what it is called, from the original and the box's own addresses.</summary>
public static class MailReply
{
    public static MailComposeDraft For(MailComposeMode mode, MailMessage source, IEnumerable<string> ownAddresses,
        MailboxAbilities abilities, Mailbox mailbox, string sourceFolder)
    {
        var meta = source.Meta;
        if (mode == MailComposeMode.Forward)
            return new MailComposeDraft
            {
                Mode = mode,
                Subject = Prefixed("Fwd: ", meta.Subject),
                ForwardAttachments = source.Attachments.Where(a => a.Inline != true).ToList(),
            };
        var own = new HashSet<string>(ownAddresses.Select(MailAddresses.AddressOf), StringComparer.OrdinalIgnoreCase);
        bool NotOwn(string a) => !own.Contains(MailAddresses.AddressOf(a));
        // A reply to one's own sent mail goes to its recipients again, not to oneself.
        var to = sourceFolder == MailFolders.Sent ? meta.To.ToList() : [meta.From ?? ""];
        var cc = new List<string>();
        if (mode == MailComposeMode.ReplyAll && sourceFolder != MailFolders.Sent)
        {
            to.AddRange(meta.To.Where(NotOwn));
            cc.AddRange((meta.Cc ?? []).Where(NotOwn));
        }
        else if (mode == MailComposeMode.ReplyAll)
            cc.AddRange(meta.Cc ?? []);
        return new MailComposeDraft
        {
            Mode = mode,
            To = to.Where(a => a.Trim().Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Cc = cc.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Subject = Prefixed("Re: ", meta.Subject),
            InReplyTo = meta.MessageId,
            ReplyOnly = abilities.ReplyOnly,
        };
    }

    /// <summary>The subject with its prefix once, however often the thread already carried it.</summary>
    private static string Prefixed(string prefix, string subject) =>
        subject.StartsWith(prefix.Trim(), StringComparison.OrdinalIgnoreCase) ? subject : prefix + subject;
}

using Garvora.Core.Json;

namespace Garvora.Mail.Api;

/// <summary>One list row: a message's headers and flags, without its body.</summary>
public sealed record MailMessageMeta : WireModel
{
    public string MessageId { get; init; } = "";
    /// <summary>"incoming" or "sent"; null when the view decides.</summary>
    public string? Folder { get; init; }
    /// <summary>Custom folder inside incoming; empty is the inbox itself.</summary>
    public string? FolderId { get; init; }
    public string? Date { get; init; }
    public string? From { get; init; }
    public List<string> To { get; init; } = new();
    public List<string>? Cc { get; init; }
    public string Subject { get; init; } = "";
    public string Snippet { get; init; } = "";
    public bool? Unread { get; init; }
    public bool HasAttachments { get; init; }
    public List<string>? Tags { get; init; }
    public string? SnoozedUntil { get; init; }
    public string? TrashedAt { get; init; }
    public string? DeliveredTo { get; init; }
}

/// <summary>A mailbox the caller can reach, with the grant it holds on it.</summary>
public sealed record Mailbox : WireModel
{
    public string MailboxId { get; init; } = "";
    public string Address { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>Active mailboxes may send; an inactive one still reads.</summary>
    public bool IsActive { get; init; } = true;
    public bool IsEnabled { get; init; } = true;
    public int? UnreadCount { get; init; }
    /// <summary>Grant caps; null on an old grant, which reads from <see cref="AccessLevel"/>.</summary>
    public List<string>? Caps { get; init; }
    public string? AccessLevel { get; init; }
    public List<MailFolderRef> Folders { get; init; } = new();
    public List<MailFolderRef> Labels { get; init; } = new();
    public List<MailSendAs> SendAs { get; init; } = new();
    public MailSignature? Signature { get; init; }
}

/// <summary>A custom folder or label of a mailbox.</summary>
public sealed record MailFolderRef : WireModel
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
}

/// <summary>A verified address the mailbox may send as.</summary>
public sealed record MailSendAs : WireModel
{
    public string MailboxId { get; init; } = "";
    public string? Address { get; init; }
    public bool IsActive { get; init; } = true;
}

public sealed record MailSignature : WireModel
{
    public bool Enabled { get; init; }
    public string? Text { get; init; }
    public string Html { get; init; } = "";
}

/// <summary>Mail that reached the account but no mailbox (account owners only).</summary>
public sealed record MailUnroutedSummary : WireModel
{
    public int Total { get; init; }
}

/// <summary>Mailboxes other accounts shared with the caller.</summary>
public sealed record MailSharedToMe : WireModel
{
    public int Total { get; init; }
}

/// <summary>The body of <c>PUT /drafts/{id}</c>.</summary>
public sealed record MailDraftInput
{
    public string MailboxId { get; init; } = "";
    public List<string> To { get; init; } = new();
    public List<string>? Cc { get; init; }
    public string Subject { get; init; } = "";
    public string Text { get; init; } = "";
    public string Html { get; init; } = "";
    public string? InReplyTo { get; init; }
    public string? FromLocal { get; init; }
    public string? SendAsMailboxId { get; init; }
    public List<MailUploadedFile> Attachments { get; init; } = new();
}

/// <summary>A draft as the server keeps it.</summary>
public sealed record MailServerDraft : WireModel
{
    public string Id { get; init; } = "";
    public string MailboxId { get; init; } = "";
    public List<string> To { get; init; } = new();
    public List<string>? Cc { get; init; }
    public string Subject { get; init; } = "";
    public string Text { get; init; } = "";
    public string? Html { get; init; }
    public string? InReplyTo { get; init; }
    public string? FromLocal { get; init; }
    public string? SendAsMailboxId { get; init; }
    public List<MailUploadedFile> Attachments { get; init; } = new();
    /// <summary>"draft" or "scheduled".</summary>
    public string Status { get; init; } = "draft";
    public string? SendAt { get; init; }
    public string? CreatedAt { get; init; }
    public string? UpdatedAt { get; init; }
}

public sealed record MailDraftCounts : WireModel
{
    public int Draft { get; init; }
    public int Scheduled { get; init; }
}

/// <summary>The body of <c>GET /drafts</c>.</summary>
public sealed record MailDraftList : WireModel
{
    public List<MailServerDraft> Drafts { get; init; } = new();
    public MailDraftCounts Counts { get; init; } = new();
}

public sealed record MailSendResult : WireModel
{
    public string MessageId { get; init; } = "";
}

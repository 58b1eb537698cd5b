namespace Garvora.Mail.UI.Core;

using System.Collections.Generic;

using Garvora.Mail.Logic;

/// <summary>
/// Localisation for the few strings of quoting that the view model needs to build.
/// </summary>
public sealed record MailComposeTexts(
    string QuoteHeader,
    string ForwardSeparator,
    string From,
    string Date,
    string Subject,
    string To,
    string Cc)
{
    /// <summary>
    /// English defaults.
    /// </summary>
    public static readonly MailComposeTexts English = new(
        QuoteHeader: "On {date}, {sender} wrote:",
        ForwardSeparator: "---------- Forwarded message ----------",
        From: "From",
        Date: "Date",
        Subject: "Subject",
        To: "To",
        Cc: "Cc");
}

/// <summary>
/// The state of a message being composed.
/// </summary>
public sealed record MailComposeState
{
    /// <summary>
    /// New message, reply, reply-all, or forward.
    /// </summary>
    public MailComposeMode Mode { get; init; }

    /// <summary>
    /// Mailbox the message belongs to.
    /// </summary>
    public string MailboxId { get; init; } = "";

    /// <summary>
    /// Verified send-as mailbox id, or empty for the account address.
    /// </summary>
    public string SendAsMailboxId { get; init; } = "";

    /// <summary>
    /// To addresses.
    /// </summary>
    public string To { get; init; } = "";

    /// <summary>
    /// Cc addresses.
    /// </summary>
    public string Cc { get; init; } = "";

    /// <summary>
    /// Whether to show the Cc field.
    /// </summary>
    public bool ShowCc { get; init; }

    /// <summary>
    /// Message subject.
    /// </summary>
    public string Subject { get; init; } = "";

    /// <summary>
    /// Message body.
    /// </summary>
    public string Body { get; init; } = "";

    /// <summary>
    /// Quote block metadata, only for reply, reply-all, or forward.
    /// </summary>
    public string Quote { get; init; } = "";

    /// <summary>
    /// Original message HTML body, only for reply, reply-all, or forward.
    /// </summary>
    public string QuoteHtml { get; init; } = "";

    /// <summary>
    /// Parent message id for a reply.
    /// </summary>
    public string InReplyTo { get; init; } = "";

    /// <summary>
    /// Whether this is a restricted reply.
    /// </summary>
    public bool ReplyOnly { get; init; }

    /// <summary>
    /// Local sender address.
    /// </summary>
    public string FromLocal { get; init; } = "";

    /// <summary>
    /// Plain signature text.
    /// </summary>
    public string SignatureText { get; init; } = "";

    /// <summary>
    /// HTML version of the signature.
    /// </summary>
    public string SignatureHtml { get; init; } = "";

    /// <summary>
    /// Whether the signature is included.
    /// </summary>
    public bool SignatureOn { get; init; } = true;

    /// <summary>
    /// Attachments.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MailComposeFile> Files { get; init; }
        = System.Array.Empty<MailComposeFile>();

    /// <summary>
    /// Folder containing the source message of a draft.
    /// </summary>
    public string SourceFolder { get; init; } = "";

    /// <summary>
    /// Source message id for a draft.
    /// </summary>
    public string SourceMessageId { get; init; } = "";

    /// <summary>
    /// Existing server draft id.
    /// </summary>
    public string ServerDraftId { get; init; } = "";

    /// <summary>
    /// Existing local draft id.
    /// </summary>
    public string LocalDraftId { get; init; } = "";

    /// <summary>
    /// Whether the form has unsaved changes.
    /// </summary>
    public bool Dirty { get; init; }

    /// <summary>
    /// When the current draft last changed.
    /// </summary>
    public System.DateTimeOffset? ChangedAt { get; init; }

    /// <summary>
    /// When the draft was last saved.
    /// </summary>
    public System.DateTimeOffset? SavedAt { get; init; }

    /// <summary>
    /// Whether a save is in progress.
    /// </summary>
    public bool Saving { get; init; }

    /// <summary>
    /// Whether a send is in progress.
    /// </summary>
    public bool Sending { get; init; }

    /// <summary>
    /// Last user-presentable save/send error.
    /// </summary>
    public string Error { get; init; } = "";

    /// <summary>
    /// Further error details.
    /// </summary>
    public IReadOnlyList<string> ErrorDetails { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Whether any attachment is still uploading.
    /// </summary>
    public bool IsUploading => System.Linq.Enumerable.Any(this.Files, f => f.Status == MailComposeFileStatus.Uploading);

    /// <summary>
    /// Whether the form has no meaningful user content.
    /// </summary>
    public bool IsBlank => this.To.Trim().Length == 0 &&
        this.Cc.Trim().Length == 0 &&
        this.Subject.Trim().Length == 0 &&
        this.Body.Trim().Length == 0 &&
        this.Files.Count == 0;
}

using System.Text.Json.Serialization;

namespace Garvora.Mail.Api;

/// <summary>An inline image with a stable content-id.</summary>
public sealed record MailInlineImage : Core.Json.WireModel
{
    /// <summary>Inline-image index in the body.</summary>
    public int Index { get; init; }

    /// <summary>RFC 2392 content-id, without the angle brackets.</summary>
    public string ContentId { get; init; } = "";

    /// <summary>URL clients use to fetch the image.</summary>
    public string Url { get; init; } = "";

    /// <summary>MIME type, usually image/png, image/jpeg, or image/gif.</summary>
    public string Mime { get; init; } = "";
}

/// <summary>Metadata for a single attachment on the non-streaming download API.</summary>
public sealed record MailAttachmentLink : Core.Json.WireModel
{
    /// <summary>Authenticated download URL path for this attachment.</summary>
    public string Url { get; init; } = "";

    /// <summary>Original or decoded filename.</summary>
    public string Name { get; init; } = "";

    /// <summary>MIME type.</summary>
    public string Mime { get; init; } = "";

    /// <summary>Raw payload size in bytes.</summary>
    public long Size { get; init; }
}

/// <summary>Expiring ZIP download created from attachment(s).</summary>
public sealed record MailAttachmentArchive : Core.Json.WireModel
{
    /// <summary>Zip download URL path for this archive.</summary>
    public string Url { get; init; } = "";

    /// <summary>The zip filename to offer in <c>Content-Disposition</c>.</summary>
    public string Name { get; init; } = "";

    /// <summary>Number of files included in the archive.</summary>
    public int FileCount { get; init; }

    /// <summary>Total raw bytes represented by the uncompressed entries.</summary>
    public long TotalBytes { get; init; }

    /// <summary>UTC timestamp after which the archive cache can be evicted.</summary>
    public string? ExpiresAt { get; init; }
}

/// <summary>An uploaded outgoing attachment that must be referenced by upload_id.</summary>
public sealed record MailUploadedFile : Core.Json.WireModel
{
    /// <summary>Opaque id returned by <c>POST /api/attachments</c>.</summary>
    public string UploadId { get; init; } = "";

    /// <summary>Original filename.</summary>
    public string Name { get; init; } = "";

    /// <summary>MIME type.</summary>
    public string Mime { get; init; } = "";

    /// <summary>Raw size in bytes.</summary>
    public long Size { get; init; }
}

/// <summary>A direct browser-to-blob upload the server has authorised.</summary>
public sealed record MailUploadTicket : Core.Json.WireModel
{
    /// <summary>Opaque id to reference from the subsequent send.</summary>
    public string UploadId { get; init; } = "";

    /// <summary>Presigned URL the browser HTTP-PUTs the bytes to.</summary>
    public string Url { get; init; } = "";

    /// <summary>Original filename declared at creation.</summary>
    public string Name { get; init; } = "";

    /// <summary>MIME type declared at creation (echoed back verbatim).</summary>
    public string Mime { get; init; } = "";

    /// <summary>Expected upload byte size.</summary>
    public long Size { get; init; }

    /// <summary>Converts this ticket's file descriptor for use in a <see cref="MailSendRequest" />.</summary>
    public MailUploadedFile ToFile() => new()
    {
        UploadId = UploadId,
        Name = Name,
        Mime = Mime,
        Size = Size,
    };
}

/// <summary>Request body for <c>POST /api/&lt;id&gt;/send</c>.</summary>
public sealed record MailSendRequest
{
    /// <summary>Sending mailbox identifier.</summary>
    public string MailboxId { get; init; } = "";

    /// <summary>To recipient email addresses or raw RFC 5322 headers.</summary>
    public List<string> To { get; init; } = [];

    /// <summary>Cc recipient email addresses or raw RFC 5322 headers.</summary>
    public List<string> Cc { get; init; } = [];

    /// <summary>Message subject.</summary>
    public string Subject { get; init; } = "";

    /// <summary>Plain-text alternative.</summary>
    [JsonPropertyName("text")]
    public string Text { get; init; } = "";

    /// <summary>HTML alternative. At least one of Text or Html must be non-empty.</summary>
    [JsonPropertyName("html")]
    public string Html { get; init; } = "";

    /// <summary>Message-Id of the parent, for threading.</summary>
    public string? InReplyTo { get; init; }

    /// <summary>Outgoing attachments, each from POST /api/attachments upload_id.</summary>
    public List<MailUploadedFile>? Attachments { get; init; }

    /// <summary>Optional local part of an existing forwarding address.</summary>
    public string? FromLocal { get; init; }

    /// <summary>Optional cached send-as destination mailbox id.</summary>
    public string? SendAsMailboxId { get; init; }

    /// <summary>Optional true to reply-all; mutually exclusive with explicit recipients.</summary>
    public bool? ReplyAll { get; init; }
}

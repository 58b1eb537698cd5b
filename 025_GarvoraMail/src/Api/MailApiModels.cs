/*
 * Records for mail API payloads, all deriving from WireModel: cursor-paged lists of message
 * metadata for listing and search, a full message with bodies, attachments, state and sender, and
 * inline images with an expiry. Time values stay as strings here and are not parsed.
 */
using Garvora.Core.Json;

namespace Garvora.Mail.Api;

public sealed record MailMessagePage : WireModel
{
    /// <summary>
    /// Starts as an empty list, so a page that never sets it reads as having no messages.
    /// </summary>
    public List<MailMessageMeta> Messages { get; init; } = new();
    public string? NextCursor { get; init; }
    public bool IndexCapped { get; init; }
}

public sealed record MailSearchPage : WireModel
{
    public List<MailMessageMeta> Messages { get; init; } = new();
    public string? NextCursor { get; init; }
    public string? ScannedTo { get; init; }
    public bool? Complete { get; init; }
    /// <summary>
    /// An explicit Complete wins; when it is null, an empty or null NextCursor means done. For
    /// example, Complete null with NextCursor "" gives true, and Complete false with no cursor
    /// gives false.
    /// </summary>
    public bool IsComplete => Complete ?? string.IsNullOrEmpty(NextCursor);
}

public sealed record MailMessage : WireModel
{
    public MailMessageMeta Meta { get; init; } = new();
    public string? Text { get; init; }
    public string? Html { get; init; }
    public List<MailAttachment> Attachments { get; init; } = new();
    public MailMessageState? State { get; init; }
    public MailSentBy? SentBy { get; init; }
}

public sealed record MailAttachment : WireModel
{
    public int Index { get; init; }
    public string Name { get; init; } = "";
    public string Mime { get; init; } = "";
    public long Size { get; init; }
    public string? ContentId { get; init; }
    public string? Disposition { get; init; }
    /// <summary>
    /// Nullable, so an unset value stays distinct from false.
    /// </summary>
    public bool? ReferencedInHtml { get; init; }
    public bool? Inline { get; init; }
}

public sealed record MailMessageState : WireModel
{
    public string? TrashedAt { get; init; }
    public string? SnoozedUntil { get; init; }
}

public sealed record MailSentBy : WireModel
{
    public string Sub { get; init; } = "";
    public string? Name { get; init; }
    public bool? Owner { get; init; }
    public string? At { get; init; }
}

public sealed record MailInlineImages : WireModel
{
    public List<MailInlineImage> Items { get; init; } = new();
    public string? ExpiresAt { get; init; }
}

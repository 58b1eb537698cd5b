using Garvora.Mail.Api;

namespace Garvora.Mail.Store;

/// <summary>
/// Cached immutable snapshot of a mailbox's <c>MessageList</c> for one
/// (mailbox, <see cref="MailListView"/>) pair, paired with the
/// <c>nextCursor</c> the server returned.
///
/// <para>The view is keyed by the <see cref="MailListView"/> string
/// (<c>"inbox"</c>, <c>"sent"</c>, …) rather than the enum itself.</para>
/// </summary>
public sealed record MailListSnapshot
{
    /// <summary>The mailbox this snapshot belongs to.</summary>
    public string MailboxId { get; init; } = "";

    /// <summary>The list view this snapshot covers (<c>"inbox"</c>, <c>"sent"</c>, …).</summary>
    public string View { get; init; } = "";

    /// <summary>The metadata rows in display order. Empty list = empty mailbox / folder.</summary>
    public List<MailMessageMeta> Messages { get; init; } = new();

    /// <summary>Server-supplied paging cursor at save time. Null when this snapshot was the last page.</summary>
    public string? NextCursor { get; init; }

    /// <summary>
    /// <c>true</c> if the head-of-list scan hit its cap.
    /// </summary>
    public bool IndexCapped { get; init; }

    /// <summary>
    /// UTC moment the snapshot was persisted.
    /// </summary>
    public DateTimeOffset SavedAt { get; init; }
}

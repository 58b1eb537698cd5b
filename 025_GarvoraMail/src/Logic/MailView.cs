using Garvora.Mail.Api;

namespace Garvora.Mail.Logic;

/// <summary>
/// The view the workspace is showing: a fixed view, or a custom folder or label
/// by id. <see cref="Key"/> and <see cref="Parse"/> turn it into text and back.
/// </summary>
public sealed record MailView(MailViewKind Kind, string Id = "")
{
    public static readonly MailView Inbox   = new(MailViewKind.Inbox);
    public static readonly MailView Snoozed = new(MailViewKind.Snoozed);
    public static readonly MailView Sent    = new(MailViewKind.Sent);
    public static readonly MailView Scheduled = new(MailViewKind.Scheduled);
    public static readonly MailView Drafts  = new(MailViewKind.Drafts);
    public static readonly MailView Trash   = new(MailViewKind.Trash);

    public static MailView Folder(string id) => new(MailViewKind.Folder, id);
    public static MailView Label(string id)  => new(MailViewKind.Label, id);

    /// <summary>
    /// Scheduled counts as drafts too; neither view has a list query, so ToQuery returns null for
    /// both.
    /// </summary>
    public bool IsDrafts => Kind is MailViewKind.Drafts or MailViewKind.Scheduled;

    /// <summary>Stable across runs; thread keys and settings refer to it.</summary>
    public string Key => Kind switch
    {
        MailViewKind.Folder => "folder:" + Id,
        MailViewKind.Label  => "label:" + Id,
        _ => Kind.ToString().ToLowerInvariant(),
    };

    public static MailView Parse(string key)
    {
        // A null key parses like an empty one and ends on Inbox.
        var k = key ?? "";
        // The length checks stop a bare "folder:" or "label:" from giving an empty id; such keys
        // fall through to the switch and become Inbox. Folder("a1").Key is "folder:a1", which
        // parses back to Folder("a1").
        if (k.StartsWith("folder:", StringComparison.Ordinal) && k.Length > 7) return Folder(k[7..]);
        if (k.StartsWith("label:", StringComparison.Ordinal) && k.Length > 6) return Label(k[6..]);
        // Matches the lowercase enum names that Key writes. "inbox" and any unknown key both land
        // on Inbox.
        return k switch
        {
            "snoozed"  => Snoozed,
            "sent"     => Sent,
            "scheduled" => Scheduled,
            "drafts"   => Drafts,
            "trash"    => Trash,
            _          => Inbox,
        };
    }

    /// <summary>The request this view reads. Null for views that are not lists.</summary>
    public MailListQuery? ToQuery(string mailboxId, string? cursor = null) => Kind switch
    {
        MailViewKind.Inbox   => new() { MailboxId = mailboxId, Folder = "incoming", Cursor = cursor },
        MailViewKind.Folder  => new() { MailboxId = mailboxId, Folder = "incoming", FolderId = Id, Cursor = cursor },
        MailViewKind.Sent    => new() { MailboxId = mailboxId, Folder = "sent",     Cursor = cursor },
        MailViewKind.Snoozed => new() { MailboxId = mailboxId, Folder = "incoming", View = "snoozed", Cursor = cursor },
        MailViewKind.Trash   => new() { MailboxId = mailboxId, Folder = "incoming", View = "trash",   Cursor = cursor },
        MailViewKind.Label   => new() { MailboxId = mailboxId, Folder = "incoming", Label = Id, Cursor = cursor },
        _ => null,                              // Drafts and Scheduled
    };

    /// <summary>
    /// Folder a row should be fetched from / acted on, for the views that mix
    /// both (label and custom folder).
    /// </summary>
    public string DefaultFolder => Kind == MailViewKind.Sent ? "sent" : "incoming";
    /// <summary>
    /// The row's own folder wins. Only a null or empty one falls back to the view's default.
    /// </summary>
    public string FolderOf(MailMessageMeta row) => string.IsNullOrEmpty(row.Folder) ? DefaultFolder : row.Folder!;
}

/// <summary>Which of the list toolbar's filters are on. Pure data; the UI owns the widgets.</summary>
public sealed record MailFilter(bool Unread = false, bool Attachments = false, bool Flagged = false)
{
    public static readonly MailFilter None = new();
    public bool Any => Unread || Attachments || Flagged;
}

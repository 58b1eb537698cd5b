/*
 * Pure helpers that apply an edit to the shown message rows or mailboxes by building new lists.
 * Rows are matched by MessageId and mailboxes by MailboxId, with ordinal string equality. Ordering
 * dates are read through MailDateFormat.Parse. Unread counts are clamped at zero and left alone
 * when null, and Badge counts a null as nothing. PickMailbox falls from a requested id that
 * exists, to the current one, to the first active box, to the first box at all, and gives "" for
 * an empty list. In the inbox view only an empty target id keeps a moved message.
 */
using Garvora.Mail.Api;

namespace Garvora.Mail.Logic;

/// <summary>
/// Optimistic edits to the message list: a click changes what the next
/// snapshot is and the list follows. Pure.
/// </summary>
public static class MailListOps
{
    /// <summary>The flag tag a star stands for.</summary>
    public const string StarTag = "important";

    /// <summary>The rows with the matching one replaced by its edited self.</summary>
    public static IReadOnlyList<MailMessageMeta> Update(IReadOnlyList<MailMessageMeta> rows, string messageId, Func<MailMessageMeta, MailMessageMeta> change) =>
        rows.Select(r => r.MessageId == messageId ? change(r) : r).ToList();

    /// <summary>The rows without one, same order.</summary>
    public static IReadOnlyList<MailMessageMeta> Remove(IReadOnlyList<MailMessageMeta> rows, string messageId) =>
        rows.Where(r => r.MessageId != messageId).ToList();

    /// <summary>The rows with one placed by its own Date, newest first; already there goes nowhere.</summary>
    public static IReadOnlyList<MailMessageMeta> Insert(IReadOnlyList<MailMessageMeta> rows, MailMessageMeta row)
    {
        // A row whose id is already present returns the input list itself, not a copy.
        if (rows.Any(r => r.MessageId == row.MessageId)) return rows;
        var at = MailDateFormat.Parse(row.Date);
        var list = rows.ToList();
        // A row with no readable date goes to the end. Otherwise it goes before the first row
        // strictly older than it, and rows with unreadable dates count as MinValue, so a dated row
        // lands ahead of them. Example: inserting 09:30 into rows at 10:00 and 09:00 gives index
        // 1. A row with an equal date stays below the new one.
        var i = !at.HasValue ? list.Count : list.FindIndex(r =>
        {
            var d = MailDateFormat.Parse(r.Date) ?? DateTimeOffset.MinValue;
            return at is { } when && d < when;
        });
        // FindIndex returns -1 when no row is older, and then the row is appended.
        list.Insert(i < 0 ? list.Count : i, row);
        return list;
    }

    /// <summary>The rows plus those with no id already seen; how a page is joined to the one above it.</summary>
    public static IReadOnlyList<MailMessageMeta> Append(IReadOnlyList<MailMessageMeta> rows, IEnumerable<MailMessageMeta> page)
    {
        // The set starts with the existing ids. seen.Add returns false on a repeat, so duplicates
        // are dropped both against the list and within the page itself.
        var seen = new HashSet<string>(rows.Select(r => r.MessageId), StringComparer.Ordinal);
        var more = new List<MailMessageMeta>(rows);
        more.AddRange(page.Where(r => seen.Add(r.MessageId)));
        // Returns a read-only wrapper over the new list; the input list is never changed.
        return more.AsReadOnly();
    }

    /// <summary>Whether a row reads as new; an absent flag is read, never a dot the list invented.</summary>
    public static bool IsUnread(MailMessageMeta row) => row.Unread == true;

    /// <summary>The row with its unread flag set, same value when there is none.</summary>
    public static MailMessageMeta WithUnread(MailMessageMeta row, bool unread) =>
        row.Unread is null && !unread ? row : row with { Unread = unread };

    /// <summary>The row's flag tags as the list shows them.</summary>
    public static MailMessageMeta WithTags(MailMessageMeta row, IEnumerable<string> tags) =>
        row with { Tags = tags.ToList() };

    /// <summary>Toggled by value: off when on, appended when not.</summary>
    public static IReadOnlyList<string> Toggle(IEnumerable<string>? tags, string tag)
    {
        // A null tag list toggles like an empty one, so the tag gets added.
        var list = (tags ?? Array.Empty<string>()).ToList();
        // Remove takes only the first equal entry, using ordinal string equality.
        if (!list.Remove(tag)) list.Add(tag);
        return list;
    }

    /// <summary>The sidebar with one mailbox's count moved; an unknown count moves nothing.</summary>
    public static IReadOnlyList<Mailbox> AdjustUnread(IReadOnlyList<Mailbox> boxes, string mailboxId, int delta) =>
        boxes.Select(b =>
            b.MailboxId != mailboxId || b.UnreadCount is not { } n ? b
            : b with { UnreadCount = Math.Max(0, n + delta) })
        .ToList();

    /// <summary>The unread total the badge shows; an unknown count is nothing.</summary>
    public static int Badge(IEnumerable<Mailbox> boxes) => boxes.Sum(b => Math.Max(0, b.UnreadCount ?? 0));

    /// <summary>The requested or current or first mailbox.</summary>
    public static string PickMailbox(IReadOnlyList<Mailbox> boxes, string current, string? requested = null) =>
        (!string.IsNullOrEmpty(requested) && boxes.Any(b => b.MailboxId == requested) ? requested : null)
        ?? (!string.IsNullOrEmpty(current) && boxes.Any(b => b.MailboxId == current) ? current : null)
        ?? (boxes.FirstOrDefault(b => b.IsActive) ?? boxes.FirstOrDefault())?.MailboxId ?? "";

    /// <summary>Whether a move leaves the message where the view showed it.</summary>
    public static bool StaysAfterMove(MailView view, string targetFolderId) => view.Kind switch
    {
        MailViewKind.Inbox => targetFolderId.Length == 0,
        MailViewKind.Folder => targetFolderId == view.Id,
        _ => true,
    };

    /// <summary>Every address the box answers as, the address line first.</summary>
    public static IEnumerable<string> OwnAddresses(Mailbox? mailbox, MailMessageMeta? meta = null)
    {
        // The method is lazy, so its result runs again each time it is enumerated. Addresses come
        // in this order: the mailbox address, then the send-as aliases, then the message's
        // DeliveredTo. Repeats are not removed.
        if (mailbox is not null)
        {
            if (mailbox.Address.Length > 0) yield return mailbox.Address;
            foreach (var alias in mailbox.SendAs)
                if (!string.IsNullOrEmpty(alias.Address)) yield return alias.Address;
        }
        // DeliveredTo is added even when no mailbox is given.
        if (!string.IsNullOrEmpty(meta?.DeliveredTo)) yield return meta!.DeliveredTo!;
    }

    /// <summary>The flag tags a message can carry.</summary>
    public static readonly IReadOnlyList<string> FlagTags =
        ["important", "client", "partner", "money", "contract", "todo", "done", "question", "idea", "spam"];
}

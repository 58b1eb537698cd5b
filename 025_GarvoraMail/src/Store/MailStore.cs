/*
 * An immutable record holds the mail screen's whole state: the mailbox list, the selected
 * mailbox's message page and drafts, search and filter input, the opened message, offline and
 * cache markers, and error and notice text. Computed properties derive the selected mailbox, its
 * abilities, paging and translation readiness, a badge count and whether a search is in effect.
 * Every member is init-only, so a change means building a new instance, for example with a
 * with-expression.
 */
using Garvora.Mail.Api;
using Garvora.Mail.Logic;

namespace Garvora.Mail.Store;

public sealed record MailState
{
    public bool Started { get; init; }
    public bool Loaded { get; init; }
    public bool LoadingMailboxes { get; init; }
    public bool IsAccountOwner { get; init; }
    public IReadOnlyList<Mailbox> Mailboxes { get; init; } = [];
    public MailUnroutedSummary Unrouted { get; init; }
    public MailSharedToMe SharedToMe { get; init; }
    public DateTimeOffset? MailboxesAt { get; init; }

    public string MailboxId { get; init; } = "";
    public MailView View { get; init; } = MailView.Inbox;
    public IReadOnlyList<MailMessageMeta> Messages { get; init; } = [];
    public string NextCursor { get; init; }
    public bool IndexCapped { get; init; }
    public bool ListLoading { get; init; }
    public bool LoadingMore { get; init; }
    public bool ListFromCache { get; init; }
    public IReadOnlyList<MailServerDraft> Drafts { get; init; } = [];
    public MailDraftCounts DraftCounts { get; init; } = new();
    public IReadOnlyList<MailLocalDraft> LocalDrafts { get; init; } = [];

    public string SearchText { get; init; } = "";
    public MailFilter Filter { get; init; } = MailFilter.None;
    public bool SearchComplete { get; init; } = true;
    public string ScannedTo { get; init; }
    public bool SearchLocalOnly { get; init; }

    public MailOpenMessage Open { get; init; }
    public bool Offline { get; init; }
    public DateTimeOffset? CachedAt { get; init; }

    public string Error { get; init; } = "";
    public string Notice { get; init; } = "";
    public IReadOnlyList<string> NoticeDetails { get; init; } = [];

    public MailNotifySettings Notify { get; init; }

    /// <summary>
    /// Looks up the selected mailbox by an ordinal, case-sensitive match on MailboxId, and yields
    /// null when no mailbox in the list matches.
    /// </summary>
    public Mailbox Mailbox =>
        Mailboxes.FirstOrDefault(b => string.Equals(b.MailboxId, MailboxId, StringComparison.Ordinal));

    /// <summary>
    /// Mailbox may be null here, and it is passed on as is together with the owner flag.
    /// </summary>
    public MailboxAbilities Abilities => MailboxAbilities.For(Mailbox, IsAccountOwner);

    public bool HasMailboxes => Mailboxes.Count > 0;
    /// <summary>A further page exists and none is being fetched.</summary>
    public bool CanLoadMore => !string.IsNullOrEmpty(NextCursor) && !LoadingMore && !ListLoading;
    /// <summary>An opened body is on screen and no translation is running.</summary>
    public bool CanTranslate => Open is { Message: not null, Translating: false };
    public int Badge => MailListOps.Badge(Mailboxes);

    /// <summary>
    /// Whitespace-only text such as "  " trims to length zero, so it counts as a search only when
    /// Filter.Any is true.
    /// </summary>
    public bool SearchActive => SearchText.Trim().Length > 0 || Filter.Any;
}

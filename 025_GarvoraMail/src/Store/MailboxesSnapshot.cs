using Garvora.Mail.Api;

namespace Garvora.Mail.Store;

/// <summary>
/// Cached immutable snapshot of <c>/mail/mailboxes</c> — the sidebar
/// mailbox list. Backs the offline path so a cold start with no network
/// can still render the mailbox switcher.
///
/// <para>Holds the wrapping <c>MailboxList</c> (not the bare
/// <c>Mailbox[]</c> array) so a deserialised snapshot can be used
/// without reconstructing the envelope.</para>
/// </summary>
public sealed record MailboxesSnapshot
{
    /// <summary>The full mailbox set the switcher renders.</summary>
    public MailboxList List { get; init; } = new();

    /// <summary>UTC moment the snapshot was persisted.</summary>
    public DateTimeOffset SavedAt { get; init; }
}

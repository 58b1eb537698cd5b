namespace Garvora.Chat.Guest;
#nullable enable

using System.Collections.Generic;

/// <summary>
/// Operator inbox row for a guest (web) conversation — one entry of
/// `guest/list-conversations` (spec/chat/config.md §26).
/// </summary>
public sealed record GuestInboxEntry
{
    /// <summary>The chat conversation id (the sticky guest row id).</summary>
    public string ConversationId { get; init; } = "";

    /// <summary>open | pending | closed | deleted (guest sessions are never archived).</summary>
    public string Status { get; init; } = "open";

    /// <summary>Plugin-trusted visitor identity (may carry a contactId to the CRM).</summary>
    public GuestVisitor Visitor { get; init; } = new();

    /// <summary>Free-form operator tags.</summary>
    public IReadOnlyList<string> Labels { get; init; } = [];

    /// <summary>Timestamp string until which the conversation is snoozed, or "" when not snoozed.</summary>
    public string SnoozedUntil { get; init; } = "";

    /// <summary>low | normal | high | urgent (empty = normal).</summary>
    public string Priority { get; init; } = "";

    /// <summary>Timestamp of the first SLA breach, or "" when not breached.</summary>
    public string SlaBreached { get; init; } = "";

    /// <summary>Preview of the most recent message text ("" when none yet).</summary>
    public string LastMessage { get; init; } = "";

    /// <summary>type of the most recent message ("" when none yet).</summary>
    public string LastMessageType { get; init; } = "";

    /// <summary>Messages sent by the visitor after the operator's read cursor.</summary>
    public int UnreadByOperator { get; init; }

    /// <summary>userId of the contributor the conversation is assigned to, or "".</summary>
    public string Assignee { get; init; } = "";

    /// <summary>userIds following the conversation (subscribers to changes).</summary>
    public IReadOnlyList<string> Followers { get; init; } = [];

    /// <summary>Distinct userIds that have written in the conversation.</summary>
    public IReadOnlyList<string> Participants { get; init; } = [];

    /// <summary>When the conversation last entered pending, or "".</summary>
    public string PendingSince { get; init; } = "";

    /// <summary>Timestamp string of creation.</summary>
    public string CreatedAt { get; init; } = "";

    /// <summary>Timestamp string of the last message (ascending sort key and paging cursor).</summary>
    public string LastActivityAt { get; init; } = "";

    /// <summary>The guest chat ticket (spec §30.3) — `Number` is full capability; `Display`, `Subject`, `Category` and `RefKind` only when the guest-session has been elevated by a verified email. The `Ref.Id` value is never included in list views. Null until a ticket was issued.</summary>
    public GuestInboxTicket? Ticket { get; init; }
}

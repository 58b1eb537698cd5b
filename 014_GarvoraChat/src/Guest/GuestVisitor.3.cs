/*
 * Records for inbox rows: each GuestInboxEntry describes one conversation and nests a GuestVisitor
 * for the person on the other side. Every property starts with a non-null default, such as an
 * empty string, an empty list or a fixed value, so unset fields hold no nulls.
 */
using System.Collections.Generic;

namespace Garvora.Chat.Guest;

/// <summary>Visitor block; every field optional ("" when absent).</summary>
public sealed record GuestVisitor
{
    public string VisitorId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string Lang { get; init; } = "";
    public string Channel { get; init; } = "";
}

/// <summary>One inbox row server-side fields.</summary>
public sealed record GuestInboxEntry
{
    public string ConversationId { get; init; } = "";
    /// <summary>
    /// The default is "open" rather than "", so an entry without a status counts as open.
    /// </summary>
    public string Status { get; init; } = "open";
    /// <summary>
    /// A visitor with every field empty, so its members can be read without a null check.
    /// </summary>
    public GuestVisitor Visitor { get; init; } = new();
    public IReadOnlyList<string> Labels { get; init; } = System.Array.Empty<string>();
    public string SnoozedUntil { get; init; } = ""; // "" = not snoozed
    public string Priority { get; init; } = ""; // "" | GuestPriority.*
    public string SlaBreached { get; init; } = ""; // "" | GuestSla.*
    public string LastMessage { get; init; } = "";
    public string LastMessageType { get; init; } = "";
    public int UnreadByOperator { get; init; } = -1; // -1 = unknown; 0 = none
    public string Assignee { get; init; } = "";
    public IReadOnlyList<string> Followers { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Participants { get; init; } = System.Array.Empty<string>();
    public string PendingSince { get; init; } = "";
    public string CreatedAt { get; init; } = "";
    public string LastActivityAt { get; init; } = "";
}

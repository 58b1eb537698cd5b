using System.Collections.Generic;

namespace Garvora.Chat.Guest;

/// <summary>A ticket draft an operator edits before publishing.</summary>
public sealed record GuestTicketDraft
{
    /// <summary>Ticket subject.</summary>
    public string Subject { get; init; } = "";

    /// <summary>Category key.</summary>
    public string Category { get; init; } = "";

    /// <summary>Structured fields by key (empty map when unset).</summary>
    public IReadOnlyDictionary<string, string> Fields { get; init; } = new Dictionary<string, string>();

    /// <summary>Kind of the referenced item.</summary>
    public string RefKind { get; init; } = "";

    /// <summary>Id of the referenced item.</summary>
    public string RefId { get; init; } = "";

    /// <summary>Display label of the referenced item.</summary>
    public string RefLabel { get; init; } = "";
}

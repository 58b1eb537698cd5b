namespace Garvora.Chat.Guest;
#nullable enable

/// <summary>
/// The operator view of a conversation's guest ticket
/// (spec/chat/config.md §26 — the inbox row exposes it so an agent can tell
/// "already verified" from "needs a decision").
/// </summary>
public sealed record GuestInboxTicket
{
    /// <summary>The ticket number.</summary>
    public int Number { get; init; }

    /// <summary>`<code>prefix/NNNNN</code>` once the guest-session has been elevated by a verified email; otherwise empty.</summary>
    public string Display { get; init; } = "";

    /// <summary>The subject — exposed only when elevated.</summary>
    public string Subject { get; init; } = "";

    /// <summary>The bucket key — exposed only when elevated.</summary>
    public string Category { get; init; } = "";

    /// <summary>The reference kind: `order` | `reservation` | `appointment` | `room` | `product` | `other` — exposed only when elevated. The value is never included.</summary>
    public string RefKind { get; init; } = "";
}

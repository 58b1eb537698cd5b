namespace Garvora.Chat.Guest;

/// <summary>
/// A one-visitor-one-conversation record: the same conversation is intentionally returned
/// both from the public <c>POST /api/v1/chat/start</c> response and from the authenticated
/// <c>GET /api/v1/chat/conversations/{id}</c> detail endpoint.
/// (The operator list endpoint, <c>GET /api/v1/chat/conversations</c>, instead returns a
/// conversation <em>summary</em> with a <c>LastMessagePreview</c> and no
/// <c>messages</c> array — a different shape, not this type.)
/// </summary>
/// <remarks>
/// <para>
/// Both the mount-time fetch (<c>GET /api/v1/chat/conversations/{id}</c>, for a
/// returning visitor resuming an existing conversation) and every <c>messages.created</c>
/// fan-out read the same <c>conversation.messages[]</c> array off the wire, so one DTO
/// serves both paths.
/// </para>
/// <para>
/// <see cref="Assignee"/> and <see cref="Labels"/> are absent on guest conversations
/// today, so in practice they are the blank/empty defaults below; they are carried for
/// wire-shape symmetry with the operator history DTO.
/// </para>
/// </remarks>
public sealed record GuestConversation
{
	/// <summary>The conversation's store-assigned id, constant for this visitor's only conversation.</summary>
	public string ConversationId { get; init; } = "";

	/// <summary>The conversation's domain (product/site) scope.</summary>
	public string Domain { get; init; } = "";

	/// <summary>The visitor's location id, for operator reporting and routing.</summary>
	public string LocationId { get; init; } = "";

	/// <summary>The conversation status, defaulting to <c>"open"</c> — the only state a returning/new visitor sees until an operator acts.</summary>
	public string Status { get; init; } = "open";

	/// <summary>The visitor identity captured on the start request.</summary>
	public GuestVisitor Visitor { get; init; } = new();

	/// <summary>The operator user id assigned this conversation; empty for guest conversations today.</summary>
	public string Assignee { get; init; } = "";

	/// <summary>Operator-applied triage labels; empty for guest conversations today.</summary>
	public IReadOnlyList<string> Labels { get; init; } = [];

	/// <summary>UTC ISO-8601 string snoozing this conversation's operator surfacing until the time passes; kept as a plain string, never a <see cref="DateTimeOffset"/>.</summary>
	public string SnoozedUntil { get; init; } = "";

	/// <summary>Unread-by-operator counter — unused by the widget, carried only so the shared DTO deserialises cleanly.</summary>
	public int UnreadByOperator { get; init; }

	/// <summary>UTC ISO-8601 string of when the conversation was created, kept as a plain string like <see cref="SnoozedUntil"/>.</summary>
	public string CreatedAt { get; init; } = "";

	/// <summary>UTC ISO-8601 string of the last activity (any message).</summary>
	public string LastActivityAt { get; init; } = "";

	/// <summary>The full message history, each entry carrying <see cref="GuestMessage.MessageId"/> for dedupe and <see cref="GuestMessage.At"/> for ordering.</summary>
	public IReadOnlyList<GuestMessage> Messages { get; init; } = [];

	/// <summary>The host's media download base URL, combined with each attachment's <c>Key</c> to build an image/file fetch URL.</summary>
	public string MediaBaseUrl { get; init; } = "";

	/// <summary>The guest ticket on this conversation; null until one is issued.</summary>
	public GuestChatTicket? Ticket { get; init; }
}

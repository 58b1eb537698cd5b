using System.Text.Json.Nodes;

namespace Garvora.Chat.Guest;

/// <summary>
/// A single message as returned by the Garvora Hub chat REST endpoints. Mirrors
/// Garvora.Chat's <c>ConversationMessage</c> shape field-for-field — the embedded
/// visitor site reads these attributes back off the wire when it restores or appends a
/// transcript.
/// </summary>
/// <remarks>
/// <see cref="Meta"/> is typed <see cref="JsonObject"/> here and left unconstrained,
/// because a visitor-sent message's <c>meta</c> has no shared typed schema.
/// </remarks>
public sealed record GuestMessage
{
	/// <summary>The client-minted pending-id prefix for an optimistically-rendered message not yet acknowledged by the server.</summary>
	public const string PendingPrefix = "pending-";

	/// <summary>The server-assigned id. Defaults to <c>""</c>, which means "not yet saved".</summary>
	public string MessageId { get; init; } = "";

	/// <summary>The message kind: <c>"message"</c> for a normal body, or a system kind (notice/lifecycle).</summary>
	public string Type { get; init; } = "";

	/// <summary>The message body.</summary>
	public string Content { get; init; } = "";

	/// <summary>The optional media attachment.</summary>
	public GuestAttachment? Attachment { get; init; }

	/// <summary>Who sent this message.</summary>
	public string SenderName { get; init; } = "";

	/// <summary>A raw UTC ISO-8601 string of when the server stored the message, sorted/compared as a string for lexicographic==chronological ordering.</summary>
	public string At { get; init; } = "";

	/// <summary>Usernames/roles mentioned in the message.</summary>
	public IReadOnlyList<string> Mentions { get; init; } = [];

	/// <summary>Per-message metadata, read by <see cref="IsDraft"/> and <see cref="DeliveryError"/>; deliberately untyped because the visitor-sent shape has no shared typed schema.</summary>
	public JsonObject? Meta { get; init; }

	/// <summary>Whether <c>meta.draft</c> is <c>true</c>.</summary>
	public bool IsDraft => Meta?["draft"] is JsonValue v
		&& v.TryGetValue<bool>(out var draft)
		&& draft;

	/// <summary>
	/// The delivery-failure explanation recorded onto a message's meta, or <c>""</c> when there
	/// is no delivery fault — the common case.
	/// </summary>
	/// <remarks>
	/// A non-string value reads as its JSON text (never ""). It is plain text, not markup.
	/// </remarks>
	public string DeliveryError => Meta?["deliveryError"] is JsonValue v
		? (v.TryGetValue<string>(out var s) ? s ?? "" : v.ToJsonString())
		: "";

	/// <summary>Whether this message is a client-optimistic echo awaiting server acknowledgement (<see cref="MessageId"/> starts with <see cref="PendingPrefix"/>).</summary>
	public bool IsPending => MessageId.StartsWith(PendingPrefix, StringComparison.Ordinal);
}

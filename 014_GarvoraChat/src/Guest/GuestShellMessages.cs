namespace Garvora.Chat.Guest;

/// <summary>
/// A single CannedResponse as returned by <c>GET /api/v1/chat/canned-responses</c> — a keyboard-
/// shortcut snippet an operator can keyword-search to fill their composer.
/// </summary>
public sealed record GuestCannedResponse
{
	/// <summary>The server-assigned id.</summary>
	public string Id { get; init; } = "";

	/// <summary>The short keyword an operator types to find and insert this snippet.</summary>
	public string Shortcut { get; init; } = "";

	/// <summary>The full snippet text filled into the composer on insert.</summary>
	public string Text { get; init; } = "";
}

/// <summary>
/// A single ChatLabel as returned by <c>GET /api/v1/chat/labels</c> — a triage tag an operator
/// can apply to a conversation for filtering and routing.
/// </summary>
public sealed record GuestChatLabel
{
	/// <summary>The server-assigned id.</summary>
	public string Id { get; init; } = "";

	/// <summary>The display name.</summary>
	public string Name { get; init; } = "";

	/// <summary>A CSS color — the Hub's dataset does <em>not</em> guarantee this
	/// is a valid CSS color at the source, so it must be validated before it is ever bound
	/// as a <c>--label-color</c> value, never trusting the payload to be safe on its own.
	/// </summary>
	public string Color { get; init; } = "";
}

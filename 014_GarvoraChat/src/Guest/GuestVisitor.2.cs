namespace Garvora.Chat.Guest;

/// <summary>
/// The visitor identity a start request captures, carried verbatim onto the conversation
/// record.
/// </summary>
/// <remarks>
/// These fields are supplied by the embedding app, never typed by the visitor, and are
/// therefore spoofable off a cross-origin payload.
/// </remarks>
public sealed record GuestVisitor
{
	/// <summary>The host's user identifier.</summary>
	public string UserId { get; init; } = "";

	/// <summary>A host-supplied phone number.</summary>
	public string PhoneNumber { get; init; } = "";

	/// <summary>The visitor's email.</summary>
	public string Email { get; init; } = "";

	/// <summary>A display name shown to operators.</summary>
	public string OverrideName { get; init; } = "";
}

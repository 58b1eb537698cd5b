namespace Garvora.Chat.Guest;

/// <summary>
/// The subset of a shared media object a guest message can carry, matching the Hub's
/// <c>ConversationAttachment</c> wire shape.
/// The visitor widget never uploads — it only displays, so only the fields needed to
/// render an image thumbnail or a download chip are kept.
/// </summary>
public sealed record GuestAttachment
{
	/// <summary>
	/// The media object's bucket/storage key, combined with
	/// <see cref="GuestConversation.MediaBaseUrl"/> to build a fetch URL.
	/// </summary>
	public string Key { get; init; } = "";

	/// <summary>The media kind, <c>"image"</c> or <c>"file"</c>.</summary>
	public string Kind { get; init; } = "";

	/// <summary>The original upload's filename, shown on a file chip and in <c>aria-label</c>s.</summary>
	public string Name { get; init; } = "";

	/// <summary>The stored object's MIME type, driving the <c>img</c>/<c>a href</c> choice.</summary>
	public string Mime { get; init; } = "";

	/// <summary>The object's size in bytes.</summary>
	public long Size { get; init; }

	/// <summary>The image's pixel width, used to reserve thumbnail space before the frame decodes.</summary>
	public int W { get; init; }

	/// <summary>The image's pixel height, paired with <see cref="W"/> for the same reason.</summary>
	public int H { get; init; }
}

using Garvora.Core.Callbacks;

namespace Garvora.Voice;

/// <summary>
/// Represents a candidate catalog item for voice-based selection.
/// </summary>
public sealed record CandidateItem
{
	/// <summary>
	/// Gets the unique identifier of the item.
	/// </summary>
	[CallbackValue(1, "itemId")]
	public required string ItemId { get; init; }

	/// <summary>
	/// Gets the name of the item.
	/// </summary>
	[CallbackValue(2, "itemName")]
	public required string ItemName { get; init; }

	/// <summary>
	/// Gets the category name to which this item belongs.
	/// </summary>
	[CallbackValue(3, "categoryName")]
	public string? CategoryName { get; init; }
}

using Garvora.Core.Callbacks;

namespace Garvora.Voice;

/// <summary>
/// Represents a single order or order item status update batch returned from voice normalization.
/// </summary>
public sealed record OrderStatusUpdate
{
	/// <summary>
	/// Gets the target order status to set.
	/// </summary>
	[CallbackValue(1, "orderStatus")]
	public string? OrderStatus { get; init; }

	/// <summary>
	/// Gets the item index that should be updated.
	/// </summary>
	[CallbackValue(2, "itemIndex")]
	public int? ItemIndex { get; init; }

	/// <summary>
	/// Gets the target item status to set.
	/// </summary>
	[CallbackValue(3, "itemStatus")]
	public string? ItemStatus { get; init; }
}

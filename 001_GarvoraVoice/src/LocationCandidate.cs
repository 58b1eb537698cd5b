using Garvora.Core.Callbacks;

namespace Garvora.Voice;

/// <summary>
/// Represents a candidate location for voice-based selection.
/// </summary>
public sealed record LocationCandidate
{
	/// <summary>
	/// Gets the unique identifier of the location.
	/// </summary>
	[CallbackValue(1, "locationId")]
	public required string LocationId { get; init; }

	/// <summary>
	/// Gets the name of the location.
	/// </summary>
	[CallbackValue(2, "locationName")]
	public required string LocationName { get; init; }
}

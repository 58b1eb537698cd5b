using Garvora.Core.Callbacks;

namespace Garvora.Voice;

/// <summary>
/// Represents a normalized tracking code update returned from voice-driven location editing.
/// </summary>
public sealed record TrackingCodeUpdate
{
	/// <summary>
	/// Gets the target tracker identifier.
	/// </summary>
	[CallbackValue(1, "tracker")]
	public required string Tracker { get; init; }

	/// <summary>
	/// Gets the desired code value.
	/// </summary>
	[CallbackValue(2, "value")]
	public required string Value { get; init; }
}

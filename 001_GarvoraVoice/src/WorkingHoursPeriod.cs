using Garvora.Core.Callbacks;

namespace Garvora.Voice;

/// <summary>
/// Represents a working period bounded by open and close HH:mm values.
/// </summary>
public sealed record WorkingHoursPeriod
{
	/// <summary>
	/// Gets the opening time in HH:mm format.
	/// </summary>
	[CallbackValue(1, "open")]
	public required string Open { get; init; }

	/// <summary>
	/// Gets the closing time in HH:mm format.
	/// </summary>
	[CallbackValue(2, "close")]
	public required string Close { get; init; }
}

using Garvora.Core.Callbacks;

namespace Garvora.Voice;

/// <summary>
/// Represents the periods for a single day of the week being updated.
/// </summary>
public sealed record WorkingHoursDay
{
	/// <summary>
	/// Gets the working periods applying to this day.
	/// </summary>
	[CallbackValue(1, "periods")]
	public List<WorkingHoursPeriod> Periods { get; init; } = new();

	/// <summary>
	/// Gets a value indicating whether the outlet is closed all day on this day.
	/// </summary>
	[CallbackValue(2, "closed")]
	public bool Closed { get; init; }
}


namespace Garvora.Orders.Shift;


/// <summary>Geo location returned by the device when clocking in or out.</summary>
/// <param name="Lat">WGS-84 latitude in decimal degrees.</param>
/// <param name="Lon">WGS-84 longitude in decimal degrees.</param>
/// <param name="Accuracy">Optional GPS accuracy radius in metres.</param>
public sealed record ClockGeo(double Lat, double Lon, double? Accuracy = null);

/// <summary>
/// Review metadata attached to a flagged clock event.
/// </summary>
public sealed record ShiftClockReview
{
    /// <summary>Machine-readable reason codes.</summary>
    public IReadOnlyList<string> Reasons { get; init; } = [];

    /// <summary>Minutes elapsed past the scheduled shift end when the clock fired.</summary>
    public int? DeltaMin { get; init; }

    /// <summary>Lifecycle state of the flag.</summary>
    public string Status { get; init; } = "";
}

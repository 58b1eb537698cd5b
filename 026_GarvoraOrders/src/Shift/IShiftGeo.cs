namespace Garvora.Orders.Shift;

/// <summary>
/// Platform geolocation source used for shift clock-in checks.
/// <see cref="Granted"/> tells whether the user has permitted
/// the app to know where the user is,
/// <see cref="CurrentAsync"/> returns the current position (or a denied/unavailable result).
/// </summary>
public interface IShiftGeo
{
    /// <summary> whether user allowed using the location data.</summary>
    bool Granted { get; }

    /// <summary> Coordinates if permitted, or a result with <see cref="ClockGeo.Allowed"/> false </summary>
    Task<ClockGeo> CurrentAsync(CancellationToken ct = default);
}

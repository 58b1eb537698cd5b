/*
 * Location provider contract: StartAsync reports the outcome, and fixes arrive through
 * PositionChanged.
 */
namespace Garvora.Delivery.Tracking;

public interface ILocationSource
{
    event Action<LocationFix>? PositionChanged;
    Task<LocationStartResult> StartAsync(LocationRequest request, CancellationToken ct = default);
    Task StopAsync();
}

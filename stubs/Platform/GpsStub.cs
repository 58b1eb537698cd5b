// Stand-in for the device's GPS behind ILocationSource (on Windows: WindowsLocationSource in 004), which can't be
// had here: it starts on request and reports the fixes its caller moves it to.
using Garvora.Delivery.Tracking;

namespace Garvora.Platform.Stub;

public sealed class GpsStub : ILocationSource
{
    public event Action<LocationFix>? PositionChanged;
    public bool Started { get; private set; }

    public Task<LocationStartResult> StartAsync(LocationRequest request, CancellationToken ct = default)
    {
        Started = true;
        return Task.FromResult(LocationStartResult.Started);
    }

    public Task StopAsync()
    {
        Started = false;
        return Task.CompletedTask;
    }

    /// <summary>A fix at the given place, as the device reports one.</summary>
    public void Move(double lat, double lng) =>
        PositionChanged?.Invoke(new LocationFix(new(lat, lng), 8, 90, 5, DateTimeOffset.UtcNow));
}

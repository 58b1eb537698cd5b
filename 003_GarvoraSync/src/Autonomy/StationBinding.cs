namespace Garvora.Sync.Autonomy;

/// <summary>The scope a station device is bound to, taken from its device certificate.</summary>
public sealed record StationBinding(
    string Iss, string Brand, string OwnerId, string LocationId, string InstallationId, long DeviceEpoch)
{
    /// <summary>
    /// nowSec defaults to 0 and the sixth DocContext argument is always 0.
    /// </summary>
    public DocContext DocContext(long nowSec = 0, string role = "") =>
        new DocContext(Iss, Brand, OwnerId, LocationId, nowSec, 0, role);

    public static StationBinding Of(DeviceCert c) =>
        new StationBinding(c.Iss, c.Brand, c.OwnerId, c.LocationId, c.InstallationId, c.DeviceEpoch);
}

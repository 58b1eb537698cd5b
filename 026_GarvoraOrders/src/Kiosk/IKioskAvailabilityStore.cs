namespace Garvora.Orders.Kiosk;

/// <summary>Writes the kiosk stop-list (an item unavailable at a location) as menu signals.</summary>
public interface IKioskAvailabilityStore
{
    Task<bool> WritableAsync(CancellationToken ct = default);

    Task<KioskAvailabilityWriteResult> SetUnavailableAsync(
        KioskAvailabilityItem item, string locationId, bool unavailable, CancellationToken ct = default);

    Task<KioskAvailabilityWriteResult> SetStopAsync(
        KioskAvailabilityItem item, string locationId, bool unavailable, string? until, CancellationToken ct = default);

    Task<bool> CanEditAsync(string? role, CancellationToken ct = default);
}

/// <summary>The signed-in account the stop-list is written for: whether it writes to AWS storage, its owner id and
/// its data bucket.</summary>
public interface IKioskAvailabilityAccount
{
    Task<bool> IsAwsAsync(CancellationToken ct = default);

    Task<string> OwnerIdAsync(CancellationToken ct = default);

    Task<string> DataBucketAsync(CancellationToken ct = default);
}

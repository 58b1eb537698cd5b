/*
 * Loading deliveries needs the location map, so locations must be loaded first; both loads take a
 * cacheOnly flag that defaults to false.
 */
namespace Garvora.Courier.Core;

public interface ICourierFeedRepository
{
    Task<IReadOnlyDictionary<string, LocationInfo>> LoadLocationsAsync(
        bool cacheOnly = false,
        CancellationToken ct = default);

    Task<CourierData> LoadDeliveriesAsync(
        IReadOnlyDictionary<string, LocationInfo> locations,
        bool cacheOnly = false,
        CancellationToken ct = default);
}

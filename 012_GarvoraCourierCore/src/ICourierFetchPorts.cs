/*
 * Groups the hooks a feed fetch needs: sign-in and sub checks, a start notice, location and
 * delivery loads, applying a feed or a failure, and a deep-link sync. Unlike the repository,
 * cacheOnly has no default here.
 */
namespace Garvora.Courier.Core;

public interface ICourierFetchPorts
{
    string CurrentSub();

    bool IsSignedIn();

    void OnFetchStart();

    IReadOnlyDictionary<string, LocationInfo> CurrentLocations();

    Task<IReadOnlyDictionary<string, LocationInfo>> LoadLocationsAsync(bool cacheOnly, CancellationToken ct);

    Task<CourierData> LoadDeliveriesAsync(
        IReadOnlyDictionary<string, LocationInfo> locations,
        bool cacheOnly,
        CancellationToken ct);

    void ApplyFeed(CourierData data, bool keepLoading);

    /// <summary>
    /// Receives the network-read data together with a completion time in milliseconds.
    /// </summary>
    void OnNetworkFeedRead(CourierData data, long completedMs);

    void ApplyFetchFailure(Exception error);

    void SyncDeepLinkEffect();
}

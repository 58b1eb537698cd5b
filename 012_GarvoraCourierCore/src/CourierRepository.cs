using Garvora.Core.Cache;
using Garvora.Core.Support;
using System.Threading.Tasks;
using System.Text.Json;
using Garvora.Core.Config;
using Garvora.Delivery.Lifecycle;

namespace Garvora.Courier.Core;

/// <summary>The data backend behind the courier portal. It combines
/// <see cref="OrdersRepository"/>, <see cref="LocationsRepository"/> and the
/// order-driven feed. The optional clock and log are passed on to the feed
/// load.</summary>
public sealed class CourierRepository : ICourierFeedRepository, IOrderFeedSource
{
    private readonly OrdersRepository _orders;
    private readonly LocationsRepository _locationsRepo;
    private readonly Func<long>? _now;
    private readonly ICoreLog? _log;

    public CourierRepository(OrdersRepository orders, LocationsRepository locationsRepo,
        Func<long>? now = null, ICoreLog? log = null)
    {
        _orders = orders;
        _locationsRepo = locationsRepo;
        _now = now;
        _log = log;
    }

    /// <summary>The order refs. The cache-only read peeks the held aggregate,
    /// which may be null. Otherwise the aggregate is fetched through the
    /// coherence engine.</summary>
    public async Task<IReadOnlyList<CachedOrderRef>> RefsAsync(
        bool cacheOnly, CancellationToken ct = default) =>
        cacheOnly
            ? (await _orders.PeekCacheRefsAsync(ct).ConfigureAwait(false))!
            : await _orders.FetchCacheRefsAsync(ct: ct).ConfigureAwait(false);

    /// <summary>Order details. The cache-only read peeks the stored copy,
    /// which may be null. Otherwise the details are fetched.</summary>
    public async Task<OrderFile> DetailsAsync(
        string domain, string orderId, bool cacheOnly, CancellationToken ct = default) =>
        cacheOnly
            ? (await _orders.PeekOrderDetailsAsync(domain, orderId, ct).ConfigureAwait(false))!
            : await _orders.FetchOrderDetailsAsync(domain, orderId, ct).ConfigureAwait(false);

    /// <summary>The customer locations, keyed by location id.</summary>
    public async Task<IReadOnlyDictionary<string, LocationInfo>>
        LoadLocationsAsync(
            bool cacheOnly = false, CancellationToken ct = default)
    {
        // The peek can give null and the fetch gives an empty list; both end as an empty map.
        var infos = cacheOnly
            ? await _locationsRepo.PeekUserLocationsAsync(ct).ConfigureAwait(false)
            : await _locationsRepo.FetchUserLocationsAsync(ct).ConfigureAwait(false);
        var map = new Dictionary<string, LocationInfo>();
        // A repeated id keeps the last entry rather than throwing.
        foreach (var l in infos ?? [])
            map[l.Id] = l;
        return map;
    }

    /// <summary>The order-driven feed. Delegates to
    /// <see cref="CourierFeed"/>.LoadFeedAsync.</summary>
    public Task<CourierData> LoadDeliveriesAsync(
        IReadOnlyDictionary<string, LocationInfo> locations,
        bool cacheOnly = false, CancellationToken ct = default) =>
        CourierFeed.LoadFeedAsync(this, locations, cacheOnly, _now?.Invoke(), _log, ct);
}

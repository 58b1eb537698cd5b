/*
 * Lists cached order refs and fetches one order's file by domain and id, which may be null; both
 * calls take cacheOnly.
 */
namespace Garvora.Courier.Core;

public interface IOrderFeedSource
{
    Task<IReadOnlyList<CachedOrderRef>> RefsAsync(bool cacheOnly, CancellationToken ct = default);

    Task<OrderFile?> DetailsAsync(string domain, string orderId, bool cacheOnly, CancellationToken ct = default);
}

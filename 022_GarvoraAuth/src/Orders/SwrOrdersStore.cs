using Garvora.Core.Cache;

namespace Garvora.Auth.Orders;

/// <summary>
/// <see cref="IOrdersListStore"/> поверх <see cref="SwrCache"/>; ключ
/// <c>api:orders-list/live/…</c> делит кэш с другими записями без коллизий.
/// </summary>
public sealed class SwrOrdersStore : IOrdersListStore
{
    private readonly SwrCache _cache;

    /// <param name="cache">Кэш.</param>
    public SwrOrdersStore(SwrCache cache) => _cache = cache;

    /// <summary>Кладёт значение (<see cref="SwrCache.Put"/>).</summary>
    public Task PutAsync(string key, string text, CancellationToken ct = default)
    {
        // The cache call is synchronous; ct is not observed, and the completed task only satisfies
        // the async interface.
        _cache.Put(key, text);
        return Task.CompletedTask;
    }

    /// <summary>Значение и возраст (<see cref="SwrCache.PeekAged"/>).</summary>
    public Task<(string Envelope, long AgeMs)?> PeekAgedAsync(
        string key, CancellationToken ct = default) =>
        Task.FromResult<(string Envelope, long AgeMs)?>(_cache.PeekAged(key));
}

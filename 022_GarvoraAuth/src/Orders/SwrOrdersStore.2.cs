/*
 * Adapts a synchronous SwrCache to the async IOrdersListStore interface. It stores order-list text
 * under a key and reads it back with its age, completing at once and ignoring the cancellation
 * tokens.
 */
namespace Garvora.Auth.Orders;

using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Cache;

public sealed class SwrOrdersStore : IOrdersListStore
{
    private readonly SwrCache cache;

    public SwrOrdersStore(SwrCache cache) => this.cache = cache;

    public Task PutAsync(string key, string text, CancellationToken ct = default)
    {
        cache.Put(key, text);
        return Task.CompletedTask;
    }

    // { text, ageMs } или null, если записи нет.
    public Task<(string text, long ageMs)?> PeekAgedAsync(string key, CancellationToken ct = default)
        => Task.FromResult(cache.PeekAged(key));
}

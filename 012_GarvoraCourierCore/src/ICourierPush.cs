/*
 * Push wrapper that raises a nullable Signal with string-keyed data, syncs with optional force,
 * returns an int from inbox refresh, signs out around a caller clear callback, and decides
 * presentation.
 */
namespace Garvora.Courier.Core;

public interface ICourierPush
{
    event Action<IReadOnlyDictionary<string, string>>? Signal;

    Task SyncAsync(bool force = false, CancellationToken ct = default);

    Task<int> RefreshInboxAsync(CancellationToken ct = default);

    Task SignOutAsync(Func<Task> clear, CancellationToken ct = default);

    Task<bool> ShouldPresentAsync(IReadOnlyDictionary<string, string> data, CancellationToken ct = default);
}

/*
 * Loads and saves the push channel's PushState asynchronously; both calls take a cancellation
 * token.
 */
namespace Garvora.Platform.Notifications;

/// <summary>
/// Хранилище состояния push-канала.
/// </summary>
public interface IPushStateStore
{
    Task<PushState> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(PushState state, CancellationToken ct = default);
}

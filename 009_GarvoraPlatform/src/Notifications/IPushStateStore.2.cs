namespace Garvora.Platform.Notifications;

/// <summary>
/// Локальное состояние push-регистрации: загрузка и сохранение.
/// </summary>
public interface IPushStateStore
{
    /// <summary>
    /// Read before a re-registration pass so unchanged content can be detected.
    /// </summary>
    Task<PushState> LoadAsync(CancellationToken ct = default);

    Task SaveAsync(PushState state, CancellationToken ct = default);
}

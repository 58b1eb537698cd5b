namespace Garvora.Platform.Notifications;

/// <summary>
/// Канал ОС-пуша.
/// </summary>
public interface IPushProvider
{
    /// <summary>Имя провайдера для логов и диагностики.</summary>
    string Id { get; }

    /// <summary>true, если провайдер работает в текущем процессе прямо сейчас (package identity и т.п.).</summary>
    Task<bool> IsAvailableAsync(CancellationToken ct = default);

    /// <summary>Текущий токен канала; null — канал недоступен.</summary>
    Task<string?> TokenAsync(CancellationToken ct = default);

    /// <summary>Принудительная замена канала (истёк / заменён WNS).</summary>
    Task<bool> RotateAsync(CancellationToken ct = default);
}

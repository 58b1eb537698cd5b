using Windows.Networking.PushNotifications;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Поставщик мгновенных уведомлений.
/// </summary>
public interface IPushProvider
{
    /// <summary>Имя поставщика для регистрации и диагностики.</summary>
    string Id { get; }

    /// <summary>Поставщик доступен: WNS недоступно вне MSIX.</summary>
    Task<bool> IsAvailableAsync(CancellationToken ct = default);

    /// <summary>
    /// Токен/дескриптор поставщика для регистрации на сервере; null,
    /// если поставщик не работает в данном пакете или канал не получен.
    /// </summary>
    Task<string?> TokenAsync(CancellationToken ct = default);

    /// <summary>
    /// Принудительный перевыпуск подписки.
    /// </summary>
    Task<bool> RotateAsync(CancellationToken ct = default);
}

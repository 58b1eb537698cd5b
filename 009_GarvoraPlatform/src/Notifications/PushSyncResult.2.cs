namespace Garvora.Platform.Notifications;

/// <summary>
/// Итог одного прогона перерегистрации.
/// </summary>
public enum PushSyncResult
{
    /// <summary>Регистрация выполнена.</summary>
    Registered,
    /// <summary>Содержимое не изменилось.</summary>
    Unchanged,
    /// <summary>Выход из аккаунта.</summary>
    SignedOut,
    /// <summary>Поставщик недоступен (WNS вне MSIX).</summary>
    NoProvider,
    /// <summary>Канал не получен.</summary>
    NoToken,
    /// <summary>Принудительный перевыпуск не удался.</summary>
    RotateFailed,
    /// <summary>Транспортный отказ.</summary>
    Failed,
    /// <summary>Сервер отклонил содержимое.</summary>
    Rejected
}

namespace Garvora.Platform.Notifications;

/// <summary>Итог синхронизации канала с бэком — для лога и диагностики.</summary>
public enum PushSyncResult
{
    /// <summary>Зарегистрирован новый (или обновлённый) канал.</summary>
    Registered = 0,
    /// <summary>Канал не изменился — регистрация не нужна.</summary>
    Unchanged = 1,
    /// <summary>Пользователь не вошёл.</summary>
    SignedOut = 2,
    /// <summary>Ни один провайдер не работает прямо сейчас (нет package identity).</summary>
    NoProvider = 3,
    /// <summary>Провайдер есть, но токена нет.</summary>
    NoToken = 4,
    /// <summary>Не получилось заменить истёкший/принудительно ротируемый канал.</summary>
    RotateFailed = 5,
    /// <summary>Не удалось отправить регистрацию.</summary>
    Failed = 6,
    /// <summary>Сервер отверг регистрацию.</summary>
    Rejected = 7,
}

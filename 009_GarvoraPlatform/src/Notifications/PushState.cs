using System.Collections.Generic;
using System.Text.Json;

namespace Garvora.Platform.Notifications;

/// <summary>Состояние установки, которое переживает перезапуск.</summary>
public sealed record PushState
{
    /// <summary>
    /// Null means no registration is held: nothing has been registered yet, or it was removed or
    /// rejected.
    /// </summary>
    public Registered? Registered { get; init; }
    /// <summary>«Сделать при следующей синхронизации» — когда ротация канала не удалась.</summary>
    public bool RotatePending { get; init; }
    /// <summary>Последний увиденный <c>eventId</c> ленты по ключу личности — для <see cref="PushInstallations.RefreshInboxAsync"/>.</summary>
    public Dictionary<string, string> Cursors { get; init; } = new();
    /// <summary>Доставленные <c>eventId</c> и время их доставки в миллисекундах.</summary>
    public Dictionary<string, long> Seen { get; init; } = new();
}

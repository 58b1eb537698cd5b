using Garvora.Core.Net;
using Garvora.Core.Support;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Мост WebSocket-кадров в центр уведомлений: каждый кадр сопоставляется с уведомлением
/// и публикуется в <see cref="NotificationCenter"/>.
/// </summary>
public sealed class WsNotificationBridge : IDisposable
{
    private readonly GarvoraWebSocketClient _ws;
    private readonly NotificationCenter _center;
    private readonly Func<WsMessage, AppNotification?> _map;
    private readonly ICoreLog _log;

    public WsNotificationBridge(GarvoraWebSocketClient ws, NotificationCenter center,
        Func<WsMessage, AppNotification?> map, ICoreLog? log = null)
    {
        _ws = ws;
        _center = center;
        _map = map;
        _log = log ?? NullCoreLog.Instance;
        // The subscription is made in the constructor and removed only by Dispose; an undisposed
        // bridge keeps receiving frames from the client.
        _ws.MessageReceived += OnMessage;
    }

    /// <summary>Сопоставить кадр с уведомлением и опубликовать; false — кадр не разобран или не уведомление</summary>
    public Task<bool> HandleAsync(WsMessage message)
    {
        AppNotification? notification;
        // A mapper exception only drops this frame; it must not reach the socket client's event
        // loop.
        try { notification = _map(message); }
        catch (Exception ex)
        {
            _log.Warn("notify", "кадр " + message.Type + " не разобран", ex);
            return Task.FromResult(false);
        }
        // Publishing errors are not caught here; they surface in the returned task.
        return notification is null ? Task.FromResult(false) : _center.PostAsync(notification);
    }

    /// <summary>
    /// The task is discarded, so frames are handled without waiting and failures from PostAsync are
    /// not observed.
    /// </summary>
    private void OnMessage(WsMessage message) => _ = HandleAsync(message);

    public void Dispose() => _ws.MessageReceived -= OnMessage;
}

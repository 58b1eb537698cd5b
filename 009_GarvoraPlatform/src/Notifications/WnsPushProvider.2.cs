using Garvora.Core.Support;
using Windows.Networking.PushNotifications;
using WnsChannel = Windows.Networking.PushNotifications.PushNotificationChannel;
using WnsReceived = Windows.Networking.PushNotifications.PushNotificationReceivedEventArgs;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Нативный push Windows через
/// <see cref="PushNotificationChannelManager"/>. Канал запрашивается
/// только при наличии идентичности пакета (MSIX).
/// </summary>
public sealed class WnsPushProvider : IPushProvider, IDisposable
{
    private readonly NotificationCenter? _center;
    private readonly PackageIdentity _package;
    private readonly ICoreLog _log;

    private WnsChannel? _channel;
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Содержимое каждого полученного Raw-уведомления, как есть.
    /// </summary>
    public event Action<string>? RawReceived;

    /// <summary>
    /// Разметка доставленного Toast как XML. Системный показ такого
    /// Toast отменяется.
    /// </summary>
    public event Action<string>? ToastReceived;

    /// <param name="center">
    /// Выход в Центр уведомлений: туда уходят и Toast, и Raw. Без Центра
    /// уведомления передаются только подписчикам событий.
    /// </param>
    /// <param name="package">Личность пакета; по умолчанию ambient.</param>
    public WnsPushProvider(NotificationCenter? center = null,
        PackageIdentity? package = null, ICoreLog? log = null)
    {
        _center = center;
        _package = package ?? WindowsAppPaths.Package();
        _log = log ?? NullCoreLog.Instance;
    }

    public string Id => "wns";

    /// <summary>Код последней неудачи (<c>0x8007xxxx</c>), если канал не
    /// получен.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Сменился URI канала: его нужно перерегистрировать на сервере.
    /// </summary>
    public event Action<string>? ChannelChanged;

    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        return _package.IsPackaged && await TokenAsync(ct).ConfigureAwait(false) is not null;
    }

    public async Task<string?> TokenAsync(CancellationToken ct = default)
    {
        // Регистрация push требует идентичности пакета (MSIX).
        if (!_package.IsPackaged)
        {
            return null;
        }
        // Serialises channel creation with RotateAsync, so only one channel is ever attached and
        // subscribed.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = _channel;
            if (current is not null &&
                current.ExpirationTime > DateTimeOffset.UtcNow.AddDays(1))
            {
                // The cached channel is reused while it has more than one day left; a channel
                // expiring within a day is renewed early, so callers never register an address
                // about to lapse.
                return current.Uri;
            }
            var channel = await PushNotificationChannelManager
                .CreatePushNotificationChannelForApplicationAsync().AsTask(ct)
                .ConfigureAwait(false);
            // Read before Attach, which replaces the field; comparing against the old address
            // decides whether ChannelChanged fires.
            var previous = _channel?.Uri;
            Attach(channel);
            LastError = null;
            // Канал вне *.notify.windows.com сервер не примет.
            if (!PushContract.IsWnsChannel(channel.Uri))
            {
                _log.Warn("push", "WNS выдал канал вне *.notify.windows.com — сервер его не примет");
                return null;
            }
            if (previous != channel.Uri)
            {
                ChannelChanged?.Invoke(channel.Uri);
            }
            return channel.Uri;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LastError = $"0x{ex.HResult:X8}";
            _log.Info("push", $"канал WNS не получен ({LastError}) — уведомления по WebSocket");
            return null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> RotateAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // On a close failure the channel stays attached, so the next TokenAsync can still
            // reuse it.
            try { _channel?.Close(); }
            catch (Exception ex)
            {
                _log.Warn("push", "канал WNS не закрыт", ex);
                return false;
            }
            // Clearing the field makes the next TokenAsync request a new channel, which then
            // reports ChannelChanged.
            Detach();
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    private void Attach(WnsChannel channel)
    {
        // Unsubscribing the old channel first keeps a replaced channel from delivering duplicates
        // to the same handler.
        Detach();
        _channel = channel;
        _channel.PushNotificationReceived += OnReceived;
    }

    private void Detach()
    {
        _channel?.PushNotificationReceived -= OnReceived;
        _channel = null;
    }

    private void OnReceived(WnsChannel sender, WnsReceived e)
    {
        switch (e.NotificationType)
        {
            // Toast перехватывается, только если его есть кому передать:
            // системный показ отменяется, разметка уходит подписчикам и в Центр.
            case PushNotificationType.Toast:
                var toast = e.ToastNotification?.Content;
                // With nobody to receive it, the toast is left to the system to show rather than
                // being swallowed.
                if (toast is not null && (_center is not null || ToastReceived is not null))
                {
                    // Cancel must be set inside the handler, before it returns, for the system
                    // display to be suppressed.
                    e.Cancel = true;
                    var xml = toast.GetXml();
                    ToastReceived?.Invoke(xml);
                    _center?.PostWnsToastAsync(xml);
                }
                break;
            // Raw передаётся подписчикам и в Центр.
            case PushNotificationType.Raw:
                var raw = e.RawNotification?.Content;
                RawReceived?.Invoke(raw);
                _center?.PostRawAsync(raw);
                break;
        }
    }

    public void Dispose()
    {
        // Only unsubscribes; the channel itself is not closed here.
        Detach();
        _lock.Dispose();
    }
}

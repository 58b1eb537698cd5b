/*
 * Gets a WNS push channel URI for a packaged process, caches the channel behind a single-slot
 * semaphore, and passes incoming toast and raw pushes to event subscribers and an optional
 * NotificationCenter. TokenAsync reuses the cached channel while more than a day remains before it
 * expires. Otherwise it creates a new one and attaches the receive handler, and it raises
 * ChannelChanged only when the URI differs. Failures other than cancellation return null and
 * record the HRESULT in LastError. RotateAsync closes and detaches the channel, so the next
 * TokenAsync creates a fresh one.
 */
using Garvora.Core.Support;
using Windows.Networking.PushNotifications;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Канал доставки по WNS — Windows.Networking.PushNotifications. Работает ровно там, где
/// есть package identity: иначе CreatePushNotificationChannelForApplicationAsync бросает,
/// и провайдер просто недоступен (десктоп держит WebSocket).
/// </summary>
public sealed class WnsPushProvider : IPushProvider, IDisposable
{
    private readonly NotificationCenter? _center;
    private readonly PackageIdentity _package;
    private readonly ICoreLog _log;
    /// <summary>
    /// The cached channel, bound to OnReceived; Attach and RotateAsync change it under _lock, and
    /// Dispose changes it outside the lock.
    /// </summary>
    private PushNotificationChannel? _channel;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public WnsPushProvider(NotificationCenter? center = null, PackageIdentity? package = null, ICoreLog? log = null)
    {
        _center = center;
        _package = package ?? WindowsAppPaths.Package();
        _log = log ?? NullCoreLog.Instance;
    }

    public string Id => "wns";

    /// <summary>Код HRESULT последнего несостоявшегося создания канала (для диагностики).</summary>
    public string? LastError { get; private set; }

    /// <summary>URI канала WNS сменился при создании нового канала.</summary>
    public event Action<string>? ChannelChanged;

    /// <summary>Содержимое пришедшего raw-пуша.</summary>
    public event Action<string>? RawReceived;

    /// <summary>XML пришедшего toast-пуша; системный показ при этом отменяется.</summary>
    public event Action<string>? ToastReceived;

    /// <summary>
    /// Availability goes through TokenAsync, so the check itself may create a channel and raise
    /// ChannelChanged.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
        => _package.IsPackaged && await TokenAsync(ct).ConfigureAwait(false) is not null;

    public async Task<string?> TokenAsync(CancellationToken ct = default)
    {
        if (!_package.IsPackaged) return null;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Канал переиспользуется, пока до его истечения больше суток.
            if (_channel is { } current && current.ExpirationTime > DateTimeOffset.UtcNow.AddDays(1))
                return current.Uri;
            // Reached when no channel is cached or it expires within a day; a channel with 20
            // hours left is replaced here.
            var fresh = await PushNotificationChannelManager.CreatePushNotificationChannelForApplicationAsync().AsTask(ct).ConfigureAwait(false);
            // ChannelChanged — только если URI действительно сменился.
            bool replaces = _channel?.Uri != fresh.Uri;
            // Attached before the domain check, so a URI that fails the check still stays cached
            // and bound to OnReceived.
            Attach(fresh);
            LastError = null;
            if (!PushContract.IsWnsChannel(fresh.Uri))
            {
                _log.Warn("push", $"WNS выдал канал вне *.notify.windows.com — сервер его не примет");
                return null;
            }
            if (replaces) ChannelChanged?.Invoke(fresh.Uri);
            return fresh.Uri;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // X8 gives eight uppercase hex digits, so an HResult of -2147024891 is logged as
            // 0x80070005.
            LastError = $"0x{ex.HResult:X8}";
            _log.Info("push", $"канал WNS не получен ({LastError}) — уведомления по WebSocket");
            return null;
        }
        finally { _lock.Release(); }
    }

    /// <summary>Принудительная замена канала (истёк ExpirationTime / WNS-сигнал).</summary>
    public async Task<bool> RotateAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // If Close throws, the channel stays attached and the method returns false; with no
            // cached channel it returns true.
            try { _channel?.Close(); }
            catch (Exception ex) { _log.Warn("push", "канал WNS не закрыт", ex); return false; }
            Detach();
            return true;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Detach first unhooks the previous channel, so only one channel feeds OnReceived.
    /// </summary>
    private void Attach(PushNotificationChannel channel)
    {
        Detach();
        _channel = channel;
        _channel.PushNotificationReceived += OnReceived;
    }

    private void Detach()
    {
        if (_channel is not null) _channel.PushNotificationReceived -= OnReceived;
        _channel = null;
    }

    private void OnReceived(PushNotificationChannel sender, PushNotificationReceivedEventArgs e)
    {
        switch (e.NotificationType)
        {
            case PushNotificationType.Toast when e.ToastNotification?.Content is { } toast:
                // The system toast is cancelled only when something here will take it; with no
                // center and no ToastReceived subscriber, Windows shows it as usual.
                if (_center is not null || ToastReceived is not null)
                {
                    // Показ ведёт приложение — системный показ отменяется.
                    e.Cancel = true;
                    var raw = toast.GetXml();
                    ToastReceived?.Invoke(raw);
                    if (_center is not null)
                        _center.PostWnsToastAsync(raw);
                }
                break;
            // The var pattern matches even when the content is null, so raw subscribers may
            // receive null.
            case PushNotificationType.Raw when e.RawNotification?.Content is var raw:
                RawReceived?.Invoke(raw);
                if (_center is not null) _ = _center.PostRawAsync(raw);
                break;
        }
    }

    /// <summary>
    /// Unhooks the handler and drops the channel reference without calling Close, then disposes the
    /// semaphore.
    /// </summary>
    public void Dispose()
    {
        Detach();
        _lock.Dispose();
    }
}

using Garvora.Auth.Session;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Core.Session;
using Garvora.Sync;

namespace Garvora.Courier.Core;

/// <summary>
/// Курьерская обёртка над <see cref="GarvoraWebSocketClient"/>: та же сессионная обвязка,
/// что и у клиента, плюс возврат из оффлайна — поднять разрыв, когда сеть вернулась.
/// </summary>
public sealed class CourierLiveSocket : ICourierLiveSocket, IAsyncDisposable
{
    /// <summary>
    /// Every network, disconnect and reconnect path goes through this one client; the wrapper only
    /// adds the wanted flag and the gate around it.
    /// </summary>
    readonly GarvoraWebSocketClient _client;
    readonly NetworkTrigger? _network;
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Read outside the gate by the network callback, so it is volatile; true only between Connect
    /// and DisconnectAsync.
    /// </summary>
    volatile bool _wanted;

    public CourierLiveSocket(
        ISessionProviding sessions,
        Func<string> url,
        IWsTransport? transport = null,
        NetworkTrigger? network = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        ICoreLog? log = null)
    {
        _client = new GarvoraWebSocketClient(sessions, url, transport, delay, log);
        // Events are re-raised instead of exposed directly, so subscribers attach to this object
        // and never hold the inner client.
        _client.StateChanged += s => StateChanged?.Invoke(s);
        _client.MessageReceived += m => MessageReceived?.Invoke(m);
        _network = network;
    }

    /// <summary>Готовая связка с <see cref="SessionManager"/>.</summary>
    public static CourierLiveSocket ForSession(SessionManager sessions, NetworkTrigger? network = null, ICoreLog? log = null) =>
        new(sessions, () => sessions.WsUrl, network: network, log: log);

    public event Action<WsState>? StateChanged;
    public event Action<WsMessage>? MessageReceived;

    public WsState State => _client.State;
    public int Attempts => _client.Attempts;

    public void Connect()
    {
        // Set before connecting so a network callback racing with Connect already sees the socket
        // as wanted.
        _wanted = true;
        _client.Connect();
        // Слушатель сети живёт вместе с сокетом: сеть вернули — поднимем разрыв.
        _network?.Start(() => OnNetworkAvailableAsync());
    }

    public async Task DisconnectAsync()
    {
        // Cleared before the gate is taken, so a network handler already waiting on the gate
        // re-checks and returns without reconnecting.
        _wanted = false;
        _network?.Stop();

        // Штатный разрыв не должен подниматься обратно из-за опоздавшего обработчика сети.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await _client.DisconnectAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Сеть вернулась: если сокет нужен и отключён — переподключаем. При активном соединении
    /// — no-op; двойного подключения нет, потому что вход под гейтом и проверяет состояние заново.
    /// </summary>
    public async Task OnNetworkAvailableAsync()
    {
        // Cheap check without the gate; most network events arrive while connected and should not
        // queue on the semaphore.
        if (!_wanted || _client.State != WsState.Disconnected) return;

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Repeated under the gate because DisconnectAsync or another network event may have
            // changed the state while this call waited.
            if (!_wanted || _client.State != WsState.Disconnected) return;
            // Disconnect before Connect resets the client even in Disconnected state; the order
            // matters, reversing it would drop the new connection.
            await _client.DisconnectAsync().ConfigureAwait(false);
            _client.Connect();
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnect first so the network listener is stopped before it is disposed and the gate
        // is released before it is disposed.
        await DisconnectAsync().ConfigureAwait(false);
        _network?.Dispose();
        _gate.Dispose();
    }
}

/// <summary>
/// Обновление данных по живому событию заказа: первое событие отдаётся сразу (не чаще
/// <see cref="CourierLiveRefresh.ThrottleMs"/>), остальные сливаются в окно, и его финал
/// добирается хвостом через <see cref="CourierLiveRefresh.TrailingMs"/>.
/// </summary>
public sealed class CourierLiveRefresh
{
    /// <summary>
    /// With 1500 ms throttle and 3500 ms tail: events at 0, 500 and 1000 ms refresh at 0 and again
    /// at 4500 ms, 3500 after the last one.
    /// </summary>
    public const long ThrottleMs = 1_500;
    public const long TrailingMs = 3_500;

    readonly Action _refresh;
    readonly Func<long> _now;
    readonly Func<long, CancellationToken, Task> _sleep;
    readonly Lock _gate = new();
    long? _last;
    CancellationTokenSource? _trailing;

    public CourierLiveRefresh(Action refresh, Func<long> now, Func<long, CancellationToken, Task> sleep)
    {
        _refresh = refresh;
        _now = now;
        _sleep = sleep;
    }

    /// <summary>Только события заказа: прочие сообщения ленту не обновляют.</summary>
    public static bool IsOrderEvent(WsMessage m) => m.Type.StartsWith("order", StringComparison.Ordinal);

    /// <summary>Возвращает задачу хвостового обновления; null — событие не про заказ.</summary>
    public Task? OnMessage(WsMessage m)
    {
        if (!IsOrderEvent(m)) return null;

        var cts = new CancellationTokenSource();
        bool fire;
        lock (_gate)
        {
            // Each new event restarts the tail window, so a steady burst yields one trailing
            // refresh after it goes quiet.
            _trailing?.Cancel();
            _trailing = cts;

            long now = _now();
            // The first event ever (no previous refresh) always fires; later ones only after at
            // least ThrottleMs since the last immediate refresh.
            fire = _last is not { } last || now - last >= ThrottleMs;
            // Only immediate refreshes move the throttle mark; trailing refreshes do not.
            if (fire) _last = now;
        }

        // Called outside the lock so a refresh that re-enters OnMessage cannot deadlock.
        if (fire) _refresh();
        return TrailingAsync(cts);
    }

    /// <summary>На выход из сессии: уже запущенный хвост не переживёт конец смены.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            _trailing?.Cancel();
            _trailing = null;
        }
    }

    async Task TrailingAsync(CancellationTokenSource cts)
    {
        try
        {
            // A cancellation during the sleep surfaces as OperationCanceledException and is
            // swallowed below.
            await _sleep(TrailingMs, cts.Token);
            lock (_gate)
            {
                // A sleep that ignores the token can still return; the identity check stops a
                // replaced tail from refreshing a second time.
                if (cts.IsCancellationRequested || !ReferenceEquals(_trailing, cts)) return;
                _trailing = null;
            }
            _refresh();
        }
        catch (OperationCanceledException) { }
        finally { cts.Dispose(); }
    }
}

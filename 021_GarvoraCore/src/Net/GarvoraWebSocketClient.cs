/*
 * Keeps one authenticated WebSocket session alive on a background loop. Each pass fetches a token
 * and appends it to the URL, then connects through the transport. While the connection is live,
 * frames are received and dispatched alongside a periodic ping. After a failure the loop waits
 * with a capped backoff and starts again. Connect and DisconnectAsync start and stop that loop
 * through a shared cancellation source. State, the live connection and the loop handles are
 * guarded by one lock, and state changes are announced through StateChanged.
 */
using System.Text.Json;
using System.Threading;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Core.Session;

namespace Garvora.Core.Net;

/// <summary>
/// Persistent WebSocket connection: authenticates with a fresh token from
/// <see cref="ISessionProviding"/> on every (re)connect, pings every 30s,
/// routes JSON frames to typed events, reconnects with exponential backoff,
/// and stops when the server closes with code 1008 or 4003 (bad token, no recovery).
/// </summary>
public sealed class GarvoraWebSocketClient : IAsyncDisposable
{
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan NoTokenRetry = TimeSpan.FromSeconds(2);

    private readonly ISessionProviding _sessions;
    private readonly Func<string> _url;
    private readonly IWsTransport _transport;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ICoreLog _log;

    /// <summary>
    /// _run and _loop are set together only while a loop is active. Clearing them is what lets a
    /// later Connect start a new loop.
    /// </summary>
    private CancellationTokenSource? _run;
    private Task? _loop;
    private WsState _state = WsState.Disconnected;
    private IWsConnection? _conn;
    private readonly object _lock = new();

    public GarvoraWebSocketClient(
        ISessionProviding sessions, Func<string> url,
        IWsTransport? transport = null, Func<TimeSpan, CancellationToken, Task>? delay = null,
        ICoreLog? log = null)
    {
        _sessions = sessions;
        _url = url;
        _transport = transport ?? new ClientWebSocketTransport();
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
        _log = log ?? NullCoreLog.Instance;
    }

    public event Action<WsState>? StateChanged;
    public event Action<WsMessage>? MessageReceived;
    public event Action<string>? RawMessageReceived;

    /// <summary>
    /// Отправляет текстовый кадр (например, "watching"). Возвращает false,
    /// если соединения сейчас нет / отправка не удалась — без исключений наружу.
    /// </summary>
    public async Task<bool> SendTextAsync(string text, CancellationToken ct = default)
    {
        IWsConnection? conn;
        // The connection is captured under the lock, but the send runs outside it so the lock is
        // not held during I/O.
        lock (_lock) conn = _state == WsState.Connected ? _conn : null;
        if (conn == null) return false;
        // Any failure returns false, except a cancellation caused by the caller's own token, which
        // propagates.
        try { await conn.SendTextAsync(text, ct).ConfigureAwait(false); return true; }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.Debug("ws", $"кадр не отправлен: {ex.GetType().Name}");
            return false;
        }
    }

    public WsState State { get { lock (_lock) return _state; } }
    public int Attempts { get; private set; }

    public void Connect()
    {
        lock (_lock)
        {
            if (_run != null) return;
            _run = new CancellationTokenSource();
            var token = _run.Token;
            _loop = Task.Run(() => RunAsync(token), CancellationToken.None);
        }
    }

    public async Task DisconnectAsync()
    {
        CancellationTokenSource? run;
        Task? loop;
        // The fields are taken and cleared under the lock, so a repeated DisconnectAsync returns
        // immediately and Connect can start afresh.
        lock (_lock) { run = _run; loop = _loop; _run = null; _loop = null; }
        if (run == null) return;
        await run.CancelAsync().ConfigureAwait(false);
        try { if (loop != null) await loop.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        run.Dispose();
        SetState(WsState.Disconnected);
    }

    public ValueTask DisposeAsync() => new(DisconnectAsync());

    private async Task RunAsync(CancellationToken ct)
    {
        Attempts = 0;
        while (!ct.IsCancellationRequested)
        {
            SetState(WsState.Connecting);
            string? token;
            // A token failure other than cancellation is treated as no token. That path retries
            // after NoTokenRetry and leaves Attempts unchanged.
            try { token = await _sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { token = null; }

            if (string.IsNullOrEmpty(token))
            {
                // With the default Task.Delay, cancellation here throws out of RunAsync.
                // DisconnectAsync absorbs that exception when it awaits the loop.
                await _delay(NoTokenRetry, ct).ConfigureAwait(false);
                continue;
            }

            int? closeCode = null;
            try
            {
                var uri = WithToken(_url(), token);
                // The finally clause clears _conn before await using disposes the connection, so
                // SendTextAsync never picks up one being closed.
                await using var conn = await _transport.ConnectAsync(uri, ct).ConfigureAwait(false);
                // A successful connect resets the backoff, so the next failure waits for step 1
                // again.
                Attempts = 0;
                lock (_lock) _conn = conn;
                try
                {
                    SetState(WsState.Connected);
                    closeCode = await PumpAsync(conn, ct).ConfigureAwait(false);
                }
                finally
                {
                    lock (_lock) _conn = null;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.Debug("ws", $"сбой соединения: {ex.GetType().Name}"); }

            // Close codes 1008 and 4003 end the loop without a retry. The loop clears its own
            // handles so that Connect can be called again.
            if (closeCode is 1008 or 4003)
            {
                SetState(WsState.AuthFailed);
                lock (_lock) { _run = null; _loop = null; }
                return;
            }

            SetState(WsState.Disconnected);
            // The cap keeps WsBackoff.DelayMs within inputs 1 to 6. After ten straight failures
            // Attempts is still 6.
            Attempts = Math.Min(Attempts + 1, 6);
            await _delay(TimeSpan.FromMilliseconds(WsBackoff.DelayMs(Attempts)), ct).ConfigureAwait(false);
        }
    }

    internal static Uri WithToken(string url, string token)
        => new($"{url}{(url.Contains('?') ? '&' : '?')}token={Uri.EscapeDataString(token)}");

    private async Task<int?> PumpAsync(IWsConnection conn, CancellationToken ct)
    {
        // The linked source stops the ping loop when pumping ends for any reason, and also when
        // the run is cancelled.
        using var pump = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var pingTask = PingLoopAsync(conn, pump.Token);
        try
        {
            while (true)
            {
                var text = await conn.ReceiveTextAsync(ct).ConfigureAwait(false);
                // CloseCode is null after a socket error, so only a real close status from the
                // server can reach the auth check in RunAsync.
                if (text == null) return conn.CloseCode;
                Dispatch(text);
            }
        }
        finally
        {
            // The ping loop is cancelled and awaited before returning, so no ping is sent on a
            // connection that is being disposed.
            await pump.CancelAsync().ConfigureAwait(false);
            try { await pingTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
    }

    private async Task PingLoopAsync(IWsConnection conn, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The wait comes first, so the first ping goes out one full interval after connecting.
            // A failed send ends pinging quietly, and the receive loop is left to notice the dead
            // link.
            await _delay(PingInterval, ct).ConfigureAwait(false);
            try { await conn.SendTextAsync("{\"type\":\"ping\"}", ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { break; }
        }
    }

    internal void Dispatch(string text)
    {
        // Raw subscribers see every frame, including ones that are not valid JSON.
        RawMessageReceived?.Invoke(text);
        WsEnvelope? env;
        try { env = JsonSerializer.Deserialize<WsEnvelope>(text, GarvoraJson.Options); }
        catch (JsonException) { return; }
        // Frames that fail to parse or have no type are dropped. The payload comes from Draft when
        // present, otherwise from Data.
        if (env?.Type == null || MessageReceived == null) return;
        MessageReceived(new WsMessage(env.Type, env.Draft ?? env.Data));
    }

    private void SetState(WsState state)
    {
        bool changed;
        lock (_lock) { changed = _state != state; _state = state; }
        // The event is raised outside the lock and only on a real change. While no token is
        // available, the repeated Connecting calls fire it once.
        if (changed) StateChanged?.Invoke(state);
    }
}

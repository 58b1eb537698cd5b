/*
 * Debounces customer-display snapshots and delivers the latest one over the bridge link, falling
 * back to a repeating cloud send when no link exists or delivery fails. Update stores the snapshot
 * as _pending and restarts a debounce delay. When that delay ends uncancelled, DeliverAsync takes
 * _pending and skips it if it was already shown or is in flight. Otherwise it cancels the older
 * send and runs SendWithRetriesAsync. A successful bridge delivery stops cloud mode. A null link,
 * an unsupported route or exhausted retries hands the snapshot to ToCloud, whose loop resends it
 * every CloudRepeat, or after CloudRetry on failure. Every shared field is touched only under
 * _lock.
 */
using System.Text.Json.Nodes;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Display;

/// <summary>
/// Доставляет экран покупателя так, чтобы периферия не снимала кассу:
/// 150 мс тишины, последнее значение выигрывает, и новый снимок отменяет
/// незавершённую отправку предыдущего. До Retries повторов с паузой RetryDelay.
/// </summary>
public sealed class CustomerDisplayPusher : IDisposable
{
    public const int Retries = 2;
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    private readonly Func<BridgeLink?> bridge;
    /// <summary>
    /// Every constructor ends up here; the lines-only overload wraps its delegate so that only
    /// Lines reach the caller's send.
    /// </summary>
    private readonly Func<BridgeLink?, CustomerDisplayPayload, CancellationToken, Task<DisplayOutcome>> send;
    private readonly Action<string>? log;
    private readonly TimeProvider _time;
    private readonly TimeSpan _debounce;

    private readonly object _lock = new();
    /// <summary>
    /// _pending is the newest snapshot from Update, _lastShown the last one the bridge confirmed,
    /// and _inFlight the one currently being sent. All three are compared by content through the
    /// payload's Equals.
    /// </summary>
    private CustomerDisplayPayload? _pending;
    private CustomerDisplayPayload? _lastShown;
    private CustomerDisplayPayload? _inFlight;
    /// <summary>
    /// Task of the newest delivery, exposed through Idle.
    /// </summary>
    private Task _running = Task.CompletedTask;
    private CancellationTokenSource? _debounceCts;
    private CancellationTokenSource? _sendCts;
    private bool _disposed;

    // Облачный запасной путь: когда монитор недоступен, последний снимок уходит в облако
    // и повторяется каждые CloudRepeat. Пуст — облачного пути нет.
    private Func<CustomerDisplayPayload, CancellationToken, Task<bool>>? _cloud;
    /// <summary>
    /// _cloudCurrent is the snapshot the cloud loop sends; _lastCloud is the last one the cloud
    /// accepted, or null after a failure.
    /// </summary>
    private bool _cloudActive;
    private CustomerDisplayPayload? _cloudCurrent;
    private CustomerDisplayPayload? _lastCloud;
    private CancellationTokenSource? _cloudTimerCts;
    private Task _cloudRunning = Task.CompletedTask;

    /// <summary>Повтор последнего снимка после удачной доставки в облако.</summary>
    public static readonly TimeSpan CloudRepeat = TimeSpan.FromSeconds(60);
    /// <summary>Сорвался снимок: на сайте ещё прежний кадр, и отстать надолго нельзя.</summary>
    public static readonly TimeSpan CloudRetry = TimeSpan.FromSeconds(5);

    public System.Func<CustomerDisplayPayload, CancellationToken, Task<bool>>? Cloud
    {
        get { lock (_lock) return _cloud; }
        set { lock (_lock) _cloud = value; }
    }

    public Task CloudIdle { get { lock (_lock) return _cloudRunning; } }

    /// <summary>
    /// The unused bool only gives this constructor a signature distinct from the public overloads;
    /// Frames calls it directly.
    /// </summary>
    private CustomerDisplayPusher(
        Func<BridgeLink?> bridge,
        Func<BridgeLink?, CustomerDisplayPayload, CancellationToken, Task<DisplayOutcome>> send,
        TimeProvider? time,
        TimeSpan? debounce,
        Action<string>? log,
        bool _)
    {
        this.bridge = bridge;
        this.send = send;
        this.log = log;
        _time = time ?? TimeProvider.System;
        _debounce = debounce ?? TimeSpan.FromMilliseconds(150);
    }

    /// <summary>Строки без фреймов: то, что уходит в мост сегодня, и старый драйвер.</summary>
    public CustomerDisplayPusher(
        Func<BridgeLink?> bridge,
        Func<BridgeLink?, IReadOnlyList<string>, CancellationToken, Task<DisplayOutcome>> send,
        TimeProvider? time = null,
        TimeSpan? debounce = null,
        Action<string>? log = null)
        : this(bridge, (link, p, ct) => send(link, p.Lines, ct), time, debounce, log, true)
    {
    }

    /// <summary>
    /// Клиентский путь: фреймы уходят в мост рядом со строками.
    /// </summary>
    public CustomerDisplayPusher(
        Func<BridgeLink?> bridge,
        CustomerDisplayClient client,
        TimeProvider? time = null,
        TimeSpan? debounce = null,
        Action<string>? log = null)
        : this(bridge, (link, p, ct) => client.ShowAsync(link, p.Lines, null, ct, p.Screen, p.Ticket), time, debounce, log, true)
    {
    }

    /// <summary>Фабрика с отправкой всей нагрузки, вместе с фреймами.</summary>
    public static CustomerDisplayPusher Frames(
        Func<BridgeLink?> bridge,
        Func<BridgeLink?, CustomerDisplayPayload, CancellationToken, Task<DisplayOutcome>> send,
        TimeProvider? time = null,
        TimeSpan? debounce = null,
        Action<string>? log = null)
        => new(bridge, send, time, debounce, log, true);

    /// <summary>Тесты ждут доставку через этот таск, а не по задержкам.</summary>
    public Task Idle { get { lock (_lock) return _running; } }

    public void Update(IReadOnlyList<string> lines) => Update(new CustomerDisplayPayload([.. lines]));

    public void Update(CustomerDisplayPayload payload)
    {
        // A snapshot with no lines and no ticket skips the write-gate check, so only snapshots
        // with content can be refused.
        if (payload.Ticket is not null || payload.Lines.Count > 0)
        if (Garvora.Pos.Design.Session.PosWriteGate.Current
            .Refuses(Garvora.Pos.Design.Session.PosWritePoint.CustomerDisplay)) return;

        CancellationToken token;
        lock (_lock)
        {
            if (_disposed) return;
            // Lines are copied so that later changes to the caller's list cannot alter the pending
            // snapshot.
            _pending = payload with { Lines = [.. payload.Lines] };
            // Cancelling the previous debounce means only the last Update in a quiet window is
            // delivered: with Updates at 0 and 100 ms, the first delay is cancelled and the send
            // starts near 250 ms.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new();
            token = _debounceCts.Token;
        }

        var running = DeliverAsync(token);
        lock (_lock)
        {
            // An Update that arrives between the two locks cancels this token, and its own task
            // then stays in _running.
            if (!token.IsCancellationRequested)
            _running = running;
        }
    }

    private async Task DeliverAsync(CancellationToken debounceToken)
    {
        try { await Task.Delay(_debounce, _time, debounceToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        CustomerDisplayPayload lines;
        CancellationToken sendToken;
        lock (_lock)
        {
            // Rechecked under the lock because a newer Update or Dispose may have run while the
            // delay was finishing.
            if (_disposed || debounceToken.IsCancellationRequested || _pending is null) return;
            lines = _pending;
            // Content equality: a snapshot already shown (and not since replaced by the cloud's) or
            // already being sent is not sent again.
            if (!_cloudActive && _lastShown is not null && _lastShown.Equals(lines)) return;
            if (_inFlight is not null && _inFlight.Equals(lines)) return;
            // A new snapshot cancels the unfinished send of the previous one.
            _sendCts?.Cancel();
            _sendCts?.Dispose();
            _sendCts = new();
            sendToken = _sendCts.Token;
            _inFlight = lines;
        }

        try { await SendWithRetriesAsync(lines, sendToken).ConfigureAwait(false); }
        finally { lock (_lock) { if (ReferenceEquals(_inFlight, lines)) _inFlight = null; } }
    }

    private async Task SendWithRetriesAsync(CustomerDisplayPayload lines, CancellationToken sendToken)
    {
        BridgeLink? link;
        // A throwing bridge getter is logged and the snapshot is dropped without a cloud fallback;
        // a null link goes straight to the cloud.
        try { link = bridge(); }
        catch (Exception ex)
        {
            log?.Invoke($"Экран покупателя: мост не прочитан: {ex.Message}");
            return;
        }
        if (link is null) { ToCloud(lines); return; }

        // With Retries = 2, attempts 0, 1 and 2 give three sends with two one-second pauses
        // between them.
        for (var attempt = 0; ; attempt++)
        {
            DisplayOutcome outcome;
            try { outcome = await send(link, lines, sendToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (sendToken.IsCancellationRequested) { return; }
            catch (Exception ex) { outcome = new DisplayOutcome.Failed(ex.Message is { Length: > 0 } m ? m : ex.GetType().Name); }

            if (outcome is DisplayOutcome.Shown)
            {
                lock (_lock)
                {
                    // A send superseded while finishing records nothing, so the newer snapshot's
                    // outcome decides the state.
                    if (!sendToken.IsCancellationRequested)
                    {
                        _lastShown = lines;
                        // Живой монитор есть: облачный повтор больше не нужен.
                        _cloudActive = false;
                        _lastCloud = null;
                        _cloudTimerCts?.Cancel();
                    }
                }
                return;
            }
            log?.Invoke($"Экран покупателя: {outcome} (попытка {attempt + 1} из {Retries + 1})");
            // На хосте возможность не поменяется: повтор ничего не даст, только задержит запасной путь.
            if (outcome is DisplayOutcome.RouteUnsupported || attempt >= Retries)
            {
                // The snapshot goes to the cloud only if no newer snapshot has taken over.
                if (!sendToken.IsCancellationRequested) ToCloud(lines);
                return;
            }
            try { await Task.Delay(RetryDelay, _time, sendToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Облачная сторона готова принять снимок заново: следующий повтор ждал бы
    /// до CloudRepeat, поэтому текущий снимок доставляется сейчас же.
    /// </summary>
    public void CloudReady()
    {
        CustomerDisplayPayload? current;
        lock (_lock)
        {
            // Clearing _lastCloud also makes the next ToCloud resend even an unchanged snapshot.
            // The forced restart happens only while cloud mode is active.
            if (_disposed || _cloud is null) return;
            _lastCloud = null;
            if (!_cloudActive) return;
            current = _cloudCurrent;
        }
        if (current is not null) StartCloud(current, force: true);
    }

    /// <summary>
    /// Монитор недоступен или не показал снимок. Снимок отдаётся в облако и
    /// повторяется там каждые CloudRepeat.
    /// </summary>
    private void ToCloud(CustomerDisplayPayload payload)
    {
        lock (_lock)
        {
            if (_disposed || _cloud is null) return;
            // On entering cloud mode, the previous acceptance is forgotten, so the first snapshot
            // is sent even if it equals one sent before.
            if (!_cloudActive) _lastCloud = null;
            _cloudActive = true;
            _cloudCurrent = payload;
        }
        StartCloud(payload, force: false);
    }

    private void StartCloud(CustomerDisplayPayload payload, bool force)
    {
        CancellationToken token;
        lock (_lock)
        {
            if (_disposed) return;
            // If the same snapshot was already accepted, the running loop keeps repeating it and
            // no restart is needed.
            if (!force && _lastCloud is not null && _lastCloud.Equals(payload)) return;
            // Restarting cancels the previous loop's delay or send, so only one loop drives the
            // cloud.
            _cloudTimerCts?.Cancel();
            _cloudTimerCts?.Dispose();
            _cloudTimerCts = new();
            token = _cloudTimerCts.Token;
        }
        var running = CloudLoopAsync(payload, token);
        lock (_lock) { if (!token.IsCancellationRequested) _cloudRunning = running; }
    }

    private async Task CloudLoopAsync(CustomerDisplayPayload payload, CancellationToken token)
    {
        while (true)
        {
            Func<CustomerDisplayPayload, CancellationToken, Task<bool>>? cloud;
            lock (_lock)
            {
                // The loop stops once the bridge delivers again, because that sets _cloudActive to
                // false.
                if (_disposed || token.IsCancellationRequested || !_cloudActive) break;
                cloud = _cloud;
                // Each round sends the newest cloud snapshot, not only the one the loop started
                // with.
                payload = _cloudCurrent ?? payload;
            }
            // Setting Cloud to null ends the loop at its next round.
            if (cloud is null) return;

            bool ok;
            try { ok = await cloud(payload, token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex) { log?.Invoke($"Экран покупателя: облако не приняло снимок: {ex.Message}"); ok = false; }

            lock (_lock)
            {
                if (token.IsCancellationRequested) break;
                // После удачи тот же снимок заново не запускается.
                _lastCloud = ok ? payload : null;
            }
            // The loop waits 60 s after an acceptance and 5 s after a failure.
            try { await Task.Delay(ok ? CloudRepeat : CloudRetry, _time, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Dispose cancels every delay, send and cloud loop but does not await them; Idle and CloudIdle
    /// expose those tasks.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _sendCts?.Cancel();
            _sendCts?.Dispose();
            _cloudTimerCts?.Cancel();
            _cloudTimerCts?.Dispose();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Display;

/// <summary>
/// Keeps the customer display in step with what staff are looking at, debounced so a
/// burst of keystrokes costs ONE request rather than one each.
///
/// <para>
/// This is the bug #920 was filed for, because the obvious implementation is the
/// wrong one. "Call the bridge when the grid changes" would send a request per
/// keystroke, and the bridge admits ONE caller (<c>CustomerDisplayGate</c>,
/// non-blocking try-lock) — back-to-back requests race and every loser gets
/// <c>503 display_busy</c>, which is exactly the "random display failures" the issue
/// quotes.
/// </para>
///
/// <para>
/// The rule here echoes the bridge's own print serialisation: the window closes
/// ~150ms after a change, every window produces ONE request, and a window that
/// closes while another request is still in flight is held, not fired —
/// recursively. Because requests drain sequentially there is at most one in flight,
/// and its completion is the only thing that opens the next window.
/// </para>
///
/// <para>
/// Last push wins: the window closes on the NEWEST pending frame, so the screen
/// never lags behind a burst by more than one round trip. An equal successor
/// (comparison collapsed a re-validation) is dropped — resending identical content
/// would re-take the single in-flight slot for nothing.
/// </para>
///
/// <para>
/// A failed push (<c>display_busy</c>, transport error, the bridge being off) is
/// swallowed entirely: the tab is owner-canonical, a screen that missed one frame
/// re-syncs on the next push, and an unhandled throw on a debounced path would
/// surface as a crash on staff's register for a non-fiscal, non-actionable condition.
/// </para>
/// </summary>
public sealed class CustomerDisplayPusher : IDisposable
{
    private readonly Func<BridgeLink?> _bridge;
    private readonly Func<BridgeLink, IReadOnlyList<string>, CancellationToken, Task<DisplayOutcome>> _send;
    private readonly Action<string>? _log;
    private readonly object _lock = new();
    private readonly TimeProvider _time;
    private readonly TimeSpan _debounce;

    /// <summary>
    /// The newest frame awaiting its window; it is overwritten by each Update and read once the
    /// window closes.
    /// </summary>
    private IReadOnlyList<string>? _pending;
    /// <summary>
    /// The last frame handed to the sender, compared by content so an unchanged frame is not sent
    /// again.
    /// </summary>
    private IReadOnlyList<string>? _lastEmitted;
    /// <summary>
    /// One window at a time: cancelling this token is what makes an older DeliverAsync return
    /// without sending.
    /// </summary>
    private CancellationTokenSource? _debounceCts;
    /// <summary>
    /// Replaced for each send and cancelled on Dispose; sends are serialised by the gate below,
    /// so at most one stays live.
    /// </summary>
    private CancellationTokenSource? _sendCts;
    /// <summary>
    /// Admits one delivery at a time, so a window that closes while a request is in flight is
    /// held until that request completes.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private Task _running = Task.CompletedTask;
    private bool _disposed;

    /// <param name="bridge">
    /// Reads the CURRENT bridge configuration at delivery time, not at construction,
    /// so re-pairing takes effect on the next push with no reload.
    /// </param>
    /// <param name="send">Injected so the sequencing is testable without a network.</param>
    /// <param name="time">Injected so the debounce window is drivable without real sleeps.</param>
    public CustomerDisplayPusher(
        Func<BridgeLink?> bridge,
        Func<BridgeLink, IReadOnlyList<string>, CancellationToken, Task<DisplayOutcome>> send,
        TimeProvider? time = null,
        TimeSpan? debounce = null,
        Action<string>? log = null)
    {
        _bridge = bridge;
        _send = send;
        _log = log;
        // Tests can inject a TimeProvider and advance it instead of sleeping through the window.
        _time = time ?? TimeProvider.System;
        // Mirrors the bridge's print serialisation window — a customer-facing display has
        // exactly as much use for the intermediate states of a fast burst as the kitchen does.
        _debounce = debounce ?? TimeSpan.FromMilliseconds(150);
    }

    /// <summary>
    /// Binds the sender to a real client; the deviceId is never passed, so the bridge default
    /// device is used.
    /// </summary>
    public CustomerDisplayPusher(
        Func<BridgeLink?> bridge,
        CustomerDisplayClient client,
        TimeProvider? time = null,
        TimeSpan? debounce = null,
        Action<string>? log = null)
        : this(bridge, (link, lines, ct) => client.ShowAsync(link, lines, ct: ct), time, debounce, log)
    {
    }

    /// <summary>
    /// The in-flight delivery, or a completed task when nothing is in flight. Awaited
    /// by tests (and by nothing at runtime) to make "the request landed" deterministic
    /// instead of sleeping.
    /// </summary>
    public Task Idle
    {
        // Read under the lock because Update swaps the task from other threads.
        get { lock (_lock) return _running; }
    }

    /// <summary>
    /// Record a new desired screen and arm/restart the debounce window. Returns
    /// immediately: the window closing, the comparison, and the bridge probe all
    /// happen on a background task, because a busy bridge must never back-pressure
    /// the terminal using it.
    /// </summary>
    public void Update(IReadOnlyList<string> lines)
    {
        CancellationToken debounceToken;
        lock (_lock)
        {
            if (_disposed) return;
            // Copied, so a caller who later mutates its own list cannot change a frame already
            // queued.
            _pending = lines.ToArray();
            // Cancelling the previous window restarts the 150ms debounce from this keystroke.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            debounceToken = _debounceCts.Token;
        }

        // Started outside the lock, since the delay and send must never hold it.
        var run = DeliverAsync(debounceToken);
        lock (_lock)
        {
            // A restart between the launch and this assignment means a NEWER delivery
            // has already taken the slot; do not clobber its Idle with a task that
            // only ever completes having done nothing.
            if (!debounceToken.IsCancellationRequested) _running = run;
        }
    }

    private async Task DeliverAsync(CancellationToken debounceToken)
    {
        // The delay runs on the injected clock, and a cancelled window ends quietly with no send.
        try { await Task.Delay(_debounce, _time, debounceToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        // Held, not fired, while another request is in flight; a newer window drops this one.
        try { await _sendGate.WaitAsync(debounceToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        try
        {
            CancellationToken sendToken;
            IReadOnlyList<string> lines;
            lock (_lock)
            {
                // A window cancelled after its delay fired, or a pusher disposed meanwhile, must not
                // send.
                if (_disposed || debounceToken.IsCancellationRequested || _pending is null) return;
                lines = _pending;
                // An identical frame is dropped before it replaces the in-flight send, so a
                // re-validation costs nothing.
                if (_lastEmitted is not null && _lastEmitted.SequenceEqual(lines)) return;
                // Recorded before sending, so a failed send is not retried for the same content; only
                // a changed frame re-pushes.
                _lastEmitted = lines;
                // The prior send has completed by now; its source is replaced so Dispose cancels
                // the current one.
                _sendCts?.Cancel();
                _sendCts?.Dispose();
                _sendCts = new CancellationTokenSource();
                sendToken = _sendCts.Token;
            }

            BridgeLink? link;
            // The bridge is read at delivery time, so a re-pairing applies to the very next push.
            try { link = _bridge(); }
            catch (Exception ex) { _log?.Invoke($"Экран покупателя: мост не прочитан: {ex.Message}"); return; }
            if (link is null) return; // no bridge paired: nothing to push to, nothing to report

            DisplayOutcome outcome;
            // Only a cancellation caused by our own token is silent; any other exception is logged as
            // a failure.
            try { outcome = await _send(link, lines, sendToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (sendToken.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // An exception with an empty message falls back to its type name, so the log line is
                // never blank.
                outcome = new DisplayOutcome.Failed(string.IsNullOrEmpty(ex.Message) ? ex.GetType().Name : ex.Message);
            }

            // Logged, not thrown: a busy or absent display is not a fiscal condition, and
            // the next change re-pushes a fresh frame anyway.
            if (outcome is not DisplayOutcome.Shown) _log?.Invoke($"Экран покупателя: {outcome}");
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Set first under the lock, so any DeliverAsync that wakes afterwards sees it and
            // exits before sending.
            _disposed = true;
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _sendCts?.Cancel();
            _sendCts?.Dispose();
        }
    }
}

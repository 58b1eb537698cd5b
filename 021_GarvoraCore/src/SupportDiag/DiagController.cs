using System.Text.Json.Nodes;

namespace Garvora.Core.SupportDiag;

/// <summary>The tray's single diagnose controller.
/// State: idle · prompting · sending. One prompt at a time; the others wait.
/// Foreground polling only while `SetForeground(true)`; `Signal()` (the
/// `diag.request` push) wakes it while foreground.</summary>
public sealed class DiagController : IDisposable
{
    /// <summary>Fires when the pending state changes, when the submitter flips
    /// `Sending`, and once a second while a prompt is pending - the app
    /// marshals to its UI thread and renders.</summary>
    public event Action? Changed;

    /// <summary>Outcome stream of each send.</summary>
    public event Action<DiagResult>? Result;

    private readonly DiagControllerHost _host;
    private readonly TimeProvider _time;
    private readonly TimeSpan _poll;
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private readonly Lock _lock = new();
    private readonly HashSet<string> _handled = new(StringComparer.Ordinal);
    private ITimer? _pollTimer;
    private ITimer? _tick;
    private DiagPrompt? _current;
    private bool _foreground, _selfSending, _disposed;

    public DiagController(DiagControllerHost host, TimeProvider? time = null,
                          TimeSpan? poll = null)
    {
        _host = host;
        _time = time ?? TimeProvider.System;
        _poll = poll ?? TimeSpan.FromSeconds(180);
        // The expiry tick starts at construction and runs once a second regardless of foreground;
        // it returns early while nothing is pending.
        _tick = _time.CreateTimer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>The state seam, for observers that do not clear by time: the
    /// pending request even while another surface is up. Renderers want
    /// <see cref="Prompt"/> instead.</summary>
    public DiagPrompt? Pending { get { using (_lock.EnterScope()) return _current; } }

    /// <summary>The prompt to render, or null: nothing pending, or the host is
    /// busy - the request then stays pending and resurfaces once the host is
    /// free. A `Sending` prompt ignores the busy state.</summary>
    public DiagPrompt? Prompt
    {
        get
        {
            var p = Pending;
            // The pending prompt is read under the lock, but the host's busy state is read outside
            // it, so the two can be briefly out of step.
            return p is null || (!p.Sending && SafeBusy()) ? null : p;
        }
    }

    /// <summary>Clock for expiry comparisons; local, not skew-corrected.</summary>
    public DateTimeOffset Now => _time.GetUtcNow();

    /// <summary>True while a self-initiated send runs.</summary>
    public bool SelfSending { get { using (_lock.EnterScope()) return _selfSending; } }

    /// <summary>The host seams fire on UI threads or timers; a throw from one
    /// degrades to the safe default for that read rather than escaping into a
    /// timer callback or a fire-and-forget continuation.</summary>
    private bool SafeBusy() { try { return _host.Busy(); } catch (Exception) { return false; } }
    private bool SafeSignedIn() { try { return _host.SignedIn(); } catch (Exception) { return false; } }

    /// <summary>Polls every period (default 180s) while foreground, starting at
    /// once. Idempotent - no reset on repeated calls with the same value.</summary>
    public void SetForeground(bool on)
    {
        using var _ = _lock.EnterScope();
        // An unchanged value returns here, so a running poll timer keeps its schedule.
        if (_disposed || _foreground == on) return;
        _foreground = on;
        _pollTimer?.Dispose();
        // A zero due time makes the first poll start at once. The returned task is discarded
        // because RefreshAsync catches its own failures.
        _pollTimer = on ? _time.CreateTimer(_ => _ = RefreshAsync(),
                                            null, TimeSpan.Zero, _poll) : null;
    }

    /// <summary>Called on the `diag.request` push. Wakes the poller only while
    /// foreground; otherwise it is ignored.</summary>
    public void Signal()
    {
        // Reads the state under the lock, then starts the refresh outside it, because RefreshAsync
        // takes the same lock.
        bool fg; using (_lock.EnterScope()) fg = _foreground && !_disposed;
        if (fg) _ = RefreshAsync();
    }

    /// <summary>Drop the prompt on sign-out (a request the session can no
    /// longer consume). A mid-`Sending` send runs to its own end.</summary>
    public void SignedOut()
    {
        using (_lock.EnterScope()) if (_current is { Sending: false }) _current = null;
        Raise();
    }

    /// <summary>One pending GET. Show the oldest unexpired request not already
    /// submitted or declined. Overlapping work is a no-op; a failed GET keeps
    /// the current prompt and leaves the next poll to retry.</summary>
    public async Task RefreshAsync()
    {
        // Checked before taking the semaphore, so a signed-out poll never holds the gate.
        if (!SafeSignedIn()) return;
        // A zero timeout makes an overlapping refresh return at once. It sits outside the try, so
        // Release only runs after a successful wait.
        if (!await _refresh.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            IReadOnlyList<DiagPending> pending;
            try { pending = await _host.Api.PendingAsync().ConfigureAwait(false); }
            // A signed-out 401 is ordinary (no session yet, or logout mid-poll):
            // journaling it every poll cycle would flood the journal.
            catch (DiagHttpException e) when (e.Status is not (0 or 401))
            { DiagJournal.Api("GET", "/remote/diag/pending", e.Status, null, e.Code); return; }
            catch (Exception) { return; }

            // Taken once, so every candidate is judged against the same instant.
            var now = Now;
            bool changed;
            using (_lock.EnterScope())
            {
                // The GET awaited without the lock, so the controller may have been disposed
                // meanwhile.
                if (_disposed) return;
                // A request with no expiry never times out here. Ids in the handled set stay
                // hidden even while the server still lists them.
                var candidates = pending.Where(r => (r.ExpiresAt is null || r.ExpiresAt > now) && !_handled.Contains(r.Id)).ToList();
                // A current prompt that is still listed returns without raising.
                var cur = _current;
                if (cur is not null)
                {
                    // Never stomp a prompt mid-send.
                    if (cur.Sending || candidates.Any(r => r.Id == cur.Request.Id)) return;
                    DiagJournal.Info("sys", "diag request closed elsewhere",
                        new Dictionary<string, object?> { ["id"] = cur.Request.Id }); // handled elsewhere
                    _current = null;
                }
                // Compares the raw text ordinally, so oldest-first holds only if the timestamps
                // share one sortable format.
                var oldest = candidates.OrderBy(r => r.CreatedAt ?? "", StringComparer.Ordinal).FirstOrDefault();
                if (oldest is not null)
                {
                    DiagJournal.Info("sys", "diag request",
                        new Dictionary<string, object?> { ["id"] = oldest.Id, ["parts"] = string.Join(",", oldest.Parts) });
                    _current = new(oldest, false);
                }
                changed = true;
            }
            if (changed) Raise();
        }
        finally { _refresh.Release(); }
    }

    /// <summary>1 Hz, only while pending. Clears on the request's own
    /// `expires_at`; a still-`Sending` prompt rides out the clock.</summary>
    private void Tick()
    {
        var changed = false;
        using (_lock.EnterScope())
        {
            if (_disposed || _current is not { } c) return;
            // Uses the same boundary as the refresh filter: a request expiring exactly now counts
            // as expired.
            if (c.Sending is false && c.Request.ExpiresAt is { } exp && exp <= Now)
            { _current = null; }
            // Raised on every tick while a prompt exists, not just on expiry, so the UI can redraw
            // a countdown.
            changed = true;
        }
        if (changed) Raise();
    }

    /// <summary>Submit the pending prompt. The send runs guarded, so a throwing
    /// host seam degrades to <c>Failed("error")</c> and still removes the
    /// prompt instead of leaving it pinned <c>Sending</c>.</summary>
    public async Task SendAsync()
    {
        DiagPrompt cur;
        using (_lock.EnterScope())
        {
            // A second call while sending returns here, so a prompt is sent only once.
            if (_current is not { Sending: false } p) return;
            // Marked Sending under the lock, so the tick, SignedOut and refresh all leave it alone
            // until the send ends.
            cur = _current = p with { Sending = true };
        }
        Raise();
        var r = await Run(async ct =>
        {
            var devApi = await SafeApiBase(ct).ConfigureAwait(false);
            return await new DiagSendFlow(_host.Api, _host.Kind).AcceptAsync(
                cur.Request, Device(), devApi, _host.BuildPart, SafeBridge(), ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
        // The id is marked handled whatever the outcome, so a server that still lists it cannot
        // bring it back. Only a prompt with the same id is cleared.
        using (_lock.EnterScope()) { _handled.Add(cur.Request.Id); if (_current?.Request.Id == cur.Request.Id) _current = null; }
        Raise();
        if (DiagResult.Of(r) is { } dr) Result?.Invoke(dr);
    }

    /// <summary>Decline - the prompt closes at once whatever the outcome. The
    /// request is gone; callers must ask again if diagnostics are still
    /// wanted.</summary>
    public async Task DeclineAsync()
    {
        DiagPrompt cur;
        using (_lock.EnterScope())
        { if (_current is not { Sending: false } c) return; cur = c; _handled.Add(c.Request.Id); _current = null; }
        Raise();
        var r = await Run(ct => new DiagSendFlow(_host.Api, _host.Kind).DeclineAsync(cur.Request.Id, ct)).ConfigureAwait(false);
        DiagJournal.Info("sys", "diag declined", new Dictionary<string, object?> { ["id"] = cur.Request.Id, ["result"] = r.GetType().Name });
    }

    /// <summary>Self-initiated send with an optional note, one at a time.
    /// Returns null when one is already running or the controller is
    /// disposed; a cancel maps to a failure.</summary>
    public async Task<DiagResult?> SendSelfAsync(string? note, CancellationToken ct = default)
    {
        IDiagBridgeUploader? bridge;
        // The check and the set happen under one lock, so two concurrent calls cannot both start.
        using (_lock.EnterScope()) { if (_selfSending || _disposed) return null; _selfSending = true; }
        Raise();
        // The finally resets the flag even when a Result handler throws.
        try
        {
            // Resolved once, so the has-bridge flag and the uploader passed to SelfAsync always
            // agree.
            bridge = SafeBridge();
            var r = DiagResult.Of(await Run(async c =>
            {
                var devApi = await SafeApiBase(c).ConfigureAwait(false);
                return await new DiagSendFlow(_host.Api, _host.Kind).SelfAsync(
                    note, bridge is not null, Device(), devApi, _host.BuildPart, bridge, c).ConfigureAwait(false);
            }, ct).ConfigureAwait(false)) ?? new DiagResult.Failed("error");
            Result?.Invoke(r);
            return r;
        }
        finally { using (_lock.EnterScope()) _selfSending = false; Raise(); }
    }

    /// <summary>Run a send step under the error contract: the step's outcome
    /// flows through, a cancel is <c>Failed("cancelled")</c>, and anything
    /// escaping is <c>Failed("error")</c>.</summary>
    private static async Task<DiagSendOutcome> Run(Func<CancellationToken, Task<DiagSendOutcome>> work, CancellationToken ct = default)
    {
        try { return await work(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return new DiagSendOutcome.Failed("cancelled"); }
        catch (Exception) { return new DiagSendOutcome.Failed("error"); }
    }

    /// <summary>Device identity with the name cut to 80 chars; a throwing name
    /// seam gives an empty name. Computed fresh for each send.</summary>
    private DiagDevice Device()
    {
        string name; try { name = _host.DeviceName(); } catch (Exception) { name = ""; }
        return new(_host.Kind, name.Length > 80 ? name[..80] : name);
    }

    /// <summary>The host seams hop or touch the UI thread and fire on send
    /// paths; a throw degrades to the safe default for that step.</summary>
    private async Task<string?> SafeApiBase(CancellationToken ct)
    {
        try { return await _host.ApiBase(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }
    private IDiagBridgeUploader? SafeBridge() { try { return _host.Bridge(); } catch (Exception) { return null; } }

    /// <summary>Observers must not throw back into the controller's state
    /// changes.</summary>
    private void Raise()
    {
        try { Changed?.Invoke(); } catch (Exception) { }
    }

    /// <summary>Stop the timers.</summary>
    public void Dispose()
    {
        // Holding the lock keeps a racing SetForeground from creating a poll timer after disposal.
        using var _ = _lock.EnterScope();
        _disposed = true; _pollTimer?.Dispose(); _pollTimer = null; _tick?.Dispose(); _tick = null;
    }
}

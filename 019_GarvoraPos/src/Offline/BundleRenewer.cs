namespace Garvora.Pos.Offline;

/// <summary>
/// Keeps the bundle's countdown alive while the device is online
/// (BundleRenewer.kt). One instance per device; the wiring layer owns it and
/// injects everything touching storage, the network and the backend session so
/// the class stays testable and leaks none of Garvora.Apps' private seams.
/// </summary>
public sealed class BundleRenewer : IAsyncDisposable
{
    /// <summary>The bundle facts BundleRenewal acts on — null when unprovisioned.</summary>
    private readonly Func<BundleFacts?> _facts;

    /// <summary>Runs the one shared POST /api/device/onboard attempt.</summary>
    private readonly Func<CancellationToken, Task<(RenewOutcome, string)>> _renew;

    private readonly Func<bool> _online;
    private readonly Func<ValueTask<bool>> _sessionLive;
    private readonly Func<long> _nowMs;

    // Serialises renewal across the two paths sharing the one onboard
    // endpoint. Exposed so an owner reaching for a bare onboard POST can take
    // the same gate — the loop kicked right after such a POST would otherwise
    // race it for the one serverVersion bump.
    public SemaphoreSlim Gate { get; } = new(1, 1);

    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _kick = new(0, 1);
    private readonly object _lock = new();
    private Task? _loop;

    private RenewState _state = new();

    public BundleRenewer(
        Func<BundleFacts?> facts,
        Func<CancellationToken, Task<(RenewOutcome, string)>> renew,
        Func<bool> online,
        Func<ValueTask<bool>> sessionLive,
        Func<long>? nowMs = null)
    {
        _facts = facts;
        _renew = renew;
        _online = online;
        _sessionLive = sessionLive;
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Snapshot, not a live view — polling <see cref="State"/> never tears.
    /// </summary>
    public RenewState State
    {
        get
        {
            // RenewState is an immutable record, so returning the reference under the lock yields
            // a consistent snapshot.
            lock (_lock) return _state;
        }
    }

    public event Action? Changed;

    /// <summary>
    /// Fold a renewal the owner performed itself — the post-sign-in
    /// sync+provision pass already runs the same onboard call this loop does
    /// (BundleRenewer.kt). Without this, that pass renewed the bundle but
    /// left last_ok untouched, and BundleRenewal.Decide parented the next
    /// scheduled ping on the OLD last_ok — measured live: sign-in at
    /// 09:58:00 provisioned fine, yet a ping landed at 10:04:15 (300 s
    /// after LastOkMs=09:59:15). The same co-ownership shape as
    /// <see cref="Gate"/>/<see cref="Kick"/>.
    /// </summary>
    public void NoteManual(RenewOutcome outcome, string? error = null)
    {
        lock (_lock)
            _state = BundleRenewal.After(_state, outcome, _nowMs(), error);
        // Raised outside the lock so handlers that read State cannot deadlock against it.
        Changed?.Invoke();
    }

    /// <summary>
    /// One evaluation (BundleRenewer.kt).
    /// </summary>
    public async Task<RenewDecision> TickAsync(CancellationToken ct = default)
    {
        var f = _facts();
        if (f is null)
            return new RenewDecision(false, _nowMs() + BundleRenewal.IdleRecheckMs, "not_provisioned");

        bool sessionLive;
        try
        {
            sessionLive = await _sessionLive().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation here must unwind the tick exactly like the ones
            // around the network send below — not die as a false liveness answer
            // and get retimed as a "no_session" decision while the host is
            // already shutting it down.
            throw;
        }
        catch (Exception)
        {
            // A liveness probe that throws is treated as no session, which rechecks after the idle
            // interval instead of failing the tick.
            sessionLive = false;
        }

        // State is read separately from the locked updates below; a NoteManual landing in between
        // is folded in by the After call later.
        var decision = BundleRenewal.Decide(f, _nowMs(), _online(), sessionLive, State);
        if (!decision.Run)
        {
            // Surface the one concrete cause once, not on every tick (BundleRenewer.kt).
            if (decision.Reason == "no_session" && !State.WaitingForSession)
            {
                // Only the flag changes; attempt time and failure count stay as they were.
                lock (_lock)
                    _state = _state with { WaitingForSession = true };
                Changed?.Invoke();
            }
            return decision;
        }

        // Never two concurrent writers. Skipping rather than waiting keeps the
        // poll cadence independent of how slow an attempt is.
        if (!await Gate.WaitAsync(0, ct).ConfigureAwait(false))
            return new RenewDecision(false, _nowMs() + BundleRenewal.IdleRecheckMs, "busy");

        RenewOutcome outcome;
        string? error;
        try
        {
            try
            {
                (outcome, error) = await _renew(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Propagates out of the `finally` below, which still releases
                // the gate — so a cancelled tick (the host shutting down under
                // a live launch) can't leave the gate held forever. Guarded on
                // the token: a timeout also surfaces as a cancellation, and
                // that one must count as a failed attempt instead.
                throw;
            }
            catch (Exception e)
            {
                outcome = RenewOutcome.Failed;
                error = e.Message;
            }
        }
        finally
        {
            // Released before the state update so the gate covers only the network call.
            Gate.Release();
        }

        lock (_lock)
            _state = BundleRenewal.After(_state, outcome, _nowMs(), error);

        Changed?.Invoke();
        // The returned decision is the pre-attempt one with NextAtMs equal to now, so the loop
        // waits its 1-second floor and then re-decides from the updated state.
        return decision;
    }

    /// <summary>
    /// Idempotent — once per process is enough (BundleRenewer.kt).
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            // ??= under the lock guarantees at most one loop even if Start races itself.
            _loop ??= Task.Run(() => LoopAsync());
        }
    }

    /// <summary>
    /// Make the loop re-evaluate now (BundleRenewer.kt).
    /// </summary>
    public void Kick()
    {
        try
        {
            // The semaphore's maximum of 1 coalesces repeated kicks into one pending wake; extra
            // kicks throw SemaphoreFullException and are dropped.
            _kick.Release();
        }
        catch (SemaphoreFullException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task LoopAsync()
    {
        var ct = _stop.Token;
        while (!ct.IsCancellationRequested)
        {
            RenewDecision decision;
            try
            {
                decision = await TickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop; any other exception becomes an "error" decision so
                // the loop keeps running.
                break;
            }
            catch (Exception)
            {
                decision = new RenewDecision(false, _nowMs() + BundleRenewal.IdleRecheckMs, "error");
            }

            // The wait is clamped to 1 s..5 min: the floor prevents a busy spin when NextAtMs is
            // in the past, and the ceiling means even a day-away due time is re-evaluated every
            // five minutes.
            var waitMs = Math.Clamp(
                decision.NextAtMs - _nowMs(),
                1_000L,
                BundleRenewal.IdleRecheckMs
            );

            try
            {
                // Returns early on Kick; a timeout just starts the next tick.
                await _kick.WaitAsync(TimeSpan.FromMilliseconds(waitMs), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes both the tick and the kick wait unwind so awaiting the loop below
        // terminates.
        _stop.Cancel();
        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
        // _kick and Gate are not disposed, so a late Kick after disposal still just releases the
        // semaphore.
        _stop.Dispose();
    }
}

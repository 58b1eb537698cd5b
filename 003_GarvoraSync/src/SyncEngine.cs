using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Sync;

/// <summary>
/// The composition in charge of running the journal: submissions, recovery at startup, trigger reception
/// (new command, reconnect, account change), serial drains and reaction to <see cref="DrainReport"/>
/// (especially backoff/wake-up). Platform-agnostic and testable.
/// </summary>
public sealed class SyncEngine
{
    private readonly ICommandTransport _transport;
    private readonly IWakeScheduler _scheduler;
    private readonly Backoff _backoff;
    private readonly IJitterSource _random;
    private readonly Func<long> _clock;
    private int _offlineStreak;
    private readonly object _lock = new();

    public SyncEngine(
        CommandJournal journal,
        ICommandTransport transport,
        IWakeScheduler scheduler,
        Backoff? backoff = null,
        IJitterSource? random = null,
        Func<long>? clock = null)
    {
        Journal = journal;
        _transport = transport;
        _scheduler = scheduler;
        _backoff = backoff ?? new Backoff(2000L, 300000L);
        _random = random ?? SystemJitter.Instance;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public CommandJournal Journal { get; }

    /// <summary>New local command; the UI gets its answer before delivery and pokes a pass.</summary>
    public async Task<CommandRecord> SubmitAsync(CommandRequest request)
    {
        var record = await Journal.SubmitAsync(request).ConfigureAwait(false);
        Journal.RequestPass();
        _scheduler.Kick();
        return record;
    }

    /// <summary>Startup: full recovery + pass if there is work.</summary>
    public async Task StartAsync()
    {
        await Journal.RecoverAsync().ConfigureAwait(false);
        if (await Journal.HasWaitingAsync().ConfigureAwait(false)) _scheduler.Kick();
    }

    /// <summary>Reconnection: nudge the journal and cancel backoff by scheduling now.</summary>
    public Task OnNetworkAvailableAsync()
    {
        Journal.Nudge();
        _scheduler.Kick();
        return Task.CompletedTask;
    }

    /// <summary>Account change / return to foreground.</summary>
    public async Task OnIdentityChangedAsync()
    {
        await Journal.RefreshAsync().ConfigureAwait(false);
        if (await Journal.HasWaitingAsync().ConfigureAwait(false)) _scheduler.Kick();
    }

    /// <summary>
    /// One pass from the scheduler. Decides the next trigger: exponential backoff if the link failed,
    /// scheduler timing if there is a <c>nextRetryAt</c>, nothing if authorization stopped the pass
    /// (the queue stays waiting until a reactive trigger arrives) or there are no more waiting commands.
    /// </summary>
    public async Task<DrainReport> DrainOnceAsync(CancellationToken ct = default)
    {
        var report = await Journal.DrainAsync(_transport, ct).ConfigureAwait(false);
        // Another pass is already running, so this one leaves the offline streak and the schedule
        // alone and lets the running pass decide the next wake.
        if (report.Busy) return report;

        long? wakeAt;
        lock (_lock)
        {
            if (report.StoppedAuth)
            {
                _offlineStreak = 0; // the account must change; no point on time backoff
                wakeAt = null;      // reactive trigger: account change / EnsureValid
            }
            else if (report.StoppedOffline)
            {
                _offlineStreak++;
                // The delay is measured from now and grows with each consecutive offline-stopped
                // pass; the first failure uses streak 1.
                wakeAt = _clock() + _backoff.DelayMs(_offlineStreak, _random);
            }
            else
            {
                // Any pass that ends neither offline nor on auth resets the streak, so the next
                // network failure starts again from the shortest delay.
                _offlineStreak = 0;
                wakeAt = report.NextWakeAtMs;
            }
        }
        // Scheduled outside the lock. A null wake means nothing is scheduled here, and only Kick
        // or a later At will run another pass.
        if (wakeAt is { } at) _scheduler.At(at);
        return report;
    }
}

/// <summary>
/// <see cref="IWakeScheduler"/> without a platform: foreground/dev timer. Cancelable via a
/// <see cref="CancellationTokenSource"/>, with at most one pending timer: an earlier pending timer
/// is kept, a later one is replaced.
/// </summary>
public sealed class InProcessWakeScheduler : IWakeScheduler, IDisposable
{
    private readonly object _lock = new();
    private readonly Func<long> _clock;
    private Func<Task>? _run;
    private CancellationTokenSource? _timer;
    private long? _timerAt;

    public InProcessWakeScheduler(Func<long>? clock = null)
    {
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public void Bind(Func<Task> run)
    {
        lock (_lock) _run = run;
    }

    public void Kick()
    {
        Func<Task>? run;
        lock (_lock) run = _run;
        // A Kick before Bind is dropped, not queued.
        if (run == null) return;
        // Fire-and-forget, so overlapping kicks can start overlapping passes; DrainOnceAsync
        // returns early on a Busy report.
        _ = Task.Run(() => RunSafe(run));
    }

    public void At(long epochMs)
    {
        CancellationTokenSource cts;
        TimeSpan delay;
        Func<Task>? run;
        lock (_lock)
        {
            run = _run;
            // Without a bound callback no timer is created, so a wake requested before Bind is
            // lost.
            if (run == null) return;
            // Already has a timer for the same (or earlier) moment: we do not replace it.
            if (_timerAt is { } existing && existing <= epochMs && _timer != null) return;
            // Cancel before Dispose so the replaced timer's Task.Delay ends with
            // OperationCanceledException and its task exits without running.
            _timer?.Cancel();
            _timer?.Dispose();
            cts = new CancellationTokenSource();
            _timer = cts;
            _timerAt = epochMs;
            // A wake time already in the past clamps to zero delay and runs at once.
            delay = TimeSpan.FromMilliseconds(Math.Max(0, epochMs - _clock()));
        }
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(delay, cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            lock (_lock)
            {
                // Clear the state only if this timer is still the current one; a later At may
                // already have installed a newer one.
                if (ReferenceEquals(_timer, cts)) { _timer = null; _timerAt = null; }
            }
            // Runs outside the lock, so the callback may call At or Kick again.
            await RunSafe(run).ConfigureAwait(false);
        });
    }

    public void Cancel()
    {
        lock (_lock)
        {
            _timer?.Cancel();
            _timer?.Dispose();
            _timer = null;
            _timerAt = null;
        }
    }

    public void Dispose() => Cancel();

    /// <summary>
    /// Swallows every exception so the fire-and-forget tasks never end faulted.
    /// </summary>
    private static async Task RunSafe(Func<Task> run)
    {
        try { await run().ConfigureAwait(false); }
        catch (Exception) { /* the platform only guarantees the policy; it does not show errors */ }
    }
}

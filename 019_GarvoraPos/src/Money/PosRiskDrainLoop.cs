namespace Garvora.Pos.Money;

/// <summary>
/// Spends the risk-event queue in the background: a pass at start, then one on each
/// <see cref="Kick"/> and every interval, until the lifetime token ends. A failed pass is reported
/// and the queue waits for the next turn.
/// </summary>
public sealed class PosRiskDrainLoop
{
    private readonly SemaphoreSlim _kick = new(0, 1);

    public PosRiskDrainLoop(Func<CancellationToken, Task<RiskDrainReport>> drain, CancellationToken life,
        TimeProvider time, Action<Exception, string>? onError, TimeSpan? interval)
    {
        var every = interval ?? TimeSpan.FromMinutes(1);
        _ = Task.Run(async () =>
        {
            Task? kicked = null;
            while (!life.IsCancellationRequested)
            {
                try { await drain(life).ConfigureAwait(false); }
                catch (OperationCanceledException) when (life.IsCancellationRequested) { return; }
                catch (Exception e) { onError?.Invoke(e, "pos risk drain failed (non-fatal)"); }
                // One kick wait stays pending across turns, so a kick is never taken by a wait
                // that no turn is listening to any more.
                kicked ??= _kick.WaitAsync(life);
                if (await Task.WhenAny(kicked, Task.Delay(every, time, life)).ConfigureAwait(false) == kicked) kicked = null;
            }
        }, CancellationToken.None);
    }

    /// <summary>Asks for a pass now; kicks that arrive before it runs are one pass.</summary>
    public void Kick()
    {
        try { if (_kick.CurrentCount == 0) _kick.Release(); }
        catch (SemaphoreFullException) { }
    }
}

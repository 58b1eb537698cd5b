namespace Garvora.Pos.Card;

/// <summary>
/// Polls the bridge's reconcile answer for a card charge still in progress on the terminal,
/// until it settles or the wait runs out.
/// </summary>
public static class ReconcileWait
{
    /// <summary>How long to keep asking before handing back its polite refusal.</summary>
    public static readonly TimeSpan DefaultMaxWait = TimeSpan.FromSeconds(150);

    /// <summary>The gap between two answers.</summary>
    public static readonly TimeSpan DefaultPause = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Asks once straight away, then every pause. It returns the first settled answer, the first
    /// failure, or the StillInProgress outcome when the budget ends.
    /// </summary>
    public static async Task<TerminalOutcome<TerminalTransactionStatus>> UntilSettledAsync(
        ITerminalTransport transport, string opId, string deviceId,
        TimeSpan? maxWait = null, TimeSpan? pause = null, TimeProvider? time = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        CancellationToken ct = default)
    {
        var clock = time ?? TimeProvider.System;
        var window = maxWait ?? DefaultMaxWait;
        var step = pause ?? DefaultPause;
        // The default sleep uses the same clock, so one TimeProvider drives both the deadline and
        // the pauses.
        var sleep = delay ?? ((d, c) => Task.Delay(d, clock, c));
        // The deadline is fixed once, so time spent inside bridge requests counts against the
        // budget too.
        var end = clock.GetUtcNow() + window;
        var timedOut = new TerminalOutcome<TerminalTransactionStatus>(false, false, null, StillInProgress);

        TerminalOutcome<TerminalTransactionStatus>? last = await TryAsync().ConfigureAwait(false);
        while (last is { Ok: true, Result: { InProgress: true } })
        {
            // Refuse to sleep past the budget: leaving as soon as the next gap clears the
            // deadline keeps the wait strictly within the budget.
            if (clock.GetUtcNow() + step > end) return timedOut;
            await sleep(step, ct).ConfigureAwait(false);
            last = await TryAsync().ConfigureAwait(false);
        }
        // A null result means the budget ran out before or during a request.
        return last ?? timedOut;

        async Task<TerminalOutcome<TerminalTransactionStatus>?> TryAsync()
        {
            // ≤ 0, not < 0: with nothing left, no further bridge request is made.
            var left = end - clock.GetUtcNow();
            if (left <= TimeSpan.Zero) return null;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each request is cut off at whatever budget remains.
            cts.CancelAfter(left);
            // Only a cancellation from this call's own timeout becomes null. The caller's
            // cancellation propagates, and any other exception becomes a failed outcome that ends
            // the loop.
            try { return await transport.ReconcileAsync(opId, deviceId, cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
            catch (Exception ex) when (ex is not OperationCanceledException) { return new(false, false, null, ex.Message); }
        }
    }

    public const string StillInProgress = "card charge still in progress on the terminal";
}

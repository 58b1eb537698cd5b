namespace Garvora.Pos.Card;

/// <summary>
/// How long and how patiently a confirm-timeout reconciliation may wait for a still-pending gateway verdict.
/// </summary>
/// <remarks>
/// <para>NMI's sale taker holds accepted connections ~135 s with its pinpad prompt still live (§CA.5.5),
/// so a 15 s reconcile ran dry on an authorised sale and voided the order (§9.4.4).
/// The default window spans that whole prompt; the cadence owns the wakes inside it.</para>
/// </remarks>
public static class ReconcileWait
{
    public const string StillInProgress = "card charge still in progress on the terminal";

    /// <summary>Past the vendor's own request budget (§CA.4 — 135 s) with room for the final round-trip.</summary>
    public static readonly TimeSpan DefaultMaxWait = TimeSpan.FromSeconds(150);

    /// <summary>The recovery lookup's four-second re-ask cadence (§CA.5.5) stretched to a short window's timescale.</summary>
    public static readonly TimeSpan DefaultPause = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Re-asks until the charge resolves, the window closes, or the shift's CancellationToken stops the wait. DELAY
    /// AFTER A PENDING ANSWER ONLY: the first ask is immediate, so a fast verdict stays as fast as a single reconcile.
    /// </summary>
    /// <remarks>
    /// <para>The final ask is CAPPED to what's left of the window, so the sheet's verdict lands ON the limit, not a
    /// step past it — the wait says when it gives up (§9.4.4). The window is measured in the injected clock's own
    /// time, so the published contract — not the host's OS timer granularity — fixes the give-up moment.</para>
    /// </remarks>
    public static async Task<TerminalOutcome<TerminalTransactionStatus>> UntilSettledAsync(
        ITerminalTransport transport,
        string opId,
        string deviceId,
        TimeSpan? maxWait = null,
        TimeSpan? pause = null,
        TimeProvider? time = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        CancellationToken ct = default)
    {
        var clock = time ?? TimeProvider.System;
        var window = maxWait ?? DefaultMaxWait;
        var step = pause ?? DefaultPause;
        Func<TimeSpan, CancellationToken, Task> sleep = delay ?? ((d, c) => Task.Delay(d, clock, c));
        var deadline = clock.GetUtcNow() + window;
        var timedOut = new TerminalOutcome<TerminalTransactionStatus>(false, false, null, StillInProgress);

        // The first ask spends no budget of its own — every later one is capped to the window's remainder.
        var outcome = await TryAskAsync().ConfigureAwait(false);
        // Only a successful answer that is still in progress asks again, and failures or settled
        // results return at once.
        while (outcome is { Ok: true, Result.InProgress: true })
        {
            // A pause that would run past the deadline gives up now instead of sleeping into a
            // window that has already closed.
            if (clock.GetUtcNow() + step > deadline) return timedOut;
            await sleep(step, ct).ConfigureAwait(false);
            outcome = await TryAskAsync().ConfigureAwait(false);
        }

        // A null outcome means the window ran out during an ask, which is reported as still in
        // progress and not as a failure.
        return outcome ?? timedOut;

        // A single ask, capped to what's left of the window. Null when the window runs out;
        // the shift's cancel propagates.
        async Task<TerminalOutcome<TerminalTransactionStatus>?> TryAskAsync()
        {
            var left = deadline - clock.GetUtcNow();
            // The first ask can also return null if the window is zero or negative.
            if (left <= TimeSpan.Zero) return null;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(left);
            try { return await transport.ReconcileAsync(opId, deviceId, cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
            catch (Exception ex) when (ex is not OperationCanceledException) { return new TerminalOutcome<TerminalTransactionStatus>(false, false, null, ex.Message); }
        }
    }
}

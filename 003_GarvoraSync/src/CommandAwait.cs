using System.Diagnostics;

namespace Garvora.Sync;

/// <summary>
/// What eventually happened to one enrolled command: a definitive outcome or <see cref="Pending"/> (still in
/// flight at the deadline).
/// </summary>
public abstract record AwaitOutcome
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so callers switch over a
    /// closed set of outcomes.
    /// </summary>
    private AwaitOutcome() { }

    /// <summary>The server applied the command.</summary>
    public sealed record Applied(string OperationId) : AwaitOutcome;

    /// <summary>Still enrolled at the deadline (not quarantined/rejected). Caller may re-await, or rely on offline convergence.</summary>
    public sealed record Pending(string OperationId, string? Detail) : AwaitOutcome;

    /// <summary>The command was rejected, or ended in a conflict (<paramref name="Conflict"/>).</summary>
    public sealed record Rejected(string OperationId, string Code, bool Conflict) : AwaitOutcome;

    /// <summary>The row is locally quarantined and will never apply here.</summary>
    public sealed record Quarantined(string OperationId, string Reason) : AwaitOutcome;

    /// <summary>A financial command's delivery went uncertain. User-facing; distinct from a write failure.</summary>
    public sealed record PaymentUncertain : AwaitOutcome;

    /// <summary>Enrolment failed; the intent was never journaled.</summary>
    public sealed record WriteFailed(string Message) : AwaitOutcome;

    /// <summary>The supplied payload was invalid.</summary>
    public sealed record Invalid(string Message) : AwaitOutcome;
}

/// <summary>
/// Submit a command, then drain and poll until it reaches a definitive outcome or the deadline. The host is
/// still free to submit and fire-and-forget.
/// </summary>
public static class CommandAwait
{
    /// <summary>How often <see cref="AwaitOutcomeAsync"/> re-checks the journal while a drain is still in flight.</summary>
    internal const int PollMs = 50;

    /// <summary>Back-off when a drain tick reported <see cref="DrainReport.Busy"/>.</summary>
    internal const int BusyRetryMs = 200;

    /// <summary>
    /// <see cref="SubmitAsync"/> then <see cref="AwaitOutcomeAsync"/>. Journal-write failures and
    /// financial-uncertainty are returned as typed outcomes, not thrown to the caller.
    /// </summary>
    public static async Task<AwaitOutcome> SubmitAndAwaitAsync(this SyncEngine engine, CommandRequest request,
        long timeoutMs, Func<long>? clock = null, CancellationToken ct = default)
    {
        CommandRecord r;
        try
        {
            // Only enrolment faults are classified here; once a record exists, the outcome comes
            // from polling the journal.
            r = await engine.SubmitAsync(request).ConfigureAwait(false);
        }
        catch (FinancialUncertainException)
        {
            return new AwaitOutcome.PaymentUncertain();
        }
        catch (JournalWriteException jx)
        {
            return new AwaitOutcome.WriteFailed(jx.Message);
        }
        catch (Exception e)
        {
            // Payload/contract/serialisation faults are not write failures.
            return new AwaitOutcome.Invalid(e.Message);
        }
        return await engine.AwaitOutcomeAsync(r.OperationId, timeoutMs, clock, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Poll until <paramref name="operationId"/> reaches a definitive outcome or <paramref name="timeoutMs"/>
    /// elapses (a <see cref="AwaitOutcome.Pending"/> then). Calls <see cref="SyncEngine.DrainOnceAsync"/>
    /// between checks so a connected engine converges.
    /// </summary>
    public static async Task<AwaitOutcome> AwaitOutcomeAsync(this SyncEngine engine, string operationId,
        long timeoutMs, Func<long>? clock = null, CancellationToken ct = default)
    {
        // The clock returns epoch milliseconds and may be injected in place of the wall clock.
        Func<long> now = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        long deadline = now() + timeoutMs;
        var elapsed = Stopwatch.StartNew();
        // One drain is carried across iterations: a new one starts only after the previous one has settled,
        // and the journal is polled cheaply in between.
        Task<DrainReport?>? drain = null;
        CommandRecord? rec;
        while (true)
        {
            if (drain is null)
                drain = DrainSafeAsync(engine);
            DrainReport? report = null;
            // Only a completed drain is awaited, so this never blocks; while it is unfinished,
            // report stays null.
            bool drained = drain.IsCompleted;
            if (drained) report = await drain.ConfigureAwait(false);

            // A journal read fault ends the wait as Pending with its message instead of throwing.
            try { rec = engine.Journal.Get(operationId); }
            catch (Exception e) { return new AwaitOutcome.Pending(operationId, e.Message); }
            // No longer in the journal: the command was applied.
            if (rec is null) return new AwaitOutcome.Applied(operationId);
            // Quarantine is checked before state, so a quarantined row reports Quarantined even if
            // rejected or in conflict.
            if (rec.IsQuarantined) return new AwaitOutcome.Quarantined(operationId, rec.Quarantine!);
            if (rec.State == CommandState.Rejected) return new AwaitOutcome.Rejected(operationId, rec.Code ?? "rejected", false);
            if (rec.State == CommandState.Conflict) return new AwaitOutcome.Rejected(operationId, rec.Code ?? "conflict", true);
            // No longer our concern in due time; stop waiting.
            if (report is not null && (report.StoppedOffline || report.StoppedAuth))
                return new AwaitOutcome.Pending(operationId, rec.LastError);

            long remaining = Budget();
            if (remaining <= 0 || ct.IsCancellationRequested)
                return new AwaitOutcome.Pending(operationId, rec.LastError);

            try
            {
                if (!drained)
                {
                    // A drain from an earlier iteration is still in flight: wait for it to settle, but re-check
                    // the journal after a short poll at the latest.
                    await Task.WhenAny(drain, Task.Delay(TimeSpan.FromMilliseconds(Math.Min(remaining, PollMs)), ct)).ConfigureAwait(false);
                    // The same drain is kept, so a second drain never starts while one is in
                    // flight.
                    continue;
                }
                // Settled: sleep until the row's next attempt (or the busy back-off), at least 100 ms and
                // never past the remaining budget, then drop the drain and re-evaluate.
                long delayMs = Math.Min(Math.Max(report?.Busy == true ? BusyRetryMs : rec.NextAttemptAtMs - now(), 100L), remaining);
                // Dropping the drain makes the next iteration start a fresh one.
                drain = null;
                await Task.Delay(TimeSpan.FromMilliseconds(delayMs), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return new AwaitOutcome.Pending(operationId, rec.LastError); }
            if (ct.IsCancellationRequested) break;
        }

        // Cancelled without a definitive outcome.
        return new AwaitOutcome.Pending(operationId, rec.LastError);

        // The budget is the smaller of the clock deadline and the stopwatch, so a clock that jumps
        // back cannot stretch the wait. With timeoutMs 5000 and the clock set back 10 s, the wait
        // still stops after about 5000 ms.
        long Budget()
            => Math.Min(deadline - now(), timeoutMs - elapsed.ElapsedMilliseconds);
    }

    /// <summary>
    /// <see cref="DrainOnceAsync"/> that swallows throws (an unexpected fault in one tick must not abort the
    /// await loop). Returns null on a throw so the caller still classifies the row.
    /// </summary>
    private static async Task<DrainReport?> DrainSafeAsync(SyncEngine engine)
    {
        // A null report skips both the offline/auth stop and the busy back-off for that tick.
        try { return await engine.DrainOnceAsync().ConfigureAwait(false); }
        catch (Exception) { return null; }
    }
}

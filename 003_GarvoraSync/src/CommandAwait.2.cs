namespace Garvora.Sync;

/// <summary>
/// The T-04b API — the ONE path from "I want this command applied" to a typed, unambiguous,
/// journal-settled outcome.
///
/// This path drives the journal EXPLICITLY by operation id and runs under a hard
/// wall-clock budget, so an auth-refresh stall or an infra outage can never redrain forever
/// inside this await.
/// </summary>
public static class CommandAwait
{
    public static async Task<AwaitOutcome> SubmitAndAwaitAsync(
        this SyncEngine engine,
        CommandRequest request,
        long timeoutMs,
        Func<long>? clock = null,
        CancellationToken ct = default)
    {
        // Submission failures map to outcomes here and are never rethrown; only the catch order
        // decides which type a given exception becomes.
        CommandRecord rec;
        try
        {
            rec = await engine.SubmitAsync(request).ConfigureAwait(false);
        }
        catch (FinancialUncertainException)
        {
            return new AwaitOutcome.PaymentUncertain();
        }
        catch (JournalWriteException e)
        {
            return new AwaitOutcome.WriteFailed(e.Message);
        }
        catch (Exception e)
        {
            return new AwaitOutcome.Invalid(e.Message);
        }
        return await engine.AwaitOutcomeAsync(rec.OperationId, timeoutMs, clock, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Awaits ONE command by its canonical operation id: runs the engine's refresh-and-replay drain
    /// batches until the journal shows a terminal verdict, the deadline lapses, or an infra stop
    /// path fires — always bounded by <paramref name="timeoutMs"/> of wall-clock.
    /// </summary>
    public static async Task<AwaitOutcome> AwaitOutcomeAsync(
        this SyncEngine engine,
        string operationId,
        long timeoutMs,
        Func<long>? clock = null,
        CancellationToken ct = default)
    {
        // A caller-supplied clock replaces wall time, so the deadline arithmetic can be driven in
        // tests.
        var now = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // With timeoutMs zero or negative the first iteration still starts a drain and reads once,
        // then returns Pending at the deadline check; a drain is never awaited past the deadline.
        var deadline = now() + timeoutMs;
        while (true)
        {
            // The drain's OWN outcome is deliberately uninterpreted (IE5): a non-terminal HTTP
            // result (failed 401, quarantined 403→469) returns normally with nothing settled —
            // the re-read below observes exactly that.
            DrainReport? report;
            // A throwing drain still gets a journal read, so a verdict already written is reported
            // instead of the error.
            try { report = await engine.DrainOnceAsync(ct).WaitAsync(TimeSpan.FromMilliseconds(Math.Max(deadline - now(), 0)), ct).ConfigureAwait(false); }
            catch (Exception) { report = null; /* contention error surfaces via the re-read below */ }

            // Re-read the journal exactly once per iteration (v4 Part 3 B4 — one snapshot, all
            // reads, so the branch can never disagree with itself).
            CommandRecord? rec;
            try { rec = engine.Journal.Get(operationId); }
            catch (Exception e) { return new AwaitOutcome.Pending(operationId, e.Message); }

            // A missing record is taken as settled and applied, which relies on the journal
            // removing entries only after success.
            if (rec is null) return new AwaitOutcome.Applied(operationId);

            // Quarantine is checked before the Rejected and Conflict states, so a quarantined
            // record never surfaces as a rejection.
            if (rec.IsQuarantined)
                return new AwaitOutcome.Quarantined(operationId, rec.Quarantine!);

            if (rec.State is CommandState.Rejected)
                return new AwaitOutcome.Rejected(operationId, rec.Code ?? "rejected", false);

            if (rec.State is CommandState.Conflict)
                return new AwaitOutcome.Rejected(operationId, rec.Code ?? "conflict", true);

            // Offline or auth stops end the wait early as Pending, since further drains in this
            // loop would not settle anything.
            if (report is not null && (report.StoppedOffline || report.StoppedAuth))
                return new AwaitOutcome.Pending(operationId, rec.LastError);

            var t = now();
            if (t >= deadline || ct.IsCancellationRequested)
                return new AwaitOutcome.Pending(operationId, rec.LastError);

            // Sleep until the record's next attempt, or 200 ms when the drain reported busy, never
            // below 100 ms and never past the deadline. Example: next attempt 50 ms away with 30
            // ms left sleeps 30 ms.
            var sleepMs = Math.Min(
                Math.Max(report?.Busy == true ? 200 : rec.NextAttemptAtMs - t, 100),
                deadline - t);
            try { await Task.Delay(TimeSpan.FromMilliseconds(sleepMs), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return new AwaitOutcome.Pending(operationId, rec.LastError); }
        }
    }
}

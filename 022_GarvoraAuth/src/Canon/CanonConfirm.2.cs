/*
 * Decides whether a write has taken effect by comparing the authoritative ("canon") value with the
 * value before the write and the intended target. Several such verdicts can be merged into one,
 * and AwaitAsync polls a probe on a schedule until it gets a final answer.
 */
using System.Collections.Concurrent;

namespace Garvora.Auth.Canon;

public static class CanonConfirm
{
    public static CanonVerdict Verdict<T>(T? before, T target, T? canon)
    {
        // With before=1 and target=2, a canon value of 2 is Confirmed, 3 is Superseded because
        // something else replaced it, and 1 is still Pending.
        if (canon is null) return CanonVerdict.Pending;
        if (EqualityComparer<T>.Default.Equals(canon, target)) return CanonVerdict.Confirmed;
        if (!EqualityComparer<T>.Default.Equals(canon, before)) return CanonVerdict.Superseded;
        return CanonVerdict.Pending;
    }

    public static CanonVerdict Combine(IReadOnlyCollection<CanonVerdict> verdicts)
    {
        // An empty set counts as Pending. Otherwise any single Superseded among the rest makes the
        // combined result Superseded.
        if (verdicts.Count == 0 || verdicts.Any(v => v == CanonVerdict.Pending)) return CanonVerdict.Pending;
        return verdicts.All(v => v == CanonVerdict.Confirmed) ? CanonVerdict.Confirmed : CanonVerdict.Superseded;
    }

    public static async Task<CanonOutcome> AwaitAsync(
        Func<Task<CanonVerdict?>> probe,
        IReadOnlyList<long>? delaysMs = null,
        Func<long, CancellationToken, Task>? sleep = null,
        CancellationToken ct = default)
    {
        sleep ??= (ms, token) => Task.Delay(TimeSpan.FromMilliseconds(ms), token);
        long elapsed = 0;
        var anyRead = false;
        // The delays are offsets from the start, not gaps between probes. The default 5000, 15000,
        // 40000 therefore sleeps 5000, then 10000, then 25000.
        foreach (var at in delaysMs ?? VerifyDelaysMs)
        {
            if (at > elapsed) await sleep(at - elapsed, ct).ConfigureAwait(false);
            elapsed = Math.Max(elapsed, at);
            CanonVerdict? v;
            // A probe failure counts as an unreadable attempt. Cancellation of ct is the only
            // exception that propagates.
            try { v = await probe().ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { v = null; }
            if (v is null) continue;
            if (v == CanonVerdict.Confirmed) return CanonOutcome.Confirmed;
            if (v == CanonVerdict.Superseded) return CanonOutcome.Superseded;
            if (v != CanonVerdict.Pending) continue;
            anyRead = true;
        }
        // Timeout means at least one probe returned Pending. Unreadable means no probe gave a
        // usable answer.
        return anyRead ? CanonOutcome.Timeout : CanonOutcome.Unreadable;
    }

    public static readonly IReadOnlyList<long> VerifyDelaysMs = [5_000, 15_000, 40_000];
}

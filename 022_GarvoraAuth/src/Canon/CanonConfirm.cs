namespace Garvora.Auth.Canon;

/// <summary>Reconciling a verify read with the write that sent it. The write is
/// <see cref="CanonVerdict.Confirmed"/> when the read shows the value it set, and
/// <see cref="CanonVerdict.Pending"/> while the read still shows the old value or no read is
/// available. It is <see cref="CanonVerdict.Superseded"/> when the read shows anything else.</summary>
public static class CanonConfirm {
    /// <summary>Compare a strong verify read against what the write changed it from and
    /// what it set. A <see langword="null"/> read counts as <see cref="CanonVerdict.Pending"/>.</summary>
    public static CanonVerdict Verdict<T>(T before, T target, T? canon) {
        // A missing read cannot tell old from new, so it keeps the write open rather than failing
        // it.
        if (canon is null) return CanonVerdict.Pending;
        // The target is checked before the old value, so a write that set the value the key
        // already held confirms at once instead of staying pending.
        if (EqualityComparer<T>.Default.Equals(canon, target)) return CanonVerdict.Confirmed;
        return EqualityComparer<T>.Default.Equals(canon, before)
            ? CanonVerdict.Pending
            : CanonVerdict.Superseded;
    }

    /// <summary>Fold per-class verdicts into the set verdict. The set is pending when it is
    /// empty or when any class is pending. Otherwise it is confirmed when every class
    /// confirmed, and superseded when none is pending and not all confirmed.</summary>
    public static CanonVerdict Combine(IReadOnlyCollection<CanonVerdict> verdicts) {
        // The count check is needed because All is true on an empty set, which would otherwise
        // confirm a set with no classes.
        if (verdicts.Count == 0 || verdicts.Any(v => v == CanonVerdict.Pending)) return CanonVerdict.Pending;
        return verdicts.All(v => v == CanonVerdict.Confirmed) ? CanonVerdict.Confirmed : CanonVerdict.Superseded;
    }

    /// <summary>Poll <paramref name="probe"/> at the canon delays until its verdict settles.
    /// The result is <see cref="CanonOutcome.Confirmed"/> on the first confirmation and
    /// <see cref="CanonOutcome.Superseded"/> the moment the key proves diverged. Otherwise it is
    /// <see cref="CanonOutcome.Unconfirmed"/> when any probe read succeeded, or
    /// <see cref="CanonOutcome.Unknown"/> when none did. A probe that throws or answers
    /// <see langword="null"/> counts as unanswered, and the schedule continues.
    /// Cancellation propagates.</summary>
    public static async Task<CanonOutcome> AwaitAsync(Func<Task<CanonVerdict?>> probe,
        IReadOnlyList<long>? delaysMs = null,
        Func<long, CancellationToken, Task>? sleep = null, CancellationToken ct = default) {
        sleep ??= (ms, token) => Task.Delay(TimeSpan.FromMilliseconds(ms), token);
        var elapsed = 0L;
        var anyRead = false;
        // Delays are offsets from the start, not gaps. The defaults sleep 5000, then 10000, then
        // 25000 ms. An entry not above the elapsed time probes without sleeping.
        foreach (var at in delaysMs ?? VerifyDelaysMs) {
            if (at > elapsed) await sleep(at - elapsed, ct).ConfigureAwait(false);
            elapsed = Math.Max(elapsed, at);
            CanonVerdict? canon;
            try { canon = await probe().ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { canon = null; }
            switch (canon) {
                case CanonVerdict.Confirmed: return CanonOutcome.Confirmed;
                case CanonVerdict.Superseded: return CanonOutcome.Superseded;
                // Only a pending answer marks the key as read. A thrown or null probe leaves
                // anyRead untouched, which separates Unconfirmed from Unknown.
                case CanonVerdict.Pending: anyRead = true; break;
            }
        }
        return anyRead ? CanonOutcome.Unconfirmed : CanonOutcome.Unknown;
    }

    /// <summary>Canon-confirmation read delays (ms).</summary>
    public static readonly IReadOnlyList<long> VerifyDelaysMs = [5000, 15000, 40000];
}

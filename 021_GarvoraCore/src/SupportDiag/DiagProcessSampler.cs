using System.Globalization;
using System.Threading;

namespace Garvora.Core.SupportDiag;

/// <summary>Per-process resource sampler (CPU, working set, private bytes, threads,
/// CLR allocation / GC counts and pauses) for the client wire payloads.
///
/// - Clock is injected (System.TimeProvider). Elapsed time uses the provider's
///   GetElapsedTime on its own timestamps; wall stamps come from
///   _time.GetUtcNow().ToUnixTimeMilliseconds().
/// - Readings come from an IDiagProcessSource, so the sampler carries no
///   platform code.
///
/// Deltas are taken against the base left by the previous Fill (or Prime). After
/// Rebase, or when an interval is too long, not positive, or runs behind the wall
/// clock, "gap": 1 is emitted instead of rates. A counter that is missing or went
/// backwards is left out.</summary>
public sealed class DiagProcessSampler
{
    public DiagProcessSampler(IDiagProcessSource source, TimeProvider? time = null, int intervalSec = 60)
    {
        _source = source;
        _intervalSec = intervalSec;
        _time = time ?? TimeProvider.System;
        _lock = new();
    }

    private IDiagProcessSource _source;
    private int _intervalSec;

    /// <summary>A measured interval longer than interval*GapFactor is a gap
    /// (rebase, pause, deferred timer) whose numbers would be misleading — rates
    /// are omitted and "gap": 1 emitted.</summary>
    public const double GapFactor = 2.5;

    private sealed record Base(
        long Ts,
        long WallMs,
        TimeSpan? Cpu,
        long? Alloc,
        int?[] Gc,
        TimeSpan? Pause);

    private const double MiB = 1048576.0;

    private readonly TimeProvider _time;
    private readonly Lock _lock;
    private Base? _base;
    private bool _gap;

    private Base Take() => new(
        _time.GetTimestamp(),
        _time.GetUtcNow().ToUnixTimeMilliseconds(),
        _source.CpuTime(),
        _source.AllocatedBytes(),
        [_source.GcCount(0), _source.GcCount(1), _source.GcCount(2)],
        _source.GcPause());

    public void Prime() { var b = Take(); using (_lock.EnterScope()) _base = b; }

    public void Rebase() { using (_lock.EnterScope()) { _base = null; _gap = true; } }

    public double? SinceLastSec()
    {
        using (_lock.EnterScope())
            return _base is { } b ? _time.GetElapsedTime(b.Ts).TotalSeconds : (double?)null;
    }

    public void Fill(IDictionary<string, double> m)
    {
        var now = Take();
        Base? prev;
        bool wasGap;
        // The base is swapped and the gap flag cleared even when this interval turns out to be a
        // gap, so the next Fill measures from now. Take runs outside the lock, so source calls
        // never hold it.
        using (_lock.EnterScope()) { prev = _base; wasGap = _gap; _base = now; _gap = false; }
        var (rss, priv, threads) = _source.Memory();
        // Memory readings are absolute, so they are written even for gap intervals.
        if (threads is { } t) m["threads"] = t;
        if (rss is { } r) m["rssMiB"] = Math.Round(r / MiB, 1);
        if (priv is { } pv) m["privMiB"] = Math.Round(pv / MiB, 1);
        // Without a base there is nothing to diff. The first Fill after construction emits memory
        // only, and the first Fill after Rebase also emits "gap": 1.
        if (prev is null) { if (wasGap) m["gap"] = 1; return; }
        var elapsed = _time.GetElapsedTime(prev.Ts, now.Ts);
        double dt = elapsed.TotalSeconds;
        double wall = (now.WallMs - prev.WallMs) / 1000.0;
        // With intervalSec 60, a gap is flagged when wall time ran over 30 s ahead of elapsed
        // time, or when elapsed time exceeds 150 s. Rejecting dt <= 0 also keeps cpuPct from
        // dividing by zero.
        if (wall - dt > Math.Max(10, _intervalSec / 2.0) || dt > _intervalSec * GapFactor || dt <= 0) { m["gap"] = 1; return; }
        m["dtSec"] = Math.Round(dt, 1);

#pragma warning disable IDE0019
        // For example, 30 s of CPU time over a 60 s interval gives 50.
        if (now.Cpu is { } c && prev.Cpu is { } pc && c >= pc) m["cpuPct"] = Math.Round((c - pc).TotalSeconds / dt * 100, 2);
        if (now.Alloc is { } a && prev.Alloc is { } pa && a >= pa) m["allocMiB"] = Math.Round((a - pa) / MiB, 2);
        for (var g = 0; g < 3; g++)
            if (now.Gc[g] is { } gn && prev.Gc[g] is { } gp && gn >= gp) m["gc" + g.ToString(CultureInfo.InvariantCulture)] = gn - gp;
        if (now.Pause is { } pn && prev.Pause is { } pp && pn >= pp) m["gcPauseMs"] = Math.Round((pn - pp).TotalMilliseconds, 1);
#pragma warning restore IDE0019
    }
}

/// <summary>Outcome of one diagnostic send: Done (with per-part statuses),
/// AnsweredElsewhere, Gone, Failed (with a code) or Declined.</summary>
public abstract record DiagSendOutcome
{
    /// <summary>
    /// The private constructor limits outcomes to the nested records.
    /// </summary>
    private DiagSendOutcome() { }

    public sealed record Done(IReadOnlyDictionary<string, string> Parts, bool Completed, string? Ref = null, int PosHttpStatus = 0)
        : DiagSendOutcome
    {
        /// <summary>
        /// This is true only when the "pos" status is exactly "sent".
        /// </summary>
        public bool PosSent => Parts.TryGetValue("pos", out var v) && v == "sent";
        public string? BridgeStatus =>
            Parts.TryGetValue("bridge", out var v) ? v : null;
    }

    public sealed record AnsweredElsewhere : DiagSendOutcome;
    public sealed record Gone : DiagSendOutcome;
    public sealed record Failed(string Code, int Status = 0, int? RetryAfterSec = null) : DiagSendOutcome;
    public sealed record Declined : DiagSendOutcome;
}

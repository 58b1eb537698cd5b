namespace Garvora.Core.SupportDiag;

/// <summary>
/// Cumulative process-lifetime counters the runtime exposes on demand: CPU time consumed since
/// process start (per <c>Process.TotalProcessorTime</c>), total bytes allocated on the managed
/// heap since process start (per <c>GC.GetTotalAllocatedBytes</c>), and collection counts per
/// generation. CPU and allocation are cumulative by Microsoft's own definition and stay so; the
/// pause source is drained into resettable accumulators so every window reports what happened since
/// the previous report rather than nothing after the first.
/// </summary>
public interface IDiagProcessSource
{
    /// TotalProcessorTime since process start. Null on hosts that omit it.
    TimeSpan? CpuTime();
    /// GC.GetTotalAllocatedBytes(precise: false) — approximate, cumulative since process start.
    long? AllocatedBytes();
    /// GC.CollectionCount(generation) since GC start, 0 if the runtime does not provide it.
    int? GcCount(int generation);
    /// Accumulated pause since the last call; resets on read. Null where the event source does
    /// not exist (mobile generational builds) or did not start — absence means not measured.
    TimeSpan? GcPause();
    /// Working set, private (anonymous) bytes and OS thread count. Null on platforms where no
    /// signal is obtainable.
    (long? Ws, long? Rss, int? Threads) Memory();
}

/*
 * In-memory log store that keeps rows in a dictionary keyed by operation id, guarded by one lock.
 * Every public method runs through Locked, which honours FailAll, while Snapshot takes the lock
 * directly and skips that check. Each row carries an insertion ordinal (Ord) fixed on first Put,
 * an optional Lseq that Put can supply and Renumber reassigns, and a bridge mark that any body
 * replacement clears. Most queries order by Ord; Since orders by Lseq and the open-entry queries
 * by creation time, then Ord.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Sync;

/// <summary>The volatile <see cref="ILanLogStore"/>: tests and the disabled default. Same ordering and such as the durable backends
/// by implementation.</summary>
public class MemoryLanLogStore : ILanLogStore
{
    private sealed record Row(LanEntry Entry, long Ord, long? Lseq, string? Bridge = null);

    private readonly object _lock = new();
    private readonly Dictionary<string, Row> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Last ordinal handed out; it only grows, since neither Clear nor PruneSettled resets it, so
    /// ordinals are never reused.
    /// </summary>
    private long _ord;

    /// <summary>Test hook: every operation inside the lock throws while set, like a database contact failure.</summary>
    public bool FailAll { get; set; }

    public virtual string? Failure => null;

    private T Locked<T>(Func<T> body)
    {
        lock (_lock)
        {
            if (FailAll)
            {
                throw new LanStoreException("store failure (test)", null);
            }

            return body();
        }
    }

    /// <summary>
    /// Lazy sequence over the live dictionary, so it must be enumerated inside the lock.
    /// </summary>
    private IEnumerable<Row> Ordered => _rows.Values.OrderBy(r => r.Ord);

    protected IReadOnlyList<LanEntry> Snapshot()
    {
        lock (_lock)
        {
            return Ordered.Select(r => r.Entry).ToList();
        }
    }

    public int Count() => Locked(() => _rows.Count);

    public int OpenCount() => Locked(() => _rows.Values.Count(r => r.Entry.IsOpen));

    public (LanEntryState State, string Relay)? StateOf(string op) => Locked(() =>
        !_rows.TryGetValue(op, out var r) ? null : ((LanEntryState State, string Relay)?)(r.Entry.State, r.Entry.Relay));

    public LanEntry? Get(string op) => Locked(() => _rows.GetValueOrDefault(op)?.Entry);

    public long? LseqOf(string op) => Locked(() => _rows.GetValueOrDefault(op)?.Lseq);

    /// <summary>
    /// Rows with no bridge mark pass the exceptBridge filter too, because null never equals a given
    /// node name.
    /// </summary>
    public IReadOnlyList<(long Ord, LanEntry Entry)> Page(long afterOrd, int limit, string? exceptBridge = null) => Locked(() =>
        Ordered.Where(r => r.Ord > afterOrd && (exceptBridge == null || r.Bridge != exceptBridge)).Take(limit)
            .Select(r => (r.Ord, r.Entry)).ToList());

    public int MarkBridge(IReadOnlyList<string> ops, string bridgeNode) => Locked(() =>
    {
        int marked = 0;
        foreach (var op in ops)
        {
            // Unknown ids and rows already marked by this node are skipped, so the count is only
            // of marks that actually changed.
            if (_rows.TryGetValue(op, out var r) && r.Bridge != bridgeNode)
            {
                _rows[op] = r with { Bridge = bridgeNode };
                marked++;
            }
        }

        return marked;
    });

    /// <summary>
    /// Rows with a null Lseq never match, because a lifted comparison with null is false; the
    /// returned Ord is the Lseq.
    /// </summary>
    public IReadOnlyList<(long Ord, LanEntry Entry)> Since(long after, int limit) => Locked(() =>
        _rows.Values.Where(r => r.Lseq > after).OrderBy(r => r.Lseq).Take(limit).Select(r => (r.Lseq!.Value, r.Entry))
            .ToList());

    /// <summary>
    /// Keyset cursor over (CreatedAtMs, Ord): with afterCreated 100 and afterOrd 5, rows (100, 6)
    /// and (101, 2) qualify but (100, 5) does not.
    /// </summary>
    public IReadOnlyList<(long Ord, LanEntry Entry)> OpenOthersPage(
        string origin, long afterCreated, long afterOrd, int limit)
        => Locked(() => _rows.Values.Where(r =>
                r.Entry.IsOpen && r.Entry.Origin != origin &&
                (r.Entry.CreatedAtMs > afterCreated || (r.Entry.CreatedAtMs == afterCreated && r.Ord > afterOrd)))
            .OrderBy(r => r.Entry.CreatedAtMs).ThenBy(r => r.Ord).Take(limit).Select(r => (r.Ord, r.Entry)).ToList());

    /// <summary>
    /// Picks the newest limit entries by creation time, then returns them in insertion order.
    /// </summary>
    public IReadOnlyList<LanEntry> OpenWindow(string origin, long sinceMs, int limit) => Locked(() =>
        _rows.Values.Where(r => r.Entry.IsOpen && r.Entry.Origin != origin && r.Entry.CreatedAtMs >= sinceMs)
            .OrderByDescending(r => r.Entry.CreatedAtMs).ThenByDescending(r => r.Ord).Take(limit).OrderBy(r => r.Ord)
            .Select(r => r.Entry).ToList());

    public IReadOnlyList<string> Ids(string origin, LanEntryState state) => Locked(() =>
        Ordered.Where(r => r.Entry.Origin == origin && r.Entry.State == state).Select(r => r.Entry.OperationId)
            .ToList());

    public void Put(IReadOnlyList<LanLogChange> changes) => Locked(() =>
    {
        // Lseq null preserves the old number; a replaced body clears the bridge mark.
        foreach (var change in changes)
        {
            var id = change.Entry.OperationId;
            // A replaced id keeps its original Ord; only new ids draw a fresh ordinal.
            _rows[id] = _rows.TryGetValue(id, out var old)
                ? old with { Entry = change.Entry, Lseq = change.Lseq ?? old.Lseq, Bridge = null }
                : new Row(change.Entry, ++_ord, change.Lseq);
        }

        return 0;
    });

    public long Renumber() => Locked(() =>
    {
        long cursor = 0;
        // Copied first because the loop writes back into the dictionary it would otherwise be
        // enumerating; three rows get Lseq 1, 2, 3 in Ord order and 3 is returned.
        foreach (var r in Ordered.ToList())
        {
            _rows[r.Entry.OperationId] = r with { Lseq = ++cursor };
        }

        return cursor;
    });

    public int PruneSettled(long cutoffMs) => Locked(() =>
    {
        // Open entries are never pruned, and the cutoff is strict, so an entry created exactly at
        // cutoffMs stays.
        var gone = _rows.Values.Where(r => !r.Entry.IsOpen && r.Entry.CreatedAtMs < cutoffMs)
            .Select(r => r.Entry.OperationId).ToList();
        foreach (var id in gone)
        {
            _rows.Remove(id);
        }

        return gone.Count;
    });

    public void Clear() => Locked(() =>
    {
        _rows.Clear();
        return 0;
    });
}

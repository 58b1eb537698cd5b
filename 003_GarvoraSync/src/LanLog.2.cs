using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Garvora.Sync;

/// <summary>
/// The LAN replica: the mesh's view of the operations accepted on this node
/// and relayed from others, backed by an <see cref="ILanLogStore"/>.
/// </summary>
/// <remarks>
/// Every operation goes through <see cref="Attempt"/>: a failing store
/// (readonly installation, full disk, locked-down profile) yields an empty or
/// default answer and records <see cref="StorageError"/> instead of raising
/// out of the caller. <see cref="TryUpsertAll"/> and <see cref="TryPage"/>
/// also expose whether the store failed.
/// </remarks>
public sealed class LanLog(ILanLogStore? store = null) : IDisposable
{
    /// <summary>
    /// Without a store, entries live only in memory.
    /// </summary>
    private readonly ILanLogStore _store = store ?? new MemoryLanLogStore();
    private string? _lastError;

    /// <summary>
    /// Page size of the chunked reads (<see cref="All"/>, <see cref="Since(long)"/>).
    /// </summary>
    public const int PageSize = 256;

    /// <summary>
    /// Runs one store operation: an I/O, database, invalid-operation or
    /// out-of-memory failure is recorded in <see cref="StorageError"/> and
    /// yields the fallback, while anything else surfaces.
    /// </summary>
    private T Attempt<T>(T fallback, string what, Func<T> body)
    {
        // The filter keeps unrelated faults such as argument errors propagating, while
        // storage-shaped failures become the fallback.
        try { return body(); }
        catch (Exception ex) when (ex is IOException or SqliteException or InvalidOperationException or OutOfMemoryException)
        { _lastError = "lan replica " + what + " failed: " + ex.Message; return fallback; }
    }

    /// <summary>The last lseq this node assigned: 0 while following.</summary>
    public long Lseq { get; private set; }

    /// <summary>Our own log id: null while following, set by <see cref="Lead"/>.</summary>
    public string? LogId { get; private set; }

    /// <summary>
    /// The last failure of a store operation, or the store's own failure;
    /// null while the store is healthy.
    /// </summary>
    public string? StorageError => _lastError ?? _store.Failure;

    /// <summary>The number of entries; 0 while a store failure latches.</summary>
    public int Count => Attempt(0, "count", _store.Count);

    /// <summary>How many entries are open; 0 when the read fails.</summary>
    public int OpenCount => Attempt(0, "count", _store.OpenCount);

    /// <summary>Every entry in the log, read in page-sized chunks; empty while a store failure latches.</summary>
    public IReadOnlyList<LanEntry> All()
    {
        var list = new List<LanEntry>();
        for (long after = 0; ; )
        {
            // A failed page reads as empty and ends the walk, so a failure mid-walk returns only
            // the pages read before it.
            var part = Page(after, PageSize);
            list.AddRange(part.Select(static x => x.Entry));
            if (part.Count < PageSize) break;
            // The next cursor is the last Ord of this page; a page shorter than PageSize ends the
            // walk, so an exactly full final page costs one extra empty read.
            after = part[^1].Ord;
        }
        return list;
    }

    /// <summary>The reconciliation primitive: a page of local entries after a local cursor; empty while a read failure latches.</summary>
    public IReadOnlyList<(long Ord, LanEntry Entry)> Page(long afterOrd, int limit) => TryPage(afterOrd, limit, null) ?? [];

    /// <summary>
    /// The same page, with read-failure in the result rather than folded into
    /// it: null when the store threw. Entries relayed through
    /// <paramref name="exceptBridge"/> are left to the store to exclude.
    /// </summary>
    public IReadOnlyList<(long Ord, LanEntry Entry)>? TryPage(long afterOrd, int limit, string? exceptBridge = null) =>
        Attempt(default(IReadOnlyList<(long, LanEntry)>?), "read", () => _store.Page(afterOrd, limit, exceptBridge));

    /// <summary>
    /// Records that these operations were relayed through <paramref name="bridgeNode"/>;
    /// a write failure latches.
    /// </summary>
    public void MarkBridge(IReadOnlyList<string> ops, string bridgeNode) => Attempt(0, "write", () => _store.MarkBridge(ops, bridgeNode));

    /// <summary>The stored entry of an operation; null when unknown or while a read fails.</summary>
    public LanEntry? Get(string op) => Attempt(default(LanEntry), "read", () => _store.Get(op));

    /// <summary>The stored state of an operation; null when unknown or while a read fails.</summary>
    public LanEntryState? StateOf(string op) => Attempt<(LanEntryState State, string? Relay)?>(null, "read", () => _store.StateOf(op))?.State;

    /// <summary>Own entries that are still open; empty while a store failure latches.</summary>
    public IReadOnlyList<string> OpenOwnIds(string origin) => Attempt(Array.Empty<string>(), "read", () => _store.Ids(origin, LanEntryState.Open));

    /// <summary>Own applied operations; empty under a failing read.</summary>
    public IReadOnlyList<string> AppliedIds(string origin) => Attempt(Array.Empty<string>(), "read", () => _store.Ids(origin, LanEntryState.Applied));

    /// <summary>
    /// Recent own entries since <paramref name="sinceMs"/>, bounded by
    /// <paramref name="limit"/>; empty while a store failure latches.
    /// </summary>
    public IReadOnlyList<LanEntry> OpenWindow(string origin, long sinceMs, int limit) => Attempt(Array.Empty<LanEntry>(), "read", () => _store.OpenWindow(origin, sinceMs, limit));

    /// <summary>
    /// One page of open entries that did not originate with <paramref name="origin"/>,
    /// after the (<paramref name="afterCreated"/>, <paramref name="afterOrd"/>) cursor;
    /// empty while a store failure latches.
    /// </summary>
    public IReadOnlyList<(long Ord, LanEntry Entry)> OpenOthersPage(string origin, long afterCreated, long afterOrd, int limit) => Attempt(Array.Empty<(long, LanEntry)>(), "read", () => _store.OpenOthersPage(origin, afterCreated, afterOrd, limit));

    /// <summary>
    /// Take the lead: adopt the new log id and continue numbering from the
    /// point the store renumbers to.
    /// </summary>
    public void Lead(string newLogId)
    {
        LogId = newLogId;
        // On a failed renumber, numbering restarts from 0 under the new log id and the failure is
        // recorded.
        Lseq = Attempt(0L, "renumber", _store.Renumber);
    }

    /// <summary>Stop assigning lseqs.</summary>
    public void Follow()
    {
        LogId = null;
        Lseq = 0;
    }

    /// <summary>Accept one entry; returns the stored version when it changed, otherwise or while a store failure latches null.</summary>
    public LanEntry? Upsert(LanEntry e) => UpsertAll([e]).FirstOrDefault();

    /// <summary>
    /// The bulk path: one store transaction persists the entries and returns
    /// exactly those whose stored version changed (new, or different after the
    /// merge). Empty under a write failure.
    /// </summary>
    public IReadOnlyList<LanEntry> UpsertAll(IEnumerable<LanEntry> list) { TryUpsertAll(list, out var changed); return changed; }

    /// <summary>
    /// The same, also reporting whether storage failed, since an empty result
    /// is then not a no-op. False while a store failure latches.
    /// </summary>
    public bool TryUpsertAll(IEnumerable<LanEntry> list, out IReadOnlyList<LanEntry> changed)
    {
        changed = [];
        var n = Lseq;
        var changes = new List<LanLogChange>();
        // Maps an operation id to its slot in changes, with ordinal comparison so ids differing
        // only in case stay distinct.
        var at = new Dictionary<string, int>(StringComparer.Ordinal);
        bool ok = Attempt(false, "write", () =>
        {
            foreach (var e in list)
            {
                LanEntry? prior;
                if (at.TryGetValue(e.OperationId, out var i))
                {
                    // Already surfacing in this transaction: merge into the same change.
                    prior = changes[i].Entry;
                }
                else if (_store.StateOf(e.OperationId) is (var state, var relay))
                {
                    // Skips an incoming rendition that is no further along than the stored state,
                    // unless it is the first to bring a relay; a stored relay is never overwritten
                    // through this check alone.
                    if (LanEntryStates.Rank(e.State) <= LanEntryStates.Rank(state) && (relay is not null || e.Relay is null)) continue;
                    prior = _store.Get(e.OperationId);
                }
                else
                {
                    prior = null;
                }
                // Field-granular merge: a stored entry keeps the fields the
                // incoming rendition does not carry.
                var kept = prior?.Merge(e) ?? e;
                // Stored bytes unchanged - no change surfaces and the lseq does not move.
                if (prior is not null && prior.Equals(kept)) continue;
                // Numbering runs on a local copy so that a failed transaction leaves Lseq
                // untouched; a batch of three changed entries starting at Lseq 10 stamps 11, 12
                // and 13 and then publishes 13.
                long? l = LogId is not null ? ++n : null;
                if (at.TryGetValue(e.OperationId, out i))
                {
                    // When an op repeats within one batch, it keeps its first IsNew and slot, and
                    // a fresh lseq replaces the earlier one, so only the last rendition's number
                    // is persisted; numbers skipped this way leave gaps.
                    changes[i] = changes[i] with { Entry = kept, Lseq = l ?? changes[i].Lseq };
                }
                else
                {
                    at[e.OperationId] = changes.Count;
                    changes.Add(new(kept, IsNew: prior is null, Lseq: l));
                }
            }
            // All changes go to the store in a single Put, so the batch persists together or not
            // at all as far as this method sees.
            if (changes.Count > 0) _store.Put(changes);
            return true;
        });
        // A store failure returns before Lseq or _lastError change, so the numbers drawn inside
        // the failed transaction are reused by the next attempt.
        if (!ok) return false;
        // A successful write clears an earlier recorded error even when nothing changed, so
        // StorageError then reflects only the store's own failure.
        _lastError = null;
        if (changes.Count == 0) return true;
        Lseq = n;
        changed = changes.Select(static c => c.Entry).ToList();
        return true;
    }

    /// <summary>
    /// The lseq an entry is persisted under. Null while following (no id) or
    /// while the op is unknown or its store fails.
    /// </summary>
    public long? LseqFor(string op) => LogId is null ? null : Attempt(default(long?), "read", () => _store.LseqOf(op));

    /// <summary>
    /// Entries persisted strictly after stamp <paramref name="after"/>, read in
    /// page-sized chunks; empty while following or while a store failure latches.
    /// </summary>
    public IReadOnlyList<(long Lseq, LanEntry Entry)> Since(long after)
    {
        var list = new List<(long, LanEntry)>();
        for (; ; )
        {
            // Same walk as All, keyed by lseq; a read failure truncates the result to the pages
            // already gathered.
            var part = Since(after, PageSize);
            list.AddRange(part);
            if (part.Count < PageSize) break;
            // Moves the cursor to the last lseq returned, relying on the store to order pages by
            // ascending lseq.
            after = part[^1].Lseq;
        }
        return list;
    }

    /// <summary>One page of the <see cref="Since(long)"/> walk; empty while following or while a read fails.</summary>
    public IReadOnlyList<(long Lseq, LanEntry Entry)> Since(long after, int limit) => TrySince(after, limit) ?? [];

    /// <summary>The same page, null when the store threw; empty while following.</summary>
    public IReadOnlyList<(long, LanEntry)>? TrySince(long after, int limit) =>
        LogId is null ? [] : Attempt(default(IReadOnlyList<(long, LanEntry)>?), "read", () => _store.Since(after, limit));

    /// <summary>Removes settled entries older than <paramref name="cutoffMs"/>; 0 while a store failure latches.</summary>
    public int Prune(long cutoffMs) => Attempt(0, "prune", () => _store.PruneSettled(cutoffMs));

    /// <summary>
    /// Resets numbering together with the entries; LogId stays, so a leader keeps numbering from 1
    /// after a clear.
    /// </summary>
    public void Clear()
    {
        // The error is cleared only when the clear itself succeeds; a failed clear leaves its own
        // error recorded.
        if (Attempt(false, "clear", () => { _store.Clear(); return true; })) { Lseq = 0; _lastError = null; }
    }

    /// <summary>
    /// Only a store implementing IDisposable is released; an in-memory one needs nothing.
    /// </summary>
    public void Dispose() => (_store as IDisposable)?.Dispose();
}

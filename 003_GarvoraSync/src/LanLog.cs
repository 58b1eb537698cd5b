/*
 * Keeps the device's replica of LAN entries on top of an ILanLogStore, which defaults to an
 * in-memory store. Every store call runs through Attempt, which catches I/O, SQLite,
 * invalid-operation and out-of-memory exceptions, records the message and returns a fallback
 * instead. Reads come in pages, either by store ordinal or by leader sequence, and All and
 * Since(long) loop over pages until one comes back short. After Lead sets LogId, TryUpsertAll
 * stamps each change with the next Lseq and Since reads by that number. Follow clears both, after
 * which Since returns nothing and LseqFor returns null.
 */
using Microsoft.Data.Sqlite;

namespace Garvora.Sync;

/// <summary>
/// The device's local replica of LAN entries. Storage failures never throw: they are
/// recorded in <see cref="StorageError"/> and the call returns its fallback.
/// </summary>
public sealed class LanLog : IDisposable
{
    /// <summary>
    /// A page of exactly this size triggers another read; for example, 512 entries are read as
    /// pages of 256, 256 and 0.
    /// </summary>
    public const int PageSize = 256;

    private readonly ILanLogStore _store;
    /// <summary>
    /// Cleared by a successful upsert or clear; while it is null, StorageError reports the store's
    /// own Failure.
    /// </summary>
    private string? _lastError;

    public LanLog(ILanLogStore? store = null)
    {
        _store = store ?? new MemoryLanLogStore();
    }

    /// <summary>
    /// Non-null only while this device leads, set by Lead and cleared by Follow.
    /// </summary>
    public string? LogId { get; private set; }

    /// <summary>
    /// Last sequence number handed out while leading; it starts at 0.
    /// </summary>
    public long Lseq { get; private set; }

    public string? StorageError => _lastError ?? _store.Failure;

    /// <summary>
    /// Exceptions outside the listed types are not caught and reach the caller.
    /// </summary>
    private T Attempt<T>(T fallback, string what, Func<T> body)
    {
        try
        {
            return body();
        }
        catch (Exception ex) when (ex is IOException or SqliteException or InvalidOperationException or OutOfMemoryException)
        {
            _lastError = "lan replica " + what + " failed: " + ex.Message;
            return fallback;
        }
    }

    public int Count => Attempt(0, "count", _store.Count);

    /// <summary>
    /// Shares the "count" label with Count, so an error message does not say which count failed.
    /// </summary>
    public int OpenCount => Attempt(0, "count", _store.OpenCount);

    public IReadOnlyList<LanEntry> All()
    {
        var all = new List<LanEntry>();
        long after = 0;
        while (true)
        {
            // A failed read gives an empty page, which ends the loop, so All can return a partial
            // list with StorageError set.
            var page = Page(after, PageSize);
            all.AddRange(page.Select(x => x.Item2));
            if (page.Count < PageSize) return all;
            after = page[page.Count - 1].Item1;
        }
    }

    public IReadOnlyList<(long, LanEntry)> Page(long afterOrd, int limit) =>
        TryPage(afterOrd, limit) ?? Array.Empty<(long, LanEntry)>();

    public IReadOnlyList<(long ord, LanEntry entry)>? TryPage(long afterOrd, int limit, string? exceptBridge = null) =>
        Attempt<IReadOnlyList<(long, LanEntry)>?>(null, "read", () => _store.Page(afterOrd, limit, exceptBridge));

    /// <summary>
    /// The store's result is discarded; a failure only shows in StorageError.
    /// </summary>
    public void MarkBridge(IReadOnlyList<string> ops, string bridgeNode) =>
        Attempt(0, "write", () => _store.MarkBridge(ops, bridgeNode));

    public LanEntry? Get(string op) => Attempt<LanEntry?>(null, "read", () => _store.Get(op));

    /// <summary>
    /// The store reports state and relay, but only the state is returned; the result is null when
    /// the op is unknown or the read fails.
    /// </summary>
    public LanEntryState? StateOf(string op) =>
        Attempt<(LanEntryState State, string? Relay)?>(null, "read", () => _store.StateOf(op))?.State;

    public IReadOnlyList<string> OpenOwnIds(string origin) =>
        Attempt<IReadOnlyList<string>>(Array.Empty<string>(), "read", () => _store.Ids(origin, LanEntryState.Open));

    public IReadOnlyList<string> AppliedIds(string origin) =>
        Attempt<IReadOnlyList<string>>(Array.Empty<string>(), "read", () => _store.Ids(origin, LanEntryState.Applied));

    public IReadOnlyList<LanEntry> OpenWindow(string origin, long sinceMs, int limit) =>
        Attempt<IReadOnlyList<LanEntry>>(Array.Empty<LanEntry>(), "read", () => _store.OpenWindow(origin, sinceMs, limit));

    public IReadOnlyList<(long, LanEntry)> OpenOthersPage(string origin, long afterCreated, long afterOrd, int limit) =>
        Attempt<IReadOnlyList<(long, LanEntry)>>(Array.Empty<(long, LanEntry)>(), "read",
            () => _store.OpenOthersPage(origin, afterCreated, afterOrd, limit));

    /// <summary>Takes the lead under a new log id and renumbers the stored entries.</summary>
    public void Lead(string newLogId)
    {
        LogId = newLogId;
        // Lseq becomes the value that Renumber returns, or 0 when renumbering fails.
        Lseq = Attempt(0L, "renumber", _store.Renumber);
    }

    /// <summary>
    /// Only the numbering is dropped; the stored entries are left untouched.
    /// </summary>
    public void Follow()
    {
        LogId = null;
        Lseq = 0;
    }

    /// <summary>
    /// Null when the entry changed nothing or the write failed.
    /// </summary>
    public LanEntry? Upsert(LanEntry e) => UpsertAll([e]).FirstOrDefault();

    public IReadOnlyList<LanEntry> UpsertAll(IEnumerable<LanEntry> list)
    {
        // The success flag is dropped; use TryUpsertAll to tell a failed write from no change.
        TryUpsertAll(list, out var changed);
        return changed;
    }

    /// <summary>
    /// Merges the entries into the store, skipping those the store already holds at an
    /// equal or better state; while leading, each change gets the next sequence number.
    /// Returns false when the write failed.
    /// </summary>
    public bool TryUpsertAll(IEnumerable<LanEntry> list, out IReadOnlyList<LanEntry> changed)
    {
        changed = Array.Empty<LanEntry>();
        // A local counter, so Lseq advances only after the write succeeds.
        var n = Lseq;
        var changes = new List<LanLogChange>();
        // Maps an op id to its index in changes, so duplicates within one batch merge into a
        // single change instead of being written twice.
        var at = new Dictionary<string, int>(StringComparer.Ordinal);
        var written = Attempt(false, "write", () =>
        {
            foreach (var incoming in list)
            {
                LanEntry? current;
                if (at.TryGetValue(incoming.OperationId, out var index))
                {
                    // A later duplicate merges against the pending result rather than the store.
                    current = changes[index].Entry;
                }
                else if (_store.StateOf(incoming.OperationId) is { } stored)
                {
                    var (storedState, storedRelay) = stored;
                    // Fast skip without loading the stored entry when the incoming copy adds no
                    // higher state, new relay or redaction (the store keeps no redaction flag, so
                    // a redacted copy is always merged).
                    if (LanEntryStates.Rank(incoming.State) <= LanEntryStates.Rank(storedState)
                        && (storedRelay != null || incoming.Relay == null)
                        && !incoming.Redacted)
                        continue;
                    current = _store.Get(incoming.OperationId);
                }
                else
                {
                    current = null;
                }

                // An op new to the store is taken as it came in.
                var merged = current?.Merge(incoming) ?? incoming;
                if (current is not null && current.Equals(merged)) continue;

                // Each change, a repeat included, takes a fresh number that replaces the earlier
                // one; for example, with Lseq 10 and a batch A, B, A, A gets 11, B gets 12, then A
                // gets 13, and Lseq ends at 13 with 11 unused.
                long? lseq = LogId != null ? ++n : null;
                if (at.TryGetValue(incoming.OperationId, out index))
                {
                    changes[index] = changes[index] with { Entry = merged, Lseq = lseq ?? changes[index].Lseq };
                }
                else
                {
                    at[incoming.OperationId] = changes.Count;
                    // The flag records whether the op was absent from the store.
                    changes.Add(new LanLogChange(merged, current is null, lseq));
                }
            }
            // The whole batch goes to the store in one Put; if any step throws, neither changed
            // nor Lseq is updated.
            if (changes.Count > 0) _store.Put(changes);
            return true;
        });
        if (!written) return false;

        // The recorded error is cleared only after a successful write.
        _lastError = null;
        if (changes.Count == 0) return true;
        Lseq = n;
        changed = changes.Select(c => c.Entry).ToList();
        return true;
    }

    /// <summary>
    /// Null while following, without touching the store.
    /// </summary>
    public long? LseqFor(string op) =>
        LogId != null ? Attempt<long?>(null, "read", () => _store.LseqOf(op)) : null;

    public IReadOnlyList<(long, LanEntry)> Since(long after)
    {
        var all = new List<(long, LanEntry)>();
        while (true)
        {
            var page = Since(after, PageSize);
            all.AddRange(page);
            if (page.Count < PageSize) return all;
            after = page[page.Count - 1].Item1;
        }
    }

    public IReadOnlyList<(long, LanEntry)> Since(long after, int limit) =>
        TrySince(after, limit) ?? Array.Empty<(long, LanEntry)>();

    /// <summary>
    /// While following, this returns an empty list rather than null, so no error is recorded.
    /// </summary>
    public IReadOnlyList<(long lseq, LanEntry entry)>? TrySince(long after, int limit)
    {
        if (LogId != null)
            return Attempt<IReadOnlyList<(long, LanEntry)>?>(null, "read", () => _store.Since(after, limit));
        return Array.Empty<(long, LanEntry)>();
    }

    /// <summary>
    /// Returns whatever count PruneSettled reports, or 0 when pruning fails.
    /// </summary>
    public int Prune(long cutoffMs) => Attempt(0, "prune", () => _store.PruneSettled(cutoffMs));

    public void Clear()
    {
        // Numbering resets only when the clear succeeds, so a failed clear never reuses stored
        // numbers; LogId is left as it is.
        if (Attempt(false, "clear", () =>
            {
                _store.Clear();
                return true;
            }))
        {
            Lseq = 0;
            _lastError = null;
        }
    }

    /// <summary>
    /// The store is disposed only when it implements IDisposable.
    /// </summary>
    public void Dispose() => (_store as IDisposable)?.Dispose();
}

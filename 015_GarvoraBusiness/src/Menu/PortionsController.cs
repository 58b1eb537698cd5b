/*
 * Keeps an in-memory view of item portion counters for each location and writes changes back to a
 * store with a conditional read-modify-write. RefreshAsync and SetAsync take a per-location
 * semaphore, so a reload and a write for one location run one at a time. SetAsync changes the
 * shown entry optimistically before it waits for that semaphore. Every change to the view goes
 * through Edit, which swaps in a new dictionary under a lock and then raises Changed.
 * WriteCasAsync does the store round trip and retries on conflicts, and FailureOf turns any error
 * into a PortionsFailure for display.
 */
using System.Text.Json.Nodes;

namespace Garvora.Business.Menu;

/// <summary>
/// Per-item portions counters, one JSON object per location, written back with a
/// compare-and-swap read-modify-write.
/// </summary>
public sealed class PortionsController
{
    /// <summary>How many CAS read-modify-write attempts a publish makes before it gives up at a concurrent writer.</summary>
    public const int CasAttempts = 5;

    private readonly IPortionsStore _store;
    private readonly int _attempts;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Guards both _gates and the reference held in _entries.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly Dictionary<string, SemaphoreSlim> _gates = [];
    /// <summary>
    /// Never changed in place: Edit replaces it with a copy, so a dictionary already returned by
    /// Entries stays unchanged for its reader.
    /// </summary>
    private Dictionary<string, PortionsEntry> _entries = [];

    public PortionsController(IPortionsStore store, TimeProvider? clock = null, int attempts = CasAttempts)
    {
        _store = store;
        _attempts = attempts;
        _clock = clock ?? TimeProvider.System;
    }

    public event Action? Changed;
    public IReadOnlyDictionary<string, PortionsEntry> Entries { get { lock (_lock) return _entries; } }
    /// <summary>
    /// A location with no entry yields PortionsEntry.Empty, never null.
    /// </summary>
    public PortionsEntry EntryOf(string locationId) => Entries.GetValueOrDefault(locationId) ?? PortionsEntry.Empty;

    /// <summary>One lane per location: a set and a clear of the same item can never interleave.</summary>
    private SemaphoreSlim Gate(string lid)
    {
        // Creates a one-slot semaphore the first time a location id is seen. Entries are never
        // removed, so every later call for that id gets the same gate.
        lock (_lock)
            return _gates.TryGetValue(lid, out var g) ? g : _gates[lid] = new SemaphoreSlim(1, 1);
    }

    private void Edit(string lid, Func<PortionsEntry, PortionsEntry> f)
    {
        // f runs inside the lock on the current entry, or on Empty. The copied map then replaces
        // the whole map, and Changed is raised after the lock is left.
        lock (_lock) _entries = new Dictionary<string, PortionsEntry>(_entries) { [lid] = f(_entries.GetValueOrDefault(lid) ?? PortionsEntry.Empty) };
        Changed?.Invoke();
    }

    private void EditWrite(string lid, string itemId, PortionsWrite? w) => Edit(lid, e =>
    {
        // Write records are copied as well. A null w drops the item's record, and any other value
        // replaces it.
        var map = new Dictionary<string, PortionsWrite>(e.WritesMap);
        if (w is null) map.Remove(itemId); else map[itemId] = w;
        return e with { Writes = map };
    });

    private static Dictionary<string, PortionCounter> With(IReadOnlyDictionary<string, PortionCounter> src, string id, PortionCounter? c)
    {
        var next = new Dictionary<string, PortionCounter>(src);
        // A null counter removes the item, so it is shown as not counted.
        if (c is null) next.Remove(id); else next[id] = c;
        return next;
    }

    /// <summary>Reloads one location's counters. Safe to re-call.</summary>
    public async Task RefreshAsync(string locationId, CancellationToken ct = default)
    {
        // Loading is set before waiting on the gate, so it shows even while a queued write for the
        // same location still holds the gate.
        Edit(locationId, e => e with { Loading = true });
        var gate = Gate(locationId);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var snap = await _store.ReadAsync(locationId, ct).ConfigureAwait(false);
            var fresh = Portions.CountersOf(snap.Raw);
            Edit(locationId, e =>
            {
                // An in-flight write survives the reload.
                var counters = new Dictionary<string, PortionCounter>(fresh);
                // Items whose write is still pending keep the value currently shown, which is the
                // optimistic one, or stay absent if none is shown. Every other item takes the
                // value just read.
                foreach (var (itemId, w) in e.WritesMap)
                    if (w.Pending) { if (e.Of(itemId) is { } c) counters[itemId] = c; else counters.Remove(itemId); }
                return e with { Counters = counters, Known = true, Loading = false, ReadFailure = null };
            });
        }
        catch (Exception err)
        {
            // On a failed read the counters shown before are kept, and only the loading flag and
            // the failure change.
            Edit(locationId, e => e with { Loading = false, ReadFailure = FailureOf(err) });
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// <paramref name="count"/> is the new left-to-sell count or <see langword="null"/> for "don't count".
    /// </summary>
    public async Task SetAsync(string locationId, string itemId, int? count, string? by = null, Action<PortionCounter?>? onLanded = null, CancellationToken ct = default)
    {
        // Blank ids are ignored with no edit and no Changed event.
        if (string.IsNullOrWhiteSpace(locationId) || string.IsNullOrWhiteSpace(itemId)) return;
        // Kept so that a failed or cancelled write can restore what was shown.
        var before = EntryOf(locationId).Of(itemId);
        var at = _clock.GetUtcNow();
        // Optimistic step: shows a counter built from count and the current time, or removes the
        // counter for null, before the store is touched.
        Edit(locationId, e => e with
        {
            Counters = With(e.CountersMap, itemId, count is { } n ? new PortionCounter(n, n, Portions.Iso(at), by) : null),
        });
        // Marks the write as pending with no failure and no retry, which RefreshAsync honours
        // while merging.
        EditWrite(locationId, itemId, new PortionsWrite(true, null, null));
        var gate = Gate(locationId);
        try
        {
            // Cancellation rolls back the shown value below and then propagates out of SetAsync.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            (PortionCounter? counter, JsonObject landed) landed;
            try
            {
                // The gate is released as soon as WriteCasAsync ends, before the view is updated.
                landed = await WriteCasAsync(locationId, itemId, count, by, ct).ConfigureAwait(false);
            }
            finally { gate.Release(); }
            // All of the location's counters are replaced by those in the object that landed, so
            // values from other writers picked up in the last read show too.
            Edit(locationId, e => e with { Counters = Portions.CountersOf(landed.landed), Known = true });
            EditWrite(locationId, itemId, null);
            // onLanded receives the counter the store held before this write, not the new one.
            onLanded?.Invoke(landed.counter);
        }
        catch (Exception err) when (err is not OperationCanceledException)
        {
            Edit(locationId, e => e with { Counters = With(e.CountersMap, itemId, before) });
            // The failed record carries a retry delegate that calls SetAsync again with the same
            // arguments but with no cancellation token.
            EditWrite(locationId, itemId, new PortionsWrite(false, FailureOf(err), () => SetAsync(locationId, itemId, count, by, onLanded)));
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including while waiting for the gate, restores the earlier value and
            // drops the write record, so no failure is shown.
            Edit(locationId, e => e with { Counters = With(e.CountersMap, itemId, before) });
            EditWrite(locationId, itemId, null);
            throw;
        }
    }

    /// <summary>
    /// Removes only the item's write record, for example a failed one, and leaves the counters as
    /// they are.
    /// </summary>
    public void Dismiss(string locationId, string itemId) => EditWrite(locationId, itemId, null);

    /// <summary>
    /// Read-modify-write under CAS, retried on conflict. Returns the counter the file held before
    /// the write together with the object that landed.
    /// </summary>
    private async Task<(PortionCounter? counter, JsonObject landed)> WriteCasAsync(string lid, string itemId, int? count, string? by, CancellationToken ct)
    {
        // If _attempts is zero or less the loop never runs, and this new conflict is thrown.
        Exception lastConflict = new PortionsConflictException();
        for (var attempt = 0; attempt < _attempts; attempt++)
        {
            var snap = await _store.ReadAsync(lid, ct).ConfigureAwait(false);
            var prior = Portions.CountersOf(snap.Raw).GetValueOrDefault(itemId);
            // "Don't count" over a cell nothing counted is no change: no write.
            if (count is null && prior is null)
                return (prior, snap.Raw ?? new JsonObject());
            var next = Portions.WithCounter(snap.Raw, itemId, count, _clock.GetUtcNow(), by);
            // A file that exists without an ETag cannot be written conditionally, so it is
            // reported as Unavailable. The loop does not catch this exception.
            if (snap.Exists && snap.ETag is null) throw new PortionsUnavailableException();
            try
            {
                // Passing the ETag makes the write succeed only if the file is unchanged since the
                // read. A file that does not exist yet is written with a null ETag.
                await _store.WriteAsync(lid, next.ToJsonString(), snap.Exists ? snap.ETag : null, ct).ConfigureAwait(false);
                return (prior, next);
            }
            catch (PortionsConflictException c) { lastConflict = c; }
        }
        // With 5 attempts that all conflict, there are 5 reads and 5 writes, and then the last
        // conflict reaches SetAsync, which shows it as Conflict. Any other exception leaves the
        // loop at once.
        throw lastConflict;
    }

    /// <summary>
    /// The first matching arm wins. Authentication errors, including HTTP 401 from either library,
    /// become Session before the offline test. Anything else falls to the storage classifier, whose
    /// unmatched results become Server.
    /// </summary>
    public static PortionsFailure FailureOf(Exception e) => e switch
    {
        PortionsConflictException => PortionsFailure.Conflict,
        PortionsUnavailableException => PortionsFailure.Unavailable,
        Garvora.Core.Support.GarvoraCoreException { Kind: Garvora.Core.Support.CoreErrorKind.NotAuthenticated or Garvora.Core.Support.CoreErrorKind.Unauthorized } => PortionsFailure.Session,
        Garvora.Core.Support.GarvoraCoreException { Kind: Garvora.Core.Support.CoreErrorKind.Http, StatusCode: 401 } => PortionsFailure.Session,
        Garvora.Core.Storage.S3WriteError { Status: 401 } => PortionsFailure.Session,
        _ when MenuOutbox.IsOfflineError(e) => PortionsFailure.Offline,
        _ => Garvora.Core.Storage.StorageReadFailures.Classify(e) switch
        {
            Garvora.Core.Storage.StorageReadFailure.Denied => PortionsFailure.Forbidden,
            Garvora.Core.Storage.StorageReadFailure.Offline => PortionsFailure.Offline,
            _ => PortionsFailure.Server,
        },
    };
}

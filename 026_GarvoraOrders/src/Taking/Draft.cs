using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Orders;
using Garvora.Orders.Hall;

namespace Garvora.Orders.Taking;

/// <summary>An unsent order ticket, auto-saved so that a crash or an accidental nav away
/// cannot lose what the awaiter typed. <see cref="Lines"/> are kept exactly as typed.
/// How long a draft may be revived is bounded by <see cref="SavedAtMs"/>: a ticket typed
/// last weekend is not a crash.</summary>
public sealed record TicketDraft
{
    /// <summary>The account the draft belongs to. Drafts are keyed by owner+location, so
    /// signing a second person in on the same till must not write (or read) the first
    /// one's ticket — the file name carries the owner, not just the location.</summary>
    public required string OwnerId { get; init; }

    public required string LocationId { get; init; }

    /// <summary>null while the awaiter has not named a table.</summary>
    public string? TableId { get; init; }

    public string? TableName { get; init; }

    /// <summary>Set when the awaiter reopened an existing order to add to it. Null for a
    /// fresh ticket.</summary>
    public string? TargetOrderId { get; init; }

    /// <summary>The addressed order's number, alongside
    /// <see cref="TargetOrderId"/>.</summary>
    public int? TargetOrderNumber { get; init; }

    public IReadOnlyList<TicketLine> Lines { get; init; } = [];

    public string? OrderNotes { get; init; }

    /// <summary>When the draft was saved, in Unix milliseconds. A draft older than
    /// <see cref="TicketDrafts.StaleAfterMs"/> is stale.</summary>
    public long SavedAtMs { get; init; }

    public int? Guests { get; init; }

    /// <summary>
    /// TableId, TableName and the target are not considered, so a draft that only names a table is
    /// empty and its save deletes the file. A Guests value of 0 still makes the draft non-empty.
    /// </summary>
    public bool IsEmpty() => Lines.Count == 0
        && string.IsNullOrWhiteSpace(OrderNotes)
        && Guests is null;

    /// <summary>How many ITEMS the draft holds — what a recovery prompt should count.
    /// A line sold by weight counts as one item, not as its weight. Rounded up.</summary>
    public int ItemCount() => (int)Math.Ceiling(Lines.Sum(l => l.SoldByWeight ? 1 : l.Quantity));
}

/// <summary>Revival policy — pure functions, testable without a clock or a disk behind
/// them: state in, verdict out, no I/O.</summary>
public static class TicketDrafts
{
    /// <summary>Twelve hours: one service day.</summary>
    public const long StaleAfterMs = 43_200_000;

    /// <summary>The store's identity key: one draft slot per owner per location.</summary>
    public static string Key(string ownerId, string locationId) => ownerId + "/" + locationId;

    /// <summary>A file-name-safe key: a free-text id must never be able to step outside
    /// the drafts directory.</summary>
    public static string FileName(string ownerId, string locationId) =>
        Sanitize(ownerId) + "__" + Sanitize(locationId) + ".json";

    /// <summary>Letters, digits, '-' and '_' stay; every other character becomes '_'.</summary>
    private static string Sanitize(string s) =>
        new(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

    /// <summary>
    /// Strictly greater, so a draft exactly 43,200,000 ms old still counts as fresh and is stale
    /// one millisecond later. A SavedAtMs ahead of nowMs gives a negative difference and is never
    /// stale.
    /// </summary>
    public static bool IsStale(TicketDraft d, long nowMs) => nowMs - d.SavedAtMs > StaleAfterMs;

    /// <summary>Whether a draft is one the caller can still RESUME: it must not be empty;
    /// a fresh ticket always can; one aimed at an existing order only while
    /// <paramref name="activeOrderIds"/> still names that order.</summary>
    public static bool CanResume(TicketDraft d, IEnumerable<string> activeOrderIds)
        => !d.IsEmpty() &&
           (d.TargetOrderId is not { } target ||
            activeOrderIds.Any(id => string.Equals(id, target, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Resume policy: unexpired AND resumable.</summary>
    public static bool CanResume(TicketDraft d, IEnumerable<string> activeOrderIds, long nowMs) =>
        !IsStale(d, nowMs) && CanResume(d, activeOrderIds);

    /// <summary>Whether a draft is worth offering for resume at all — the gate the UI
    /// applies after the store's stale verdict; <see cref="TicketDraft.IsEmpty"/> alone
    /// is a data predicate.</summary>
    public static bool ShouldOffer(TicketDraft d) => !d.IsEmpty();

    /// <summary>The same lines, headed for a NEW order — the target cleared, so a later
    /// save can never aim this ticket at the order it has stopped reflecting.</summary>
    public static TicketDraft AsNewOrder(TicketDraft d) =>
        d with { TargetOrderId = null, TargetOrderNumber = null };
}

/// <summary>Persistence for <see cref="TicketDraft"/>: one JSON file per owner and
/// location, written and read through <see cref="GarvoraJson"/> and nothing else.
/// <list type="bullet">
/// <item><b>Atomic:</b> WRITE-TEMP-THEN-REPLACE (<c>tmp-{guid}</c> in the same
/// directory, then <see cref="File.Move(string, string, bool)"/> with overwrite) — never a
/// write onto the live name, which a kill mid-write leaves truncated.</item>
/// <item><b>Consistent:</b> ticket OR nothing. An unreadable file is an ABSENT draft and
/// is moved aside to <c>.broken</c> rather than re-read and re-failed on every load; a
/// file whose owner does not match the caller's is ignored.</item>
/// <item><b>Isolated:</b> every operation runs on one chain, in submission order. A save
/// is tagged with a generation when it is queued and skips its write once a later save,
/// clear or clear-all for the same file has been queued, so a late save can never
/// resurrect a ticket that was just deliberately cleared.</item>
/// </list>
/// An EMPTY draft deletes its file rather than writing one.
/// </summary>
public sealed class TicketDraftStore(string dir, Func<long> nowMs)
{
    private readonly object _gate = new();

    /// <summary>
    /// Keyed by full file path. Each list holds the generations of per-file operations that are
    /// queued or running, with their tokens. RunAfter's done callback removes each entry.
    /// </summary>
    private readonly Dictionary<string, List<(long Seq, CancellationToken Ct)>> _pending =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Clear-all entries in flight; each one supersedes a save on any file whose generation is
    /// lower.
    /// </summary>
    private readonly List<(long Seq, CancellationToken Ct)> _pendingClearAll = [];

    /// <summary>
    /// Shared by per-file operations and clear-all, so their generations can be compared with each
    /// other.
    /// </summary>
    private long _seq;

    /// <summary>
    /// The last task on the chain. Every new operation awaits it, which serializes all disk access.
    /// </summary>
    private Task _tail = Task.CompletedTask;

    /// <summary>The drafts directory this store writes into.</summary>
    public string Directory { get; } = dir;

    public TicketDraftStore(string dir) : this(dir, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
    {
    }

    /// <summary>Takes the clock from a <see cref="TimeProvider"/>. Units stay
    /// milliseconds — that is the draft's persisted gate (StaleAfterMs).</summary>
    public TicketDraftStore(string dir, TimeProvider time) : this(dir, () => time.GetUtcNow().ToUnixTimeMilliseconds()) { }

    /// <summary>Diagnostic seam: invoked with a stage name before each disk step of a
    /// save. Leave null to trace nothing; an exception the sink throws is ignored.</summary>
    public Action<string>? Trace { get; set; }

    /// <summary>The injected wall clock (ms) — exposed so a caller times against the same
    /// seam the store uses rather than constructing the store a second time.</summary>
    public long NowMs() => nowMs();

    /// <summary>Whether a draft is past the revival window by the store's clock.</summary>
    public bool IsStale(TicketDraft draft) => TicketDrafts.IsStale(draft, nowMs());

    /// <summary>Queues a write of the draft; an empty draft deletes its file instead.</summary>
    public Task SaveAsync(TicketDraft draft, CancellationToken ct = default)
    {
        // A token already canceled returns without queuing, so it takes no generation and cannot
        // supersede an earlier save.
        if (ct.IsCancellationRequested)
        {
            return Task.FromCanceled(ct);
        }

        // Snapshot the lines now, on the caller's thread: the queued write then owns its
        // own copy and the caller is free to keep changing the draft it passed in.
        var snapshot = draft with { Lines = [.. draft.Lines] };
        var file = FileFor(snapshot.OwnerId, snapshot.LocationId);

        Mark("draft-snapshot");

        // The generation lets Persist skip its write once a later save, clear or clear-all for
        // this file is pending.
        return Enqueue(file, gen => Persist(snapshot, file, gen, ct), ct);
    }

    public Task<TicketDraft?> LoadAsync(string ownerId, string locationId,
        CancellationToken ct = default)
    {
        var file = FileFor(ownerId, locationId);

        // Queued through the same chain as saves, so a read never races an in-flight
        // write's File.Move.
        return Enqueue(() => Read(file, ownerId), ct);
    }

    /// <summary>The newest draft for this owner at ANY location, or null. Reads every
    /// draft file in the directory.</summary>
    public Task<TicketDraft?> LatestAsync(string ownerId,
        CancellationToken ct = default) =>
        Enqueue(() =>
        {
            // A directory that was never created means there is no draft, not an error.
            if (!System.IO.Directory.Exists(this.Directory))
            {
                return null;
            }

            // Read also moves an unreadable file aside to .broken here. The "*.json" filter keeps
            // tmp- and .broken files out. Files owned by someone else read as null.
            return System.IO.Directory.EnumerateFiles(this.Directory, "*.json")
                .Select(f => Read(f, ownerId))
                .OfType<TicketDraft>()
                .OrderByDescending(d => d.SavedAtMs)
                .FirstOrDefault();

        }, ct);

    /// <summary>Deletes this owner's draft at this location, after every operation queued
    /// before it.</summary>
    public Task ClearAsync(string ownerId, string locationId, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
        {
            return Task.FromCanceled(ct);
        }

        var file = FileFor(ownerId, locationId);

        // The generation is unused; queuing this operation is what makes earlier saves for the
        // file skip their write.
        return Enqueue(file, _ =>
        {
            TryDelete(file);

            return Task.CompletedTask;
        }, ct);
    }

    /// <summary>SIGN-OUT — every owner's ticket, not one: a draft written while signed
    /// in as the previous person would otherwise surface for the next one on the same
    /// till, and while signed OUT the owner is unknown so per-owner clear cannot be
    /// reached.</summary>
    public Task ClearAllAsync(CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
        {
            return Task.FromCanceled(ct);
        }

        // Supersede every per-file save queued before it: none of them may resurrect
        // what is cleared here.
        lock (_gate)
        {
            var seq = ++_seq;

            _pendingClearAll.Add((seq, ct));

            return Chain(() =>
            {
                if (System.IO.Directory.Exists(this.Directory))
                {
                    // No pattern here, so tmp- and .broken leftovers are deleted along with the
                    // drafts.
                    foreach (var f in System.IO.Directory.EnumerateFiles(this.Directory))
                    {
                        TryDelete(f);
                    }
                }

                return Task.FromResult(true);
            }, ct, () =>
            {
                // Removed only after the clear has run, so saves queued before it keep skipping
                // until then.
                lock (_gate) { _pendingClearAll.RemoveAll(p => p.Seq == seq); }
            });
        }
    }

    /// <summary>Queues a per-file operation on the chain, with a generation tag so a
    /// queued save can tell when a later operation on the same file has superseded
    /// it.</summary>
    private Task Enqueue(string key, Func<long, Task> op, CancellationToken ct)
    {
        long gen;

        lock (_gate)
        {
            // _seq is bumped inside the lock, so generations reach the chain in
            // assignment order.
            gen = ++_seq;

            if (!_pending.TryGetValue(key, out var bucket))
            {
                _pending[key] = bucket = [];
            }

            // The token is kept because a canceled entry stops superseding anything (see
            // Supersedes).
            bucket.Add((gen, ct));

            // Chain locks _gate again. Monitor locks are re-entrant, so taking it while this
            // thread already holds it does not deadlock.
            return Chain(async () =>
            {
                await op(gen).ConfigureAwait(false);

                return true;
            }, ct, () =>
            {
                lock (_gate)
                {
                    if (_pending.TryGetValue(key, out var left))
                    {
                        left.RemoveAll(p => p.Seq == gen);

                        if (left.Count == 0)
                        {
                            _pending.Remove(key);
                        }
                    }
                }
            });
        }
    }

    /// <summary>Reads go through the chain too, so a read never races a save. Reads
    /// mutate nothing, so they carry no generation.</summary>
    private Task<T> Enqueue<T>(Func<T> read, CancellationToken ct) =>
        Chain(() => Task.FromResult(read()), ct, null);

    /// <summary>Appends the operation to the chain's tail under the gate, so operations
    /// run in submission order.</summary>
    private Task<T> Chain<T>(Func<Task<T>> op, CancellationToken ct, Action? done)
    {
        lock (_gate)
        {
            var next = RunAfter(_tail, op, ct, done);

            _tail = next;

            return next;
        }
    }

    /// <summary>Runs the operation once the previous one has finished, whether it
    /// succeeded or not; a canceled token stops the operation before it starts.
    /// <paramref name="done"/> always runs.</summary>
    private static async Task<T> RunAfter<T>(Task prev, Func<Task<T>> op, CancellationToken ct, Action? done)
    {
        try
        {
            try
            {
                // Awaited only for ordering; its exception belongs to its own caller.
                await prev.ConfigureAwait(false);
            }
            catch
            {
                // A failed earlier operation must not stop the chain.
            }

            // If prev has already completed, execution reaches here still inside Chain's lock.
            // Task.Run moves the op and its disk I/O onto a pool thread. The token is checked
            // there, just before the op, so an operation canceled while it waited in the queue
            // throws OperationCanceledException instead of running.
            return await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();

                return op();
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so pending entries never outlive
            // their operation.
            done?.Invoke();
        }
    }

    /// <summary>Whether a later, still-live clear-all or operation on this file was
    /// queued after generation <paramref name="gen"/>.</summary>
    private bool Superseded(string key, long gen)
    {
        lock (_gate)
        {
            // A pending clear-all supersedes saves on every file, not only this one.
            if (_pendingClearAll.Exists(p => Supersedes(p, gen)))
            {
                return true;
            }

            return _pending.TryGetValue(key, out var pending) && pending.Exists(p => Supersedes(p, gen));
        }
    }

    private async Task Persist(TicketDraft draft, string target, long gen, CancellationToken ct)
    {
        // First check: skip before doing any serialization or disk work.
        if (Superseded(target, gen))
        {
            Mark("draft-skip");

            return;
        }

        if (draft.IsEmpty())
        {
            Mark("draft-delete");
            TryDelete(target);

            return;
        }

        Mark("draft-serialize");

        var json = GarvoraJson.Serialize(draft);

        System.IO.Directory.CreateDirectory(this.Directory);

        // The temp file sits in the same directory, so the move is a rename within one volume. It
        // has no .json extension, so a crash that leaves it behind never shows up in LatestAsync.
        var tmp = Path.Combine(this.Directory, $"tmp-{Guid.NewGuid():N}");

        try
        {
            Mark("draft-write");

            await File.WriteAllTextAsync(tmp, json, ct).ConfigureAwait(false);

            // Second check after the await. A clear or save queued while this write ran is already
            // registered, so it wins and the written temp file is discarded.
            if (Superseded(target, gen))
            {
                Mark("draft-skip");
                TryDelete(tmp);

                return;
            }

            Mark("draft-replace");
            File.Move(tmp, target, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The failure is swallowed. The save completes normally and the previous file, if any,
            // stays as it was.
            TryDelete(tmp);
        }
        catch (OperationCanceledException)
        {
            // The temp file is removed, then cancellation still reaches the caller.
            TryDelete(tmp);

            throw;
        }
    }

    /// <summary>Reports a stage to <see cref="Trace"/>; a failing sink must never break
    /// a save.</summary>
    private void Mark(string stage)
    {
        // A local copy, so another thread setting Trace to null between the check and the call
        // cannot cause a null dereference.
        var trace = Trace;

        if (trace is null)
        {
            return;
        }

        try
        {
            trace(stage);
        }
        catch (Exception)
        {
        }
    }

    private string FileFor(string ownerId, string locationId) =>
        Path.Combine(this.Directory, TicketDrafts.FileName(ownerId, locationId));

    private TicketDraft? Read(string file, string ownerId)
    {
        if (!File.Exists(file))
        {
            return null;
        }

        TicketDraft? draft;

        try
        {
            // A file containing the JSON literal null deserializes to null and is treated as
            // unreadable below.
            draft = GarvoraJson.Deserialize<TicketDraft>(File.ReadAllText(file));
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or IOException)
        {
            draft = null;
        }

        if (draft is null)
        {
            // The .broken name replaces .json, so LatestAsync never enumerates it again.
            // Overwriting keeps at most one per slot.
            var aside = Path.Combine(this.Directory, Path.GetFileNameWithoutExtension(file) + ".broken");

            try
            {
                File.Move(file, aside, true);
            }
            catch (IOException)
            {
                // If moving it aside fails, deleting it keeps a failing file from being re-read on
                // every load.
                TryDelete(file);
            }

            return null;
        }

        // Sanitize maps distinct ids such as "a.b" and "a_b" to the same file name, so the stored
        // owner is checked. The comparison is ordinal and case-sensitive.
        return draft.OwnerId == ownerId ? draft : null;
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A canceled later operation never runs, so it must not make an earlier save skip.
    /// </summary>
    internal static bool Supersedes((long Seq, CancellationToken Ct) p, long gen) =>
        p.Seq > gen && !p.Ct.IsCancellationRequested;
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Garvora.Sync.Autonomy;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>§3.8: the user's own intents cross from this node's (encrypted)
/// journal to the LAN <b>automatically</b>, with no "Sync LAN now" gesture.
///
/// A published <see cref="LanEntry.State"/> is one of {open, applied, rejected}:
/// the cloud's <see cref="CommandState"/> collapses onto those three, and every
/// other local recency stays on this node.
///
/// The bridge publishes only entries whose own scope is this location. The
/// journal is the durable arbiter, not this in-memory set:
/// <see cref="SyncAsync"/> re-reads the journal and re-offers every entry it
/// still holds open each time, so a crash after the journal write but before
/// publication is healed by the next sync. <see cref="SettleFromPointAsync"/>
/// retires applied entries through the journal's settle path and schedules a
/// retry for verified native orders.</summary>
public sealed class LanJournalBridge(CommandJournal journal, LanNode node,
    string origin, string locationId, Action? wake = null)
{
    private readonly object _lock = new();
    private readonly HashSet<string> _confirming = new(StringComparer.Ordinal);
    private readonly HashSet<string> _mismatched = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LanEntryState> _published = new(StringComparer.Ordinal);
    // One sync's (journal read → Node.Publish) window as a unit: a concurrent
    // sync's snapshot, computed before another one retired those claims, would
    // otherwise retract an order back to open on every LAN peer.
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    // The node's wipe generation this bridge's dedupe map belongs to.
    private int _publishedGeneration;
    // One walk remembers what it saw so the next may prove the membership did
    // not change before skipping the owner-ledger enumeration.
    private HashSet<string>? _lastPresent;
    // The scope of each operation this walk attributed, for the walk after: an
    // owner-journal head whose seq is unchanged and whose scope is another
    // site's cannot be this site's, so it need not be decrypted to refuse it.
    private readonly Dictionary<string, (long Seq, string? Location)> _locationOf = new(StringComparer.Ordinal);

    internal int KnownLocations => _locationOf.Count;

    /// <summary>Heads fetched and decrypted per page, so journal size and entry
    /// size cannot compound into one allocation.</summary>
    internal const int HeadPageSize = 256;

    public CommandJournal Journal { get; } = journal;
    public LanNode Node { get; } = node;
    public string Origin { get; } = origin;
    public string LocationId { get; } = locationId;

    /// <summary>Operations whose locally held envelope differs from the one a
    /// peer reported applied; they are never confirmed from that report.</summary>
    public IReadOnlySet<string> Mismatched
    {
        // Callers get a copy, so they can enumerate it without holding the lock.
        get { lock (_lock) return _mismatched.ToHashSet(StringComparer.Ordinal); }
    }

    /// <summary>Re-read the journal and republish every entry this node holds
    /// open. Cheap for an empty journal; bounded by the open commands for a
    /// real one. Safe to call whenever the LAN is possibly open.</summary>
    public async Task SyncAsync()
    {
        await _syncGate.WaitAsync().ConfigureAwait(false);
        try { await SyncOnceAsync().ConfigureAwait(false); }
        finally { _syncGate.Release(); }
    }

    private async Task SyncOnceAsync()
    {
        // A wiped node is a blank publisher: the per-entry dedupe map is about
        // what the node held before, so it starts over with the new generation.
        if (Node.WipeGeneration != _publishedGeneration)
        {
            // The dedupe state refers to ledger contents the wipe removed, so keeping it would
            // suppress republishing to a blank node.
            _published.Clear();
            _lastPresent = null;
            _publishedGeneration = Node.WipeGeneration;
        }
        // The set is presized to last walk's membership, with at least 16.
        var present = new HashSet<string>(
            Math.Max(16, _lastPresent?.Count ?? 0), StringComparer.Ordinal);
        var bodies = new List<(CommandRecord Body, string? Location)>();
        try
        {
            // Each owner journal is visited one bounded page at a time; a head
            // that needs no body (see NeedsBody) arrives without one.
            await Journal.ForEachAccountHeadAsync(HeadPageSize, NeedsBody, page =>
            {
                foreach (var (row, principal, opened) in page)
                {
                    // Every head counts as present, including those fetched without a body, so
                    // membership checks cover skipped heads too.
                    present.Add(row.OperationId);
                    // A head skipped by NeedsBody keeps its earlier _locationOf record.
                    if (opened is null) continue;
                    // A quarantined row has no trusted scope: it is neither
                    // attributable nor publishable.
                    var location = opened.IsQuarantined ? null : ScopeLocation(opened);
                    // The seq is recorded with the scope so the next walk can trust the cached
                    // location only while the head is unchanged.
                    _locationOf[opened.OperationId] = (opened.Seq, location);
                    bodies.Add((opened, location));
                }
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // An unreadable/corrupt journal must not take sync down as a whole:
            // keep serving what this node already holds rather than block on one poisoned page.
            return;
        }

        // This node's own scope only: unattributable operations (a record with no
        // scope, or another site's) are omitted, never guessed at.
        // The redaction boundary is decided from the operation kind and route.
        var entries = new List<LanEntry>();
        // Shares wait until the snapshot is installed, so PII never goes out ahead of the redacted
        // entry it belongs to.
        var pendingShares = new List<(string Kind, string EntityId, JsonObject Body, string OpId)>();
        // Erasures also wait for the publish, so local PII is not removed while the snapshot may
        // still fail.
        var terminalErase = new List<(string Domain, string EntityId)>();
        foreach (var (body, location) in bodies)
        {
            if (body.IsQuarantined || location != LocationId) continue; // no publication of a partial or foreign row.
            var state = EntryState(body.State);
            // Skip an entry already published at the same or a higher rank. For example, one
            // published open is sent again only once it turns applied or rejected.
            if (_published.TryGetValue(body.OperationId, out var was)
                && LanEntryStates.Rank(state) <= LanEntryStates.Rank(was))
                continue;

            // PII: a nominated body's sensitive members leave this snapshot and
            // travel separately as a PII share.
            string? publicBody = null;
            var redacted = false;
            // With no PII domain, the body is published unchanged and nothing is erased.
            var piiDomain = LanPii.DomainFor(body.Type, body.Route);
            // The per-domain entity id comes straight from this body's own JSON,
            // parsed once here.
            if (piiDomain != null)
            {
                var doc = LanJson.Parse(body.PayloadJson);
                if (doc != null)
                {
                    var split = LanPii.Split(piiDomain, doc);
                    if (split.Redacted)
                    {
                        publicBody = LanJson.Write(split.PublicBody);
                        redacted = true;
                        if (split.PiiData != null)
                        {
                            var kind = LanPii.KindForDomain(piiDomain);
                            var entityId = kind is null ? null : LanPii.EntityIdOf(piiDomain, body.Entity, body.Route, doc);
                            // Without an entity id, the PII stays out of the snapshot and no share
                            // is queued for it.
                            if (entityId is { Length: > 0 })
                                pendingShares.Add((kind!, entityId, split.PiiData, body.OperationId));
                        }
                    }
                    // A terminal order or reservation marks the entity for erasure after the snapshot publishes.
                    var entityId2 = LanPii.EntityIdOf(piiDomain, body.Entity, body.Route, doc);
                    if (entityId2 is { Length: > 0 })
                    {
                        var status = JsonText.Str(doc, "status");
                        // A missing or non-true shipmentPending counts as false.
                        if (piiDomain == "order"
                            && LanPii.IsOrderTerminal(status, LanJson.LanBool(doc, "shipmentPending") == true))
                            terminalErase.Add(("orders", entityId2));
                        else if (piiDomain == "reservation" && LanPii.IsReservationTerminal(status))
                            terminalErase.Add(("reservations", entityId2));
                    }
                }
            }

            // The redacted flag travels with the entry; SettleFromPointAsync ignores redacted
            // entries.
            var entry = LanEntry.Of(body, Origin, LocationId, state, publicBody, redacted);
            // A redacted v2 body must not carry its original envelope onto the LAN.
            if (redacted && Garvora.Sync.Autonomy.V2Wire.LooksLike(body.EnvelopeJson))
                entry = entry with { EnvelopeJson = LanPii.RedactedV2Envelope(body.OperationId) };
            entries.Add(entry);
        }

        // Forget scopes of operations this node no longer enumerates.
        if (_locationOf.Count > present.Count + 1024)
            foreach (var k in _locationOf.Keys.Where(k => !present.Contains(k)).ToList())
                _locationOf.Remove(k);

        // Own open ledger entries missing from the journal vanished without
        // a body this node can read again: republish them once, applied.
        if (_lastPresent is null || _lastPresent.Any(id => !present.Contains(id)))
            foreach (var opId in Node.OpenOwnIds(Origin))
            {
                // An id still in the journal is decided by its body, not the ledger.
                if (present.Contains(opId)) continue; // covered by the body pass
                var e = Node.Entry(opId);
                // Only this origin's still-open entries are closed out, and only from what the
                // node holds.
                if (e is not null && e.Origin == Origin && e.IsOpen)
                    entries.Add(e with { State = LanEntryState.Applied });
            }

        // Nothing to publish still advances _lastPresent, so the ledger pass below runs again only
        // when an id disappears.
        if (entries.Count == 0) { _lastPresent = present; return; }
        // PII shares and erasures follow only a snapshot the node installed; a
        // failed publication leaves everything to the next sync.
        if (!Node.PublishChecked(entries))
            return;
        foreach (var (kind, eid, pii, opId) in pendingShares)
            Node.PublishPiiShare(kind, eid, pii, opId, null);
        foreach (var (domain, eid) in terminalErase)
            Node.PiiStore.EraseEntity(domain, eid);
        // This is set only after a successful publish. A failed one keeps the old membership, so
        // vanished ids are looked for again next sync.
        _lastPresent = present;
        // Remember only what actually published: an entry dropped above (older
        // rank than what this node already holds) must not suppress a republish
        // the other side may yet need.
        foreach (var e in entries)
            if (!_published.TryGetValue(e.OperationId, out var was) || LanEntryStates.Rank(e.State) > LanEntryStates.Rank(was))
                _published[e.OperationId] = e.State;
        // Forget operations this node no longer enumerates.
        if (_published.Count > present.Count + 1024)
            foreach (var k in _published.Keys.Where(k => !present.Contains(k)).ToList())
                _published.Remove(k);
    }

    /// <summary>Does this head need its body? Not when it is quarantined or
    /// already published at the same or a higher rank. Otherwise yes when this
    /// walk never attributed it, its seq changed since, or its last known scope
    /// is this location; a same-seq head scoped to another site is skipped
    /// without a decrypt.</summary>
    private bool NeedsBody(JournalRow head, ActorAccess.Relation relation)
    {
        // Quarantined: durably carried but deliberately unopenable — never
        // decrypted for the LAN, never attributed, never published.
        if (head.IsQuarantined) return false;
        // This is the same rank test as the body pass, applied before decryption, so an unchanged
        // published head costs no decrypt.
        if (_published.TryGetValue(head.OperationId, out var seen)
            && LanEntryStates.Rank(EntryState(head.State)) <= LanEntryStates.Rank(seen))
            return false;
        // A head needs its body when it was never attributed, its seq moved, or it was last seen
        // in this location. A same-seq head from another site is refused from the cached scope.
        return !_locationOf.TryGetValue(head.OperationId, out var known)
            || known.Seq != head.Seq || known.Location == LocationId;
    }

    /// <summary>Core's canonical → LAN mapping. Applied → Applied,
    /// rejected/quarantined → Rejected, everything else → Open.</summary>
    private static LanEntryState EntryState(CommandState state) => state switch
    {
        CommandState.Applied => LanEntryState.Applied,
        CommandState.Rejected => LanEntryState.Rejected,
        _ => LanEntryState.Open,
    };

    /// <summary>Retire this node's own operations that the LAN reports applied.
    /// A native order is verified against the local envelope and scheduled for
    /// an immediate retry (waking the sender once); any other entry settles
    /// through <see cref="CommandJournal.SettleByPointAsync"/>. Returns how many
    /// entries settled.</summary>
    public async Task<int> SettleFromPointAsync(IReadOnlyList<LanEntry>? entries = null)
    {
        var settled = 0;
        var nudged = false;
        foreach (var e in entries ?? AppliedByPoint())
        {
            // Only this origin's applied, unredacted entries are considered. Anything else from
            // the LAN is left alone.
            if (e.Origin != Origin || e.State != LanEntryState.Applied || e.Redacted) continue;
            // Native orders are never settled here and never add to the returned count. They are
            // only scheduled for retry.
            if (LanNativeRpc.IsNative(e.Route))
            {
                if (await ConfirmByCloudAsync(e).ConfigureAwait(false)) nudged = true;
                continue;
            }
            try
            {
                if (await Journal.SettleByPointAsync(e.OperationId).ConfigureAwait(false)) settled++;
            }
            catch (Exception)
            {
            }
        }
        // The sender is woken at most once per call. A throwing callback cannot lose the settled
        // count.
        if (nudged) try { wake?.Invoke(); } catch (Exception) { }
        return settled;
    }

    /// <summary>Applied LAN ids this node published for its own operations AND
    /// whose authoritative body is still open. The body is the arbiter, not the
    /// ledger: retiring by ledger alone could confirm a body that was never
    /// touched.</summary>
    private IReadOnlyList<LanEntry> AppliedByPoint()
    {
        var ids = Node.AppliedOwnIds(Origin);
        // No applied ids means no journal query.
        if (ids.Count == 0) return Array.Empty<LanEntry>();
        IReadOnlySet<string> open;
        // If the journal cannot answer, nothing settles this round. The next call asks again.
        try { open = Journal.StillOpen(ids.ToHashSet(StringComparer.Ordinal)); }
        catch (Exception) { return Array.Empty<LanEntry>(); }
        // Ids the node no longer holds drop out as null. Origin and state are checked again on the
        // entry as read.
        return ids.Where(open.Contains)
            .Select(Node.Entry).OfType<LanEntry>()
            .Where(e => e.Origin == Origin && e.State == LanEntryState.Applied)
            .ToList();
    }

    private async Task<bool> ConfirmByCloudAsync(LanEntry e)
    {
        // This early check only avoids a journal read for an id already claimed. The claim itself
        // is the Add below.
        lock (_lock)
        {
            // Reentrancy guard: an operation is scheduled at most once.
            if (_confirming.Contains(e.OperationId)) return false;
        }
        CommandRecord? r;
        try { r = Journal.Get(e.OperationId); }
        catch (Exception) { return false; }
        // Only a still-pending or uncertain local body may be retried. Settled, rejected and
        // quarantined ones are left as they are.
        if (r is null || r.IsQuarantined || r.State is not (CommandState.Pending or CommandState.Uncertain))
            return false;
        // A peer ledger may carry an operation id this node holds open with
        // different signed intent: verify and, on a mismatch, hold back
        // instead of blindly confirming.
        if (!LanNativeRpc.SameBytes(r.EnvelopeJson, e.EnvelopeJson))
        {
            // A mismatched id is never removed from this set within this bridge.
            lock (_lock) _mismatched.Add(e.OperationId);
            return false;
        }
        lock (_lock)
        {
            // The lock is released during the journal read, so two concurrent callers can both get
            // here; Add lets only one claim the id. Nothing removes a claim, so each operation is
            // retried this way at most once per bridge.
            if (!_confirming.Add(e.OperationId)) return false;
        }
        // A retry that throws still counts as scheduled: the id stays claimed and the sender is
        // still woken.
        try { await Journal.RetryNowAsync(e.OperationId).ConfigureAwait(false); }
        catch (Exception)
        {
        }
        return true;
    }

    /// <summary>The location a command's own scope was written at: the v2
    /// wire location, or the <c>scope.locationId</c> field of any other
    /// envelope. Null when the envelope exposes none.</summary>
    internal static string? ScopeLocation(CommandRecord r)
    {
        // A v2 envelope is read through its wire form; any other is parsed as JSON for
        // scope.locationId.
        if (Autonomy.V2Wire.LooksLike(r.EnvelopeJson))
            return Autonomy.V2Wire.LocationId(r.EnvelopeJson);
        var env = LanJson.Parse(r.EnvelopeJson);
        return JsonText.Str(env?["scope"] as System.Text.Json.Nodes.JsonObject, "locationId");
    }
}

public static class LanEntryStates
{
    /// <summary>The on-disk / wire spelling. Stable: ledgers live across
    /// versions.</summary>
    public static string Wire(this LanEntryState s) => s switch
    {
        LanEntryState.Open => "open",
        LanEntryState.Applied => "applied",
        LanEntryState.Rejected => "rejected",
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>
    /// An unknown or null spelling maps to null rather than throwing, unlike Wire.
    /// </summary>
    public static LanEntryState? FromWire(string? s) => s switch
    {
        "open" => LanEntryState.Open,
        "applied" => LanEntryState.Applied,
        "rejected" => LanEntryState.Rejected,
        _ => null,
    };

    /// <summary>
    /// Open ranks 0 and both terminal states rank 1. An applied entry later reported rejected (1
    /// &lt;= 1) is therefore never republished; only the step from open to a terminal state is.
    /// </summary>
    internal static int Rank(this LanEntryState s) => s == LanEntryState.Open ? 0 : 1;
}

using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>
/// Republishes this node's journal heads on the LAN and settles this node's own commands
/// from what the LAN point reports applied. Native mutations are confirmed against the
/// node's own journal instead of being settled from the wire.
/// </summary>
public sealed class LanJournalBridge(CommandJournal journal, LanNode node, string origin,
    string locationId, Action? wake = null)
{
    /// <summary>Wakes the owner once a confirmation moved a live settlement.</summary>
    private Action? act = wake;
    private readonly object _lock = new();
    private readonly HashSet<string> _confirming = new(StringComparer.Ordinal);
    private readonly HashSet<string> _mismatched = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LanEntryState> _published = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    private int _publishedGeneration;
    private HashSet<string>? _lastPresent;

    /// <summary>Operation id → (seq, location id). The location id is null for a
    /// quarantined row.</summary>
    private readonly Dictionary<string, (long Seq, string? Location)> _locationOf = new(StringComparer.Ordinal);

    public CommandJournal Journal { get; } = journal;

    public LanNode Node { get; } = node;

    public string Origin { get; } = origin;

    public string LocationId { get; } = locationId;

    /// <summary>Operation ids whose journal envelope differed from the announced one.</summary>
    public IReadOnlySet<string> Mismatched
    {
        get
        {
            // A copy is returned, so callers can enumerate it while confirmations continue.
            lock (_lock) return _mismatched.ToHashSet(StringComparer.Ordinal);
        }
    }

    /// <summary>Number of remembered operation locations.</summary>
    internal int KnownLocations => _locationOf.Count;

    /// <summary>Journal rows examined per page. Only the rows that need a body get one.</summary>
    internal const int HeadPageSize = 256;

    /// <summary>
    /// Whether a head's body must be lifted: never for a quarantined row or for one already
    /// published at the same or a higher rank; otherwise when its id is not remembered, its
    /// seq changed, or it belongs to this location.
    /// </summary>
    private bool NeedsBody(JournalRow head, ActorAccess.Relation relation)
    {
        if (head.IsQuarantined) return false;
        // Rank is 0 for Open and 1 for Applied or Rejected. A row moving between Applied and
        // Rejected is therefore not lifted again.
        if (_published.TryGetValue(head.OperationId, out var served)
            && EntryState(head.State).Rank() <= served.Rank()) return false;
        // Rows of this location are always lifted, so a state change is not missed. Other rows are
        // skipped while their remembered seq is unchanged.
        return !_locationOf.TryGetValue(head.OperationId, out var known)
            || known.Seq != head.Seq
            || known.Location == LocationId;
    }

    /// <summary>
    /// Every other state, including Uncertain, is announced as Open.
    /// </summary>
    private static LanEntryState EntryState(CommandState state) => state switch
    {
        CommandState.Applied => LanEntryState.Applied,
        CommandState.Rejected or CommandState.RejectedAmbiguous => LanEntryState.Rejected,
        _ => LanEntryState.Open,
    };

    /// <summary>
    /// Settles this node's own commands that the LAN point reports applied and returns how
    /// many the journal settled. Native ones are confirmed by identity instead; if any was
    /// confirmed, the owner is woken.
    /// </summary>
    public async Task<int> SettleFromPointAsync(IReadOnlyList<LanEntry>? entries = null)
    {
        var settled = 0;
        var nudged = false;
        foreach (var e in entries ?? AppliedByPoint())
        {
            // This filter applies to entries passed in by the caller as well.
            if (e.Origin != Origin || e.State != LanEntryState.Applied) continue;
            if (LanNativeRpc.IsNative(e.Route))
            {
                // A native mutation is confirmed against this node's own journal, never
                // settled from the wire.
                if (await ConfirmByCloudAsync(e).ConfigureAwait(false)) nudged = true;
                continue;
            }
            try
            {
                if (await Journal.SettleByPointAsync(e.OperationId).ConfigureAwait(false))
                    settled++;
            }
            catch (Exception)
            {
                // Next turn retries.
            }
        }
        // A throwing wake is ignored, so the settled count is still returned.
        if (nudged) try { act?.Invoke(); } catch (Exception) { }
        return settled;
    }

    /// <summary>
    /// This node's own entries the LAN reports applied, limited to ids the journal still
    /// holds open.
    /// </summary>
    private IReadOnlyList<LanEntry> AppliedByPoint()
    {
        IReadOnlyList<string> applied = Node.AppliedOwnIds(Origin);
        // An empty list skips the journal call.
        if (applied.Count == 0) return Array.Empty<LanEntry>();
        IReadOnlySet<string> open;
        // A journal failure yields nothing, and the next turn tries again.
        try { open = Journal.StillOpen(applied.ToHashSet(StringComparer.Ordinal)); }
        catch (Exception) { return Array.Empty<LanEntry>(); }
        // Node.Entry may return null for an id, and OfType drops those. The origin and state are
        // checked again on the fetched entry.
        return applied.Where(open.Contains).Select(Node.Entry).OfType<LanEntry>()
            .Where(e => e.Origin == Origin && e.State == LanEntryState.Applied).ToList();
    }

    /// <summary>
    /// Identity confirmation for a native mutation: true when this node's journal holds the
    /// operation Open or Uncertain with the same envelope bytes and its retry was requested.
    /// Each operation is confirmed at most once.
    /// </summary>
    private async Task<bool> ConfirmByCloudAsync(LanEntry e)
    {
        // The id is checked here to skip the journal read, but it is only added after the bytes
        // match, so a mismatch never blocks a later matching entry. The second check under the
        // lock keeps a concurrent caller from confirming twice.
        lock (_lock) if (_confirming.Contains(e.OperationId)) return false;
        CommandRecord? row;
        try { row = Journal.Get(e.OperationId); }
        catch (Exception) { return false; }
        if (row is null || row.IsQuarantined || row.State is not (CommandState.Open or CommandState.Uncertain)) return false;
        if (!LanNativeRpc.SameBytes(row.EnvelopeJson, e.EnvelopeJson))
        {
            // Same id, different envelope bytes: remembered as a mismatch.
            lock (_lock) _mismatched.Add(e.OperationId);
            return false;
        }
        lock (_lock) if (!_confirming.Add(e.OperationId)) return false;
        try { await Journal.RetryNowAsync(e.OperationId).ConfigureAwait(false); }
        catch (Exception)
        {
        }
        return true;
    }

    /// <summary>Which location runs this committed row.</summary>
    internal static string? ScopeLocation(CommandRecord r)
        => Autonomy.V2Wire.LooksLike(r.EnvelopeJson)
            ? Autonomy.V2Wire.LocationId(r.EnvelopeJson)
            : JsonText.Str(LanJson.Parse(r.EnvelopeJson)?["scope"] as JsonObject, "locationId");

    public async Task SyncAsync()
    {
        // Only one sync runs at a time. _published, _locationOf and _lastPresent are changed only
        // inside this gate.
        await _syncGate.WaitAsync().ConfigureAwait(false);
        try { await SyncOnceAsync().ConfigureAwait(false); }
        finally { _syncGate.Release(); }
    }

    private async Task SyncOnceAsync()
    {
        // A node wipe forgets what was published, so every entry is republished.
        if (Node.WipeGeneration != _publishedGeneration)
        {
            _published.Clear();
            _lastPresent = null;
            _publishedGeneration = Node.WipeGeneration;
        }
        // The capacity is sized from the last sync's head count, with a minimum of 16.
        var present = new HashSet<string>(Math.Max(16, _lastPresent?.Count ?? 0), StringComparer.Ordinal);
        var bodies = new List<(CommandRecord Record, string? Location)>();
        try
        {
            await Journal.ForEachAccountHeadAsync(HeadPageSize,
                NeedsBody,
                page =>
                {
                    foreach (var (head, _, record) in page)
                    {
                        present.Add(head.OperationId);
                        if (record is null) continue;
                        var location = record.IsQuarantined ? null : ScopeLocation(record);
                        _locationOf[record.OperationId] = (record.Seq, location);
                        bodies.Add((record, location));
                    }
                }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Retried on the next sync.
            return;
        }
        var entries = new List<LanEntry>();
        foreach (var (r, location) in bodies)
        {
            // Quarantined rows carry a null location, so they fail this test along with rows
            // scoped to other locations.
            if (r.IsQuarantined || location != LocationId) continue;
            var state = EntryState(r.State);
            // An entry already published at the same or a higher rank is not announced again.
            if (_published.TryGetValue(r.OperationId, out var served)
                && state.Rank() <= served.Rank()) continue;
            entries.Add(LanEntry.Of(r, Origin, LocationId, state));
        }
        // Drop identities whose rows left the account, so the map stays bounded.
        if (_locationOf.Count > present.Count + 1024)
            foreach (var k in _locationOf.Keys.Where(k => !present.Contains(k)).ToList()) _locationOf.Remove(k);
        // An own Open entry whose head has left the account is announced as applied.
        if (_lastPresent is null || _lastPresent.Any(op => !present.Contains(op)))
            foreach (var op in Node.OpenOwnIds(Origin))
            {
                if (present.Contains(op)) continue;
                var entry = Node.Entry(op);
                if (entry is null || entry.Origin != Origin || !entry.IsOpen) continue;
                entries.Add(entry with { State = LanEntryState.Applied });
            }
        // With nothing to announce, the current heads become the baseline at once.
        if (entries.Count == 0) { _lastPresent = present; return; }
        // A refused publish leaves _lastPresent unchanged, so the departed-head scan runs again on
        // the next sync.
        if (!Node.PublishChecked(entries)) return; // refused: retried on the next sync
        _lastPresent = present;
        // Only a higher rank is stored, so a settled state is never overwritten by Open.
        foreach (var e in entries)
            if (!_published.TryGetValue(e.OperationId, out var prior) || e.State.Rank() > prior.Rank())
                _published[e.OperationId] = e.State;
        if (_published.Count > present.Count + 1024)
            foreach (var k in _published.Keys.Where(k => !present.Contains(k)).ToList()) _published.Remove(k);
    }
}

/// <summary>The LAN announcement's wire form of a committed state.</summary>
public static class LanEntryStates
{
    public static string Wire(this LanEntryState s) => s switch
    {
        LanEntryState.Open => "open",
        LanEntryState.Applied => "applied",
        LanEntryState.Rejected => "rejected",
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>
    /// A null or unknown string gives null instead of throwing.
    /// </summary>
    public static LanEntryState? FromWire(string? s) => s switch
    {
        "open" => LanEntryState.Open,
        "applied" => LanEntryState.Applied,
        "rejected" => LanEntryState.Rejected,
        _ => null,
    };

    /// <summary>Open never outranks a settled entry for the same identity.</summary>
    internal static int Rank(this LanEntryState s) => s == LanEntryState.Open ? 0 : 1;
}

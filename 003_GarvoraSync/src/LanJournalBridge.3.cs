using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Sync;

/// <summary>
/// Ties the LAN node to the cloud command journal, in both directions.
///
/// <para>Outbound, each sync publishes the state of this location's journal commands to
/// the mesh, but only when a state is new or has advanced. When the journal no longer
/// holds an operation that the mesh still sees open from this origin, that operation is
/// published as applied.</para>
///
/// <para><b>Guarded acceptance, not a state copy.</b> Inbound, a peer's <c>applied</c> for
/// one of this origin's operations settles the journal by point. A native operation is
/// confirmed only while the journal still holds an open command (pending or uncertain)
/// whose operation id AND exact persisted bytes both match. Equal ids with a rebuilt
/// envelope do not confirm, and the disagreement is reported.</para>
///
/// <para>A native confirmation calls back through the <c>wake</c> delegate the host
/// supplied (a callback, not an event).</para>
///
/// <para>Bytes are compared, never re-serialized; quarantined records never confirm.</para>
/// </summary>
public sealed class LanJournalBridge
{
    private readonly Action? _wake;
    private readonly object _lock = new();
    private readonly HashSet<string> _confirming = new(StringComparer.Ordinal);
    private readonly HashSet<string> _mismatched = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LanEntryState> _published = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    private int _publishedGeneration;
    private HashSet<string>? _lastPresent;

    public LanJournalBridge(CommandJournal journal, LanNode node, string origin, string locationId,
        Action? wake = null)
    {
        _wake = wake;
        Journal = journal; Node = node; Origin = origin; LocationId = locationId;
    }

    public CommandJournal Journal { get; }
    public LanNode Node { get; }
    public string Origin { get; }
    public string LocationId { get; }

    /// <summary>
    /// Operations a peer reported applied that are open here in different bytes.
    /// Never confirmed, never substituted; report-only.
    /// </summary>
    public IReadOnlySet<string> Mismatched
    {
        get { lock (_lock) return _mismatched.ToHashSet(StringComparer.Ordinal); }
    }

    public async Task SyncAsync()
    {
        // Sync passes are serialized so two callers never read or update the published map and
        // last-present snapshot at the same time.
        await _syncGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await SyncOnceAsync().ConfigureAwait(false);
        }
        finally { _syncGate.Release(); }
    }

    private async Task SyncOnceAsync()
    {
        IReadOnlyList<CommandRecord> records;
        try
        {
            records = await Journal.AccountRecordsAsync().ConfigureAwait(false);
        }
        catch (Exception) { return; }

        // A wiped node has forgotten everything it was told: publish it all again.
        if (Node.WipeGeneration != _publishedGeneration)
        {
            _published.Clear();
            _lastPresent = null;
            _publishedGeneration = Node.WipeGeneration;
        }

        var present = new HashSet<string>(records.Count, StringComparer.Ordinal);
        var batch = new List<LanEntry>();
        foreach (var record in records)
        {
            present.Add(record.OperationId);
            // Every journal id counts as present, even quarantined or other-location records, so
            // they are never swept as vanished below.
            if (record.IsQuarantined || ScopeLocation(record) != LocationId) continue;
            var state = record.State switch
            {
                CommandState.Applied => LanEntryState.Applied,
                CommandState.Rejected or CommandState.Failed => LanEntryState.Rejected,
                _ => LanEntryState.Open,
            };
            // A state is republished only when it is unknown or climbs from open to terminal; a
            // terminal state never moves back to open.
            if (!_published.TryGetValue(record.OperationId, out var known) || state.Rank() > known.Rank())
                batch.Add(LanEntry.Of(record, Origin, LocationId, state));
        }

        // Operations the journal no longer holds but the mesh still sees open are done.
        if (_lastPresent is null || _lastPresent.Any(op => !present.Contains(op)))
        {
            foreach (var id in Node.OpenOwnIds(Origin))
            {
                if (present.Contains(id)) continue;
                var entry = Node.Entry(id);
                // The node entry is re-checked because its origin and open state must hold at
                // publish time, not just when the id list was taken.
                if (entry is not null && entry.Origin == Origin && entry.IsOpen)
                    batch.Add(entry with { State = LanEntryState.Applied });
            }
        }

        if (batch.Count == 0)
        {
            _lastPresent = present;
            return;
        }
        // If the publish is refused, neither the snapshot nor the published map advances, so the
        // same batch is rebuilt on the next pass.
        if (!Node.PublishChecked(batch)) return;
        _lastPresent = present;

        foreach (var entry in batch)
        {
            if (!_published.TryGetValue(entry.OperationId, out var known) || entry.State.Rank() > known.Rank())
                _published[entry.OperationId] = entry.State;
        }
        // Entries for ids gone from the journal are pruned only once they exceed the live count by
        // 1024, e.g. 50 present records allow 1074 before a prune.
        if (_published.Count > present.Count + 1024)
        {
            foreach (var stale in _published.Keys.Where(key => !present.Contains(key)).ToList())
                _published.Remove(stale);
        }
    }

    public async Task<int> SettleFromPointAsync(IReadOnlyList<LanEntry>? entries = null)
    {
        var settled = 0;
        var nudged = false;
        foreach (var entry in entries ?? AppliedByPoint())
        {
            // Only this origin's applied entries settle anything; open or rejected reports from
            // peers are ignored here.
            if (entry.Origin != Origin || entry.State != LanEntryState.Applied) continue;
            if (LanNativeRpc.IsNative(entry.Route))
            {
                if (await ConfirmByCloudAsync(entry).ConfigureAwait(false))
                    nudged = true;
            }
            else
            {
                try
                {
                    // Non-native routes settle by operation id alone; a thrown error skips that
                    // entry and the rest still run.
                    if (await Journal.SettleByPointAsync(entry.OperationId).ConfigureAwait(false))
                        settled++;
                }
                catch (Exception) { }
            }
        }
        // The wake callback fires at most once per call, however many native confirmations
        // happened, and its exceptions are swallowed.
        if (nudged)
        {
            try { _wake?.Invoke(); }
            catch (Exception) { }
        }
        return settled;
    }

    private IReadOnlyList<LanEntry> AppliedByPoint()
    {
        var applied = Node.AppliedOwnIds(Origin);
        if (applied.Count == 0) return Array.Empty<LanEntry>();
        IReadOnlySet<string> open;
        try
        {
            // Only ids the journal still holds open are returned, so already settled commands are
            // not reprocessed.
            open = Journal.StillOpen(applied.ToHashSet(StringComparer.Ordinal));
        }
        catch (Exception) { return Array.Empty<LanEntry>(); }
        return applied.Where(open.Contains).Select(Node.Entry).OfType<LanEntry>()
            .Where(e => e.Origin == Origin && e.State == LanEntryState.Applied)
            .ToList();
    }

    private async Task<bool> ConfirmByCloudAsync(LanEntry entry)
    {
        lock (_lock)
        {
            // This early check avoids a journal read for an operation already being confirmed; the
            // later add is what actually claims it.
            if (_confirming.Contains(entry.OperationId)) return false;
        }
        CommandRecord? record;
        try
        {
            record = Journal.Get(entry.OperationId);
        }
        catch (Exception) { return false; }
        // Only pending or uncertain, non-quarantined commands can be confirmed; anything else
        // yields false without recording a mismatch.
        if (record is null || record.IsQuarantined
            || record.State is not (CommandState.Pending or CommandState.Uncertain))
            return false;
        // Equal ids with different stored bytes are recorded as mismatched and never confirmed.
        if (!LanNativeRpc.SameBytes(record.EnvelopeJson, entry.EnvelopeJson))
        {
            lock (_lock) _mismatched.Add(entry.OperationId);
            return false;
        }
        lock (_lock)
        {
            // Add rather than Contains, so concurrent callers passing the first check cannot both
            // retry the same operation.
            if (!_confirming.Add(entry.OperationId)) return false;
        }
        try
        {
            await Journal.RetryNowAsync(entry.OperationId).ConfigureAwait(false);
        }
        catch (Exception) { }
        // Returns true even if the retry threw, since the id is already claimed in the confirming
        // set.
        return true;
    }

    internal static string? ScopeLocation(CommandRecord record)
    {
        // Non-V2 envelopes are read as JSON with the location under scope.locationId; a missing
        // scope gives null, which never matches a location.
        if (!Autonomy.V2Wire.LooksLike(record.EnvelopeJson))
            return JsonText.Str(LanJson.Parse(record.EnvelopeJson)?["scope"] as JsonObject, "locationId");
        return Autonomy.V2Wire.LocationId(record.EnvelopeJson);
    }
}

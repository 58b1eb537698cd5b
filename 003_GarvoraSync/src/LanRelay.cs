/*
 * Re-serves, from the leader only, open LAN entries whose origins are not directly connected,
 * sending each through the command transport and publishing the settled state back to the node.
 * RelayOrphansAsync checks the role and a single-pass flag, then PassAsync pages through open
 * entries, holds back those with open or rejected dependencies, and sends the rest. Two maps
 * shared under one lock persist across passes: operations with an unresolved delivery, which get a
 * receipt read before any resend, and candidate-to-Remote ids that Settle records for later
 * dependents. A network loss or refused authorization ends a pass early with StoppedOffline set.
 */
namespace Garvora.Sync;

/// <summary>
/// The mini-hub: the leader re-serves entries it heard over the LAN onto
/// routes the <i>Remote</i> reaches.
/// </summary>
public sealed class LanRelay {
    private readonly LanNode _node;
    private readonly ICommandTransport _transport;
    private readonly string _selfOrigin;
    private readonly Func<string, bool> _routeFilter;
    private readonly object _lock = new();
    // Operations whose delivery outcome is unresolved.
    private readonly HashSet<string> _unsure = new(StringComparer.Ordinal);
    // Candidate id → the Remote's id, so a dependent names its dependency
    // the way the Remote knows it.
    private readonly Dictionary<string, string> _ids = new(StringComparer.Ordinal);
    /// <summary>
    /// 0 when idle, 1 while a pass runs; only the CompareExchange in RelayOrphansAsync sets it to
    /// 1.
    /// </summary>
    private int _running;

    public LanRelay(
        LanNode node,
        ICommandTransport transport,
        string selfOrigin,
        Func<string, bool>? routeFilter = null)
    {
        _node = node;
        _transport = transport;
        _selfOrigin = selfOrigin;
        // Default: only order signals relay.
        _routeFilter = routeFilter ?? (r => r.StartsWith("order-signal:", StringComparison.Ordinal));
    }

    /// <summary>
    /// One relay pass: re-serve the open entries of origins that are not
    /// connected to this leader directly. Runs only on the leader, and
    /// only one pass at a time.
    /// </summary>
    public async Task<Report> RelayOrphansAsync(
        IReadOnlySet<string> connected,
        CancellationToken ct = default)
    {
        // A node that is not the leader gets an all-zero report and sends nothing.
        if (_node.Status().Role != LanRole.Leader) return new Report();
        // Atomically swaps 0 for 1; a concurrent caller sees 1 and returns an empty report instead
        // of waiting for the running pass.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return new Report();
        try { return await PassAsync(connected, ct).ConfigureAwait(false); }
        finally { Volatile.Write(ref _running, 0); }
    }

    private async Task<Report> PassAsync(IReadOnlySet<string> connected, CancellationToken ct)
    {
        int applied = 0, rejected = 0, waiting = 0;
        // States settled during this pass, consulted before the node so that a dependent later in
        // the same pass sees its dependency's new state.
        var decided = new Dictionary<string, LanEntryState>(StringComparer.Ordinal);

        // The pass's own view of a dependency: what it decided, else the node's state.
        LanEntryState? ViewState(string d) =>
            decided.TryGetValue(d, out var l) ? l : _node.StateOf(d);

        // Paging cursor of (creation time, ordinal), starting below any creation time so the first
        // page begins at the start.
        long afterCreated = long.MinValue, afterOrd = 0;

        while (true)
        {
            var page = _node.OpenOthersPage(_selfOrigin, afterCreated, afterOrd, 256);
            if (page.Count == 0) break;
            // The cursor comes from the last unfiltered item, so skipped entries still advance
            // paging and are not fetched again this pass.
            afterCreated = page[^1].Item2.CreatedAtMs;
            afterOrd = page[^1].Item1;

            // Bridge-only entries, entries from connected origins and routes the filter refuses
            // are dropped; the rest are served by creation time, then origin, then sequence.
            var serve = page
                .Select(x => x.Item2)
                .Where(e =>
                    !e.BridgeOnly &&
                    !connected.Contains(e.Origin) &&
                    _routeFilter(e.Route))
                .OrderBy(e => e.CreatedAtMs)
                .ThenBy(e => e.Origin, StringComparer.Ordinal)
                .ThenBy(e => e.Seq)
                .ToList();

            foreach (var e in serve)
            {
                // A rejected dependency cannot drain; an open one may drain later.
                if (e.Deps.Any(d => ViewState(d) == LanEntryState.Rejected)) { waiting++; continue; }
                // A dependency whose state is unknown (null) blocks nothing, so the entry is sent.
                if (e.Deps.Any(d => ViewState(d) == LanEntryState.Open)) { waiting++; continue; }

                Dictionary<string, string> idMap;
                bool unsure;
                lock (_lock)
                {
                    // Dependencies the Remote has not yet mapped are simply absent from idMap.
                    idMap = e.Deps.Where(_ids.ContainsKey)
                                  .ToDictionary(d => d, d => _ids[d], StringComparer.Ordinal);
                    unsure = _unsure.Contains(e.OperationId);
                }
                var outgoing = new OutgoingCommand(e.ToRecord(), idMap);
                // Unsure re-sends first read the receipt: found settles,
                // not-found resends, a network failure or a refused
                // authorization stops the pass.
                if (unsure)
                {
                    ReceiptRead outcome;
                    try { outcome = await _transport.ReadReceiptAsync(outgoing, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { return new Report(applied, rejected, waiting); }
                    catch (Exception ex) { outcome = new ReceiptRead.Failed(ex.Message, Network: false); }
                    if (outcome is ReceiptRead.Found f)
                    {
                        var st = Settle(e, f.Outcome);
                        // A receipt whose outcome settles nothing keeps the entry unsure and
                        // waiting, and no resend is made.
                        if (st is not null) { decided[e.OperationId] = st.Value; if (st == LanEntryState.Applied) applied++; else rejected++; }
                        else waiting++;
                        continue;
                    }
                    // Not found clears the unsure mark and falls through to a fresh send below.
                    if (outcome is ReceiptRead.NotFound) { lock (_lock) _unsure.Remove(e.OperationId); }
                    else if (outcome is ReceiptRead.Failed { Network: true })
                        return new Report(applied, rejected, waiting + 1, StoppedOffline: true);
                    else if (outcome is ReceiptRead.Failed) { waiting++; continue; }
                    else if (outcome is ReceiptRead.Unauthorized) return new Report(applied, rejected, waiting + 1, StoppedOffline: true);
                }
                SendResult sendResult;
                try { sendResult = await _transport.SendAsync(outgoing, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return new Report(applied, rejected, waiting); }
                catch (Exception ex) { sendResult = new SendResult.Lost(ex.Message); }
                switch (sendResult)
                {
                    case SendResult.Answered a:
                    {
                        var st = Settle(e, a.Outcome);
                        if (st is not null)
                        {
                            decided[e.OperationId] = st.Value;
                            if (st == LanEntryState.Applied) applied++;
                            else rejected++;
                        }
                        // An answer that settles nothing leaves the outcome unsure.
                        else
                        {
                            lock (_lock) _unsure.Add(e.OperationId);
                            waiting++;
                        }
                        break;
                    }
                    case SendResult.NotDelivered:
                        // The +1 counts the current entry, which stays open for a later pass.
                        return new Report(applied, rejected, waiting + 1, StoppedOffline: true);
                    case SendResult.Lost or SendResult.Retryable:
                        lock (_lock) _unsure.Add(e.OperationId);
                        waiting++;
                        break;
                    case SendResult.Unauthorized:
                        return new Report(applied, rejected, waiting + 1, StoppedOffline: true);
                    default: waiting++; break;
                }
            }

            // A page shorter than the 256 requested means no more entries; a full page loops for
            // the next one.
            if (page.Count < 256) break;
        }
        return new Report(applied, rejected, waiting);
    }

    /// <summary>
    /// Maps a server outcome to Applied or Rejected (conflicts count as rejected); any other
    /// outcome returns null and leaves the unsure mark and node state untouched.
    /// </summary>
    private LanEntryState? Settle(LanEntry e, ServerOutcome o)
    {
        LanEntryState st;
        switch (o)
        {
            case ServerOutcome.Applied a:
                // Records each candidate's Remote id; a repeated candidate overwrites its earlier
                // mapping.
                lock (_lock) foreach (var (candidate, root) in a.IdMap) _ids[candidate] = root;
                st = LanEntryState.Applied;
                break;
            case ServerOutcome.Rejected or ServerOutcome.Conflict:
                st = LanEntryState.Rejected;
                break;
            default:
                return null;
        }
        lock (_lock) _unsure.Remove(e.OperationId);
        // Publishing the settled copy is what takes the entry out of the open state for later
        // passes.
        _node.Publish(new LanIntent<LanEntry>(e with { State = st }));
        return st;
    }

    /// <summary>
    /// Counts for one pass; a skipped pass (not leader, or already running) reports all zeros.
    /// </summary>
    public sealed record Report(int Applied = 0, int Rejected = 0, int Waiting = 0, bool StoppedOffline = false);
}

using System.Text.Json.Nodes;

namespace Garvora.Tsd.Cells;

/// <summary>
/// Cell-by-cell count controller: runs the <see cref="CellCount"/> model over a
/// <see cref="Garvora.Tsd.Stocktake.StocktakeController"/> session. It keeps the scope cells and the start
/// stock in the session meta (<see cref="Kind"/>), rebinds to an existing session, and recomputes row state
/// after every scan / count / close / reopen.
/// </summary>
public sealed class CellCountController
{
    public const string Kind = "stocktake";

    private readonly TsdSessionClient.Who _who;
    private readonly TsdSessionClient _sessions;
    private readonly CellsStore _store;
    private readonly Func<long> _clock;
    private readonly Func<string> _newId;
    private readonly object _lock = new();
    private CellCountState _state = new();

    public event Action<CellCountState>? Changed;
    public CellCountState State { get { lock (_lock) return _state; } }
    public Garvora.Tsd.Stocktake.StocktakeController Stocktake { get; }

    public CellCountController(TsdSessionClient.Who who, TsdSessionClient sessions,
        Garvora.Tsd.Stocktake.StocktakeController stocktake, CellsStore store,
        Func<long>? clock = null, Func<string>? newId = null)
    {
        _who = who;
        _sessions = sessions;
        Stocktake = stocktake;
        _store = store;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _newId = newId ?? (() => Garvora.Sync.Uuid7.Generate(_clock()));
    }

    private void Update(Func<CellCountState, CellCountState> fn)
    {
        CellCountState st;
        // The new state is swapped in under the lock but Changed is raised outside it, so handlers
        // may read State or call back in without deadlocking; an fn that returns the same instance
        // raises nothing.
        lock (_lock) { st = fn(_state); if (ReferenceEquals(st, _state)) return; _state = st; }
        Changed?.Invoke(st);
    }

    /// <summary>Start a count over <paramref name="cells"/> (ordered by the view), storing the scope and
    /// the start stock snapshot in the session meta.</summary>
    public async Task<string> StartAsync(IReadOnlyList<string> cells, CellsView view, bool? blind)
    {
        var ordered = CellCount.Ordered(cells, view);
        var now = _clock();
        // The session is created before the meta is written, so the id keys the stored scope and
        // start stock.
        var id = await Stocktake.CreateAsync(new Garvora.Tsd.Stocktake.StScope("cells", ordered), blind, "last-recount").ConfigureAwait(false);
        await _store.UpdateAsync(id, Kind, m => m with
        {
            ScopeCells = ordered, StartStock = view.StockJson(), StartAtMs = now, UpdatedAtMs = now
        }).ConfigureAwait(false);
        Update(_ => new CellCountState
        {
            SessionId = id, Cells = ordered, Current = ordered.FirstOrDefault(),
            Start = view with { AtMs = now }, StartAtMs = now
        });
        Recompute(Stocktake.State);
        return id;
    }

    /// <summary>Rebind to a count session using the locally stored meta. When nothing is stored for the
    /// session, the session's own cell scope and <paramref name="view"/> as the start stock are used.</summary>
    public async Task AttachAsync(string sessionId, CellsView view)
    {
        await Stocktake.AttachAsync(sessionId).ConfigureAwait(false);
        var meta = await _store.MetaAsync(sessionId).ConfigureAwait(false);
        var cells = meta?.ScopeList is { Count: > 0 } scopeList
            ? scopeList
            : (Stocktake.State.Scope.Scope == "cells" ? Stocktake.State.Scope.IdList : []);
        var ordered = CellCount.Ordered(cells, view);
        var start = CellsView.FromStockJson(meta?.StartStock, view) ?? view;
        var startAt = meta?.StartAtMs > 0 ? meta.StartAtMs : _clock();
        // Existing meta is never overwritten here, so a start snapshot stored earlier stays the
        // baseline across rebinds.
        if (meta == null) // first time this device sees the session: cache the snapshot so it survives restart
            await _store.UpdateAsync(sessionId, Kind, m => m with
            {
                ScopeCells = ordered, StartStock = view.StockJson(), StartAtMs = startAt, UpdatedAtMs = _clock()
            }).ConfigureAwait(false);
        Update(_ => new CellCountState { SessionId = sessionId, Cells = ordered, Start = start, StartAtMs = startAt });
        Recompute(Stocktake.State);
        // Runs after Recompute so the current cell is picked from fresh rows: the next open cell,
        // otherwise the first in scope.
        Update(st => st with { Current = CellCount.Next(st.Rows, null) ?? ordered.FirstOrDefault() });
    }

    /// <summary>Re-order/refine the scope against a fresher layout without rebinding: the current
    /// cell stays active.</summary>
    public void OnLayout(CellsView view)
    {
        Update(st => st with
        {
            Cells = CellCount.Ordered(st.Cells, view),
            Start = st.Start with { Cells = view.Cells.Count > 0 ? view.Cells : st.Start.Cells,
                Zones = view.Zones.Count > 0 ? view.Zones : st.Start.Zones }
        });
        Recompute(Stocktake.State);
    }

    /// <summary>Explicit pick of the current cell. Rejects codes outside the scope.</summary>
    public bool SetCurrent(string code)
    {
        // State is read once and then updated separately, so the scope check and the assignment
        // are not one atomic step.
        if (!State.Cells.Contains(code)) return false; // out-of-scope pick: the count keeps its cell
        Update(s => s with { Current = code });
        return true;
    }

    /// <summary>Can <paramref name="code"/> be counted in this session?</summary>
    public bool InScope(string code) => State.Cells.Contains(code);

    /// <summary>Count <c>qty</c> of a scanned product into the current cell. No current cell set ⇒ no-op.</summary>
    public async Task<bool> ScanAsync(Garvora.Tsd.Stocktake.StProduct product, double qty, IReadOnlyList<string>? codes = null)
    {
        var cell = State.Current;
        if (cell == null) return false;
        await Stocktake.ScanAsync(product, qty, cell, codes ?? [], null, null).ConfigureAwait(false);
        return true;
    }

    // Timestamps are compared as parsed instants (invariant culture, UTC assumed); unparsable ones sort first.
    private static DateTimeOffset Time(string iso) =>
        DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
        ? t : DateTimeOffset.UnixEpoch;

    /// <summary>Undo in the current cell: only this user's adds after their last count of the product are
    /// considered; their own corrections cancel those adds first, and the newest add left is reversed by its
    /// remaining amount. Returns false when nothing can be undone or the product is unknown or marked.</summary>
    public async Task<bool> UndoAsync()
    {
        var cell = State.Current;
        if (cell == null) return false;
        // keep-zone rows are moderation markers, not stock.
        var st = Stocktake.State;
        var cellAdds = st.Events.Where(e => e.ProductId != null && e.Cell == cell
            && e.Zone != "cells-keep").ToList();
        // Own = by this user AFTER their last per-cell set.
        var lastSet = cellAdds.Where(e => e.IsCount).GroupBy(e => e.ProductId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Max(e => Time(e.At)), StringComparer.Ordinal);
        // Only adds made after this user's last absolute count of the product count here, because
        // a count has already overwritten anything older.
        var ownAdds = cellAdds.Where(e => e.Add != null && e.Sub == _who.Sub
            && Time(e.At) > lastSet.GetValueOrDefault(e.ProductId, DateTimeOffset.UnixEpoch)).ToList();
        // Own corrections cancel own adds, newest first; the first add not fully cancelled is undone by the rest.
        var owedByProduct = new Dictionary<string, double>(StringComparer.Ordinal);
        // Corrections carry negative Add values, so subtracting them builds a positive amount owed
        // per product.
        foreach (var e in ownAdds.Where(e => e.Add is < 0))
            owedByProduct[e.ProductId] = owedByProduct.GetValueOrDefault(e.ProductId) - e.Add!.Value; // negate a correction
        // Adds are walked newest first, with OpId as the tiebreak for equal instants, so the order
        // stays stable when timestamps collide.
        foreach (var e in ownAdds.Where(e => e.Add is > 0).OrderByDescending(e => Time(e.At)).ThenByDescending(e => e.OpId, StringComparer.Ordinal))
        {
            var productId = e.ProductId;
            var owed = owedByProduct.GetValueOrDefault(productId);
            // With owed at 3, an add of 2 is fully cancelled and owed drops to 1; a later add of 5
            // is then undone by 5 - 1 = 4. The 1e-9 slack absorbs floating-point residue.
            if (owed >= e.Add!.Value - 1e-9) { owedByProduct[productId] = owed - e.Add.Value; continue; } // cancelled
            st.Products.TryGetValue(productId, out var product);
            if (product == null || product.Marking) return false;
            // Only one add is reversed per call. The pending ops are reloaded before rows are
            // recomputed, so the reversal is visible straight away.
            await Stocktake.ScanAsync(product, -(e.Add.Value - owed), cell, null, null, null).ConfigureAwait(false);
            await Stocktake.ReloadPendingAsync().ConfigureAwait(false);
            Recompute(Stocktake.State);
            return true;
        }
        return false;
    }

    /// <summary>Absolute count of a product in the current cell.</summary>
    public async Task<bool> SetCountAsync(string productId, double qty)
    {
        var cell = State.Current;
        if (cell == null) return false;
        await Stocktake.SetCountAsync(productId, qty, cell).ConfigureAwait(false);
        return true;
    }

    /// <summary>Close the current cell: zero its other products, mark it closed, move to the next
    /// uncounted cell. Returns the newly picked cell (or null when none is left).</summary>
    public async Task<string?> CloseCellAsync()
    {
        var st = State;
        var code = st.Current;
        var row = code == null ? null : st.Row(code);
        var sid = st.SessionId;
        if (row == null || sid == null) return null;
        // Every product CloseCell yields is set to 0 in the cell before the cell is marked closed
        // in the store.
        foreach (var z in CellCount.CloseCell(row, null, CellCount.Iso(_clock()), _newId))
            await Stocktake.SetCountAsync(z.ProductId, 0, code!).ConfigureAwait(false);
        await _store.UpdateAsync(sid, Kind, m => m with
        {
            ClosedCells = new HashSet<string>(m.Closed, StringComparer.Ordinal) { code! }, UpdatedAtMs = _clock()
        }).ConfigureAwait(false);
        Recompute(Stocktake.State);
        // When no cell is left, the current cell stays on the one just closed, but null is
        // returned.
        var next = CellCount.Next(State.Rows, code);
        Update(s => s with { Current = next ?? s.Current });
        return next;
    }

    /// <summary>Reopen a closed cell: flips it back open and makes it the current cell.</summary>
    public async Task ReopenCellAsync(string code)
    {
        var sid = State.SessionId;
        if (sid == null) return;
        await _store.UpdateAsync(sid, Kind, m => m with
        {
            ClosedCells = m.Closed.Where(c => c != code).ToHashSet(StringComparer.Ordinal), UpdatedAtMs = _clock()
        }).ConfigureAwait(false);
        Update(s => s with { Current = code });
        Recompute(Stocktake.State);
    }

    /// <summary>The carry-over plan for this session: the counted state of the scope cells against the
    /// start stock. Nothing is written until <see cref="SubmitAsync"/> runs the plan as count ops.</summary>
    public IReadOnlyList<Garvora.Tsd.Stocktake.StCountOp> CarryPlan()
    {
        var st = State;
        var ss = Stocktake.State;
        var counted = Garvora.Tsd.Stocktake.StocktakeMath.Counted(ss.Events, ss.Rule);
        var scope = st.Cells.ToHashSet(StringComparer.Ordinal);
        // Only products scanned somewhere in the scope take part in the carry-over plan.
        var scannedProducts = counted.Where(c => c.Cell != null && scope.Contains(c.Cell))
            .Select(c => c.ProductId).ToHashSet(StringComparer.Ordinal);
        // Carry ops are timestamped at the count's start, not at submit time.
        return CellCount.CarryOver(scannedProducts, scope, st.Start, counted, CellCount.Iso(st.StartAtMs), _newId);
    }

    /// <summary>Finish this count: run the carry plan as this session's own count ops and submit
    /// the session.</summary>
    public async Task SubmitAsync()
    {
        var sid = State.SessionId;
        if (sid == null) return;
        var plan = CarryPlan();
        // Ops are sent in batches of at most 500. A failure part-way leaves the earlier batches
        // already sent.
        foreach (var chunk in plan.Chunk(500))
            await _sessions.AddCountsAsync(_who, sid, chunk.Select(c => c.ToJson()).ToList()).ConfigureAwait(false);
        // Pending ops are reloaded so the submit sees the carry ops just added.
        await Stocktake.ReloadPendingAsync().ConfigureAwait(false);
        await Stocktake.SubmitAsync().ConfigureAwait(false);
    }

    public void Recompute(Garvora.Tsd.Stocktake.StState s)
    {
        var st = State;
        // With no session, or nothing stored for it, no cell counts as closed.
        var closed = (st.SessionId != null ? _store.Sessions.GetValueOrDefault(st.SessionId) : null)?.Closed ?? (IReadOnlySet<string>)new HashSet<string>();
        // Counted state comes from the whole session's events, not only this device's scans.
        var counted = Garvora.Tsd.Stocktake.StocktakeMath.Counted(s.Events, s.Rule);
        var rows = CellCount.Rows(st.Cells, st.Start, counted, s.Events.Where(e => e.Zone != "cells-keep"), closed);
        Update(x =>
        {
            var next = x with { Rows = rows };
            // Only fills Current when it is empty: the first unfinished row, otherwise the first
            // row.
            next.Current ??= rows.FirstOrDefault(r => !r.Done)?.Code ?? rows.FirstOrDefault()?.Code;
            return next;
        });
    }
}

/*
 * Drives one stocktake session on a handheld. It records counts through the session client, keeps
 * a local mirror of every op, and rebuilds a derived view after each change. Events come from
 * three tiers: ops the server has returned, ops that have left the local queue but are not yet
 * confirmed, and ops still queued. Recompute merges these tiers, applies code bindings and catalog
 * data, and publishes a new immutable state through Changed. A session must be created or attached
 * before any recording call, and LoadCatalog must run before scope, remaining and discrepancy
 * lists are filled.
 */
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Tsd.Stocktake;

/// <summary>Runs a stocktake session on the TSD through the session client.
/// Locally recorded ops stay pending until the server confirms them.</summary>
public sealed class StocktakeController
{
    /// <summary>
    /// Marker written into a recount task's note by RequestRecountAsync; ParseTask finds this
    /// session's tasks by searching the note for it followed by the session id.
    /// </summary>
    public const string RecountNotePrefix = "TSDS:";

    /// <summary>
    /// Identity passed to every session and backend call; its Sub labels local events and its
    /// StationId feeds the fallback zone.
    /// </summary>
    private readonly TsdSessionClient.Who _who;
    private readonly TsdSessionClient _sessions;
    private readonly ISnapshotStore _snapshot;
    private readonly string _snapshotScope;
    private readonly IStocktakeBackend _backend;
    private readonly Func<long> _clock;
    /// <summary>
    /// Left null when no generator is injected; NewId then installs a time-based Uuid7 generator on
    /// first use.
    /// </summary>
    private Func<string> _newId;
    private readonly Func<string?> _cellsJson;
    private readonly object _lock = new();
    /// <summary>
    /// Replaced whole, never changed in place; readers get a snapshot reference under the lock.
    /// </summary>
    private StState _state = new();
    /// <summary>
    /// Ops as last returned by the server; RefreshAsync replaces the whole list on each fetch.
    /// </summary>
    private IReadOnlyList<StEvent> _serverEvents = Array.Empty<StEvent>();
    /// <summary>
    /// Ops that have left the local queue but have not yet been seen in a server fetch, keyed by op
    /// id.
    /// </summary>
    private IReadOnlyDictionary<string, StEvent> _inFlight = new Dictionary<string, StEvent>();
    /// <summary>
    /// Ops still in the local command queue, rebuilt from the queue by ReloadPendingAsync and
    /// extended by AddLocal.
    /// </summary>
    private IReadOnlyList<StEvent> _pending = Array.Empty<StEvent>();
    private IReadOnlyDictionary<string, StProduct> _catalog = new Dictionary<string, StProduct>();
    /// <summary>
    /// Expected quantity per product from the snapshot's stock rows.
    /// </summary>
    private IReadOnlyDictionary<string, double> _expected = new Dictionary<string, double>();
    /// <summary>
    /// Cell codes with positive stock per product, used by scope filtering.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlySet<string>> _cellsOf = new Dictionary<string, IReadOnlySet<string>>();
    /// <summary>
    /// Unknown barcode to product id, as bound in this session; ApplyBound rewrites matching events
    /// with it.
    /// </summary>
    private IReadOnlyDictionary<string, string> _bound = new Dictionary<string, string>(StringComparer.Ordinal);

    public StocktakeController(TsdSessionClient.Who who, TsdSessionClient sessions, ISnapshotStore snapshot,
        string snapshotScope, IStocktakeBackend backend, Func<string?>? cellsJson = null,
        Func<long>? clock = null, Func<string>? newId = null)
    {
        // The catalog, expected quantities and bindings start empty, so the derived lists stay
        // empty until LoadCatalog and Recompute run.
        _who = who; _sessions = sessions; _snapshot = snapshot;
        _snapshotScope = snapshotScope; _backend = backend;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _cellsJson = cellsJson ?? (() => null);
        _newId = newId!;
    }

    /// <summary>
    /// The state is a record that is swapped rather than edited, so the returned reference stays
    /// consistent after the lock is released.
    /// </summary>
    public StState State { get { lock (_lock) return _state; } }
    public event Action<StState>? Changed;

    /// <summary>Identity the controller acts as.</summary>
    public TsdSessionClient.Who Who => _who;

    public IReadOnlyDictionary<string, StProduct> Catalog
    { get { lock (_lock) return _catalog; } }

    private string NewId() => (_newId ??= () => Uuid7.Generate(_clock()))();
    private string Iso(long ms) => Envelope.IsoUtc(ms);

    /// <summary>
    /// The transform runs under the lock against the current state, so concurrent updates cannot
    /// overwrite each other's changes. Changed fires outside the lock with the state this call
    /// produced.
    /// </summary>
    private void Update(Func<StState, StState> fn)
    {
        StState st;
        lock (_lock) st = _state = fn(_state);
        Changed?.Invoke(st);
    }

    // ------- Zone -------

    public string MyZone()
    {
        var z = State.Zone;
        // A blank zone falls back to the station-derived zone, so every recorded op carries a
        // non-empty zone.
        return string.IsNullOrWhiteSpace(z) ? DeviceZone(_who.StationId) : z!;
    }

    public void SetZone(string? zone)
    {
        // Trims the input, caps it at 48 characters, and stores empty input as null so MyZone
        // falls back to the device zone. Recompute follows because Mine depends on the zone.
        var z = zone?.Trim();
        if (z is { Length: > 48 }) z = z[..48];
        Update(s => s with { Zone = string.IsNullOrEmpty(z) ? null : z });
        Recompute();
    }

    // ------- Katalog -------

    /// <summary>Loads products, expected quantities and cell stock from the
    /// local snapshot into memory.</summary>
    public void LoadCatalog()
    {
        // Products are keyed by id with ordinal comparison; ToDictionary throws on a duplicate id,
        // which leaves the previous catalog in place.
        var cat = _snapshot.Products(_snapshotScope)
            .ToDictionary(p => p.Id, StProduct.Of, StringComparer.Ordinal);
        var exp = new Dictionary<string, double>(StringComparer.Ordinal);
        // When a product has several stock rows, the last one wins instead of the rows being
        // summed.
        foreach (var s in _snapshot.StockRows(_snapshotScope)) exp[s.ProductId] = s.Qty;
        var cells = ParseCellStock(_cellsJson());
        // The three maps are swapped together so Recompute never pairs a new catalog with old
        // expected quantities.
        lock (_lock) { _catalog = cat; _expected = exp; _cellsOf = cells; }
        Update(s => s with { CatalogLoaded = true });
        Recompute();
    }

    // ------- Session & lifecycle -------

    /// <summary>Opens a stocktake session. Blind mode and count rule keep the
    /// current state's values when not given.</summary>
    public async Task<string> CreateAsync(StScope scope, bool? blind, string? rule)
    {
        // The server open runs first; if it throws, the local state keeps its previous session.
        var id = await _sessions.OpenAsync(_who, TsdOperationKind.Stocktake, scope.BasisJson(),
            blind, countRule: rule).ConfigureAwait(false);
        // The participant list is reset to the creator only; RefreshAsync later replaces it with
        // the server's list.
        Update(s => s with
        {
            SessionId = id, Scope = scope,
            Blind = blind ?? s.Blind, Rule = rule ?? s.Rule,
            CreatedBySub = _who.Sub, Status = TsdSessionStatus.Open,
            Participants = [_who.Sub],
        });
        Recompute();
        return id;
    }

    /// <summary>Attaches to an existing session: reloads the queued ops, then
    /// refreshes status, participants and permissions from the server.</summary>
    public async Task AttachAsync(string sessionId)
    {
        // The id is set first because ReloadPendingAsync and RefreshAsync both return early while
        // SessionId is null.
        Update(s => s with { SessionId = sessionId });
        await ReloadPendingAsync().ConfigureAwait(false);
        await RefreshAsync().ConfigureAwait(false);
    }

    // ------- Erfassung -------

    /// <summary>Records a counted line for a known product. When the
    /// (product, cell, zone) slot is not known yet, a baseline op goes first.</summary>
    public async Task ScanAsync(StProduct product, double qty, string? cell = null,
        IReadOnlyList<string>? codes = null, int? packs = null, string? sscc = null)
    {
        var sid = RequireSession();
        var now = _clock();
        var zone = MyZone();
        var rule = State.Rule;
        // Checks all three event tiers under the current rule, so an op that is still queued
        // already counts as known.
        if (!StocktakeMath.SlotKnown(AllEvents(), rule, product.Id, cell, zone))
        {
            // The baseline is sent and mirrored before the line, so the server receives it first
            // and a second scan of the same slot skips it.
            var baseline = StocktakePlan.Baseline(product.Id, cell, zone, now, NewId);
            await _sessions.AddCountsAsync(_who, sid, [baseline.ToJson()]).ConfigureAwait(false);
            AddLocal([baseline.ToEvent(_who.Sub)]);
        }
        // The cast lets the conditional pick JsonNode's implicit int conversion; a missing packs
        // value stays null.
        var extra = TsdJson.Obj(
            ("zone", zone),
            ("cell", cell),
            ("packs", packs is { } pki ? (JsonNode)pki : null),
            ("sscc", sscc));
        var draft = new TsdCommands.LineDraft(
            NewId(), product.Id, null, qty, Iso(now), _who.Sub, _who.StationId,
            product.Unit, codes ?? Array.Empty<string>(), extra);
        // The op id maps to the product name, which goes to the session client with the line.
        await _sessions.AddLinesAsync(_who, sid, [draft],
            new Dictionary<string, string> { [draft.LineOpId] = product.Name }).ConfigureAwait(false);
        // The local event copies the draft's op id and timestamp, so the queued command and the
        // mirrored event can be matched by id during reconciliation.
        AddLocal([new StEvent(draft.LineOpId, product.Id, null, cell, zone, draft.AtIso, null, qty, null, _who.Sub, true)]);
    }

    /// <summary>Records a line for a barcode that has no product.</summary>
    public async Task ScanUnknownAsync(string code, double qty)
    {
        var sid = RequireSession();
        var zone = MyZone();
        // The product id is null and the raw code is kept, so the line shows as unknown until
        // BindCodeAsync binds the code.
        var draft = new TsdCommands.LineDraft(
            NewId(), null, code, qty, Iso(_clock()), _who.Sub, _who.StationId,
            null, null, TsdJson.Obj(("zone", zone)));
        await _sessions.AddLinesAsync(_who, sid, [draft], new Dictionary<string, string> { [draft.LineOpId] = code }).ConfigureAwait(false);
        AddLocal([new StEvent(draft.LineOpId, null, code, null, zone, draft.AtIso, null, qty, null, _who.Sub, true)]);
    }

    /// <summary>Product bound to the barcode in this session, or <c>null</c>.</summary>
    public StProduct? BoundProduct(string code)
    {
        lock (_lock)
        {
            // Returns a product only when the code is bound and the product id is in the loaded
            // catalog; a binding to an unloaded id yields null.
            return _bound.TryGetValue(code, out var pid) && _state.Products.TryGetValue(pid, out var p)
                ? p
                : null;
        }
    }

    /// <summary>Name search over the loaded products, limited by <paramref name="limit"/>.</summary>
    public IReadOnlyList<StProduct> SearchByName(string query, int limit = 20)
        => StocktakeSearch.ByName(State.Products.Values, query, limit);

    /// <summary>Binds the unknown <paramref name="code"/> to <paramref name="product"/>
    /// on the server and in the local mirror.</summary>
    public async Task BindCodeAsync(string code, StProduct product)
    {
        var sid = RequireSession();
        await _sessions.ResolveAsync(_who, sid, [TsdJson.Obj(
            ("unknownCode", code), ("productId", product.Id))]).ConfigureAwait(false);
        // Copy-on-write: a new dictionary replaces the old one, so snapshots taken by Recompute
        // are not changed under it. Recompute then moves past and future events with this code
        // onto the product.
        lock (_lock)
            _bound = new Dictionary<string, string>(_bound, StringComparer.Ordinal) { [code] = product.Id };
        Recompute();
    }

    /// <summary>Rewrites events whose unknown code is bound to the bound product.</summary>
    public static List<StEvent> ApplyBound(List<StEvent> events,
        IReadOnlyDictionary<string, string> bound)
    {
        // Returns the same list instance when nothing is bound; otherwise it builds a new list and
        // leaves the input unchanged.
        if (bound.Count == 0) return events;
        return events.Select(e => e.UnknownCode is { } uc && bound.TryGetValue(uc, out var pid)
            ? e with { ProductId = pid, UnknownCode = null }
            : e).ToList();
    }

    /// <summary>Sets the count of (product, cell) explicitly to <paramref name="qty"/>.</summary>
    public async Task SetCountAsync(string productId, double qty, string? cell = null)
    {
        var sid = RequireSession();
        var iso = Iso(_clock());
        // One timestamp fills both time fields of the op.
        var op = new StCountOp(NewId(), productId, qty, iso, cell, MyZone(), iso);
        await _sessions.AddCountsAsync(_who, sid, [op.ToJson()]).ConfigureAwait(false);
        AddLocal([op.ToEvent(_who.Sub)]);
    }

    /// <summary>Undoes the last own op; on success the pending queue is reloaded.</summary>
    public async Task UndoLastAsync()
    {
        var sid = RequireSession();
        // A null result means nothing was undone, and the queue is then not reloaded.
        if ((await _sessions.UndoLastAsync(_who, sid).ConfigureAwait(false)) is null) return;
        await ReloadPendingAsync().ConfigureAwait(false);
    }

    // ------- Nachzählung -------

    /// <summary>Subs that have counted the product so far.</summary>
    public IReadOnlySet<string> CountedBy(string productId)
        => State.Slots.Where(s => s.ProductId == productId)
            .SelectMany(s => s.Subs).ToHashSet(StringComparer.Ordinal);

    /// <summary>A product may be recounted when nobody has counted it yet or
    /// someone other than this user has.</summary>
    public bool MayRecount(string productId)
    {
        // For example: nobody counted it gives true; only this user gives false; this user and one
        // other give true.
        var subs = CountedBy(productId);
        return subs.Count == 0 || subs.Any(s => s != _who.Sub);
    }

    /// <summary>Recounts the product to <paramref name="qty"/>. Ops are sent in
    /// chunks of 500 and then added locally in one go.</summary>
    public async Task<bool> RecountAsync(string productId, double qty, string? cell = null)
    {
        // Returns false without contacting the server when this user is the only counter.
        if (!MayRecount(productId)) return false;
        var sid = RequireSession();
        var st = State; var iso = Iso(_clock());
        // The plan is built from one state snapshot, so all ops share its slots, rule and
        // timestamp.
        var ops = StocktakePlan.Recount(productId, qty, st.Slots, st.Rule, cell, MyZone(), iso, iso, NewId);
        // For example, 1,200 ops go out as calls of 500, 500 and 200. If a call throws, earlier
        // chunks are already sent and nothing is mirrored locally.
        foreach (var chunk in ops.Chunk(500))
            await _sessions.AddCountsAsync(_who, sid, chunk.Select(o => o.ToJson()).ToList()).ConfigureAwait(false);
        AddLocal(ops.Select(o => o.ToEvent(_who.Sub)).ToList());
        return true;
    }

    /// <summary>Counts the remaining in-scope products with a non-zero expected
    /// quantity as zero. Returns the number of ops written.</summary>
    public async Task<int> ZeroRemainingAsync()
    {
        var sid = RequireSession();
        var st = State; var iso = Iso(_clock()); var zone = MyZone();
        // Products whose expected quantity is missing or within 1e-9 of zero are skipped, so only
        // real stock is zeroed.
        var ops = st.Remaining.Where(p => Math.Abs(st.Expected.GetValueOrDefault(p.Id)) > 1e-9)
            .Select(p => new StCountOp(NewId(), p.Id, 0, iso, null, zone, iso)).ToList();
        foreach (var chunk in ops.Chunk(500))
            await _sessions.AddCountsAsync(_who, sid, chunk.Select(o => o.ToJson()).ToList()).ConfigureAwait(false);
        AddLocal(ops.Select(o => o.ToEvent(_who.Sub)).ToList());
        return ops.Count;
    }

    // ------- Abschluss -------

    /// <summary>Submits the session.</summary>
    public async Task SubmitAsync()
    {
        // The local status changes only after the server call returns without throwing; the same
        // holds for reopen and cancel.
        await _sessions.SubmitAsync(_who, RequireSession()).ConfigureAwait(false);
        Update(s => s with { Status = TsdSessionStatus.Submitted });
    }

    /// <summary>Sets a submitted session back to open.</summary>
    public async Task ReopenAsync()
    {
        await _sessions.ReopenAsync(_who, RequireSession()).ConfigureAwait(false);
        Update(s => s with { Status = TsdSessionStatus.Open });
    }

    /// <summary>Cancels the session.</summary>
    public async Task CancelAsync()
    {
        await _sessions.CancelAsync(_who, RequireSession()).ConfigureAwait(false);
        Update(s => s with { Status = TsdSessionStatus.Cancelled });
    }

    // ------- Recount-Aufträge (TSD) -------

    /// <summary>Creates a recount task for the products, assigned to the whole
    /// warehouse and tagged in its note with <c>TSDS:&lt;session&gt;</c>.</summary>
    public async Task<TsdApiResult<JsonObject>> RequestRecountAsync(IReadOnlyList<string> productIds, string title)
    {
        var sid = RequireSession();
        // The title is cut to 200 characters. The note carries the session marker that ParseTask
        // matches later.
        var body = new JsonObject
        {
            ["warehouseId"] = _who.WarehouseId, ["taskId"] = NewId(),
            ["kind"] = "recount", ["title"] = title.Length > 200 ? title[..200] : title,
            ["note"] = RecountNotePrefix + sid,
            ["basis"] = new StScope("products", productIds).BasisJson(),
            ["items"] = new JsonArray(productIds.Select(id => (JsonNode)new JsonObject { ["productId"] = id }).ToArray()),
            ["assignee"] = new JsonObject { ["type"] = "warehouse-all" }, ["priority"] = "high",
        };
        // The task list is refreshed after the call whatever its result, and the raw result goes
        // back to the caller.
        var r = await _backend.TaskAsync("create", body).ConfigureAwait(false);
        await RefreshTasksAsync().ConfigureAwait(false);
        return r;
    }

    public async Task<TsdApiResult<JsonObject>> TakeTaskAsync(RecountTask t)
    {
        var r = await _backend.TaskAsync("take", TaskBody(t)).ConfigureAwait(false);
        await RefreshTasksAsync().ConfigureAwait(false);
        return r;
    }
    public async Task<TsdApiResult<JsonObject>> FinishTaskAsync(RecountTask t)
    {
        var r = await _backend.TaskAsync("done", TaskBody(t)).ConfigureAwait(false);
        await RefreshTasksAsync().ConfigureAwait(false);
        return r;
    }
    /// <summary>
    /// Body shared by take and done: warehouse, task id and the acting station.
    /// </summary>
    private JsonObject TaskBody(RecountTask t) => new()
    { ["warehouseId"] = _who.WarehouseId, ["taskId"] = t.Id, ["stationId"] = _who.StationId };

    /// <summary>Loads the open recount tasks of this session into
    /// <see cref="StState.RecountTasks"/> and updates <see cref="StState.CanAssign"/>.</summary>
    public async Task RefreshTasksAsync()
    {
        // With no session the call returns and the task list is left as it was.
        var sid = State.SessionId; if (sid is null) return;
        var r = await _backend.TasksAsync(_who.WarehouseId).ConfigureAwait(false);
        // Any result other than Ok leaves RecountTasks and CanAssign unchanged.
        if (r is TsdApiResult<(IReadOnlyList<JsonObject> tasks, bool canAssign)>.Ok ok)
        {
            var mine = ok.Value.tasks.Select(t => ParseTask(t, sid)).Where(t => t is not null).Select(t => t!).ToList();
            Update(s => s with { RecountTasks = mine, CanAssign = ok.Value.canAssign });
        }
    }

    public async Task LoadSuppliersAsync()
    {
        var r = await _backend.SuppliersAsync(_who.WarehouseId).ConfigureAwait(false);
        // Non-Ok results leave the supplier map unchanged.
        if (r is TsdApiResult<IReadOnlyList<(string, string)>>.Ok ok)
            Update(s => s with
            {
                Suppliers = ok.Value.GroupBy(x => x.Item1).ToDictionary(g => g.Key, g => g.Last().Item2, StringComparer.Ordinal)
            });
    }

    // ------- Reconcile -------

    /// <summary>Reloads the queued ops as pending; ops no longer queued stay in
    /// flight until the server confirms them.</summary>
    public async Task ReloadPendingAsync()
    {
        var sid = State.SessionId; if (sid is null) return;
        var recs = await _sessions.QueuedAsync(sid).ConfigureAwait(false);
        // Each queued command is turned back into events attributed to this user.
        var events = recs.SelectMany(r => StEvents.FromCommand(r.Type, r.PayloadJson, _who.Sub)).ToList();
        lock (_lock)
        {
            // A pending op that is no longer queued has left the queue, so it moves to in-flight
            // and still counts until a server fetch returns it. Ops still queued form the new
            // pending list.
            var ids = events.Select(e => e.OpId).ToHashSet(StringComparer.Ordinal);
            var draft = new Dictionary<string, StEvent>(_inFlight, StringComparer.Ordinal);
            foreach (var p in _pending.Where(p => !ids.Contains(p.OpId))) draft[p.OpId] = p;
            _inFlight = draft; _pending = events;
        }
        // Counts queue records, not events, so one record with several events counts once.
        Update(s => s with { PendingOps = recs.Count });
        Recompute();
    }

    /// <summary>Fetches the session from the server and reconciles the local ops.</summary>
    public async Task<TsdApiResult<JsonObject>?> RefreshAsync()
    {
        var sid = State.SessionId;
        if (sid is null)
            return null;

        // Taken before the fetch, so an op that becomes in-flight while the request runs is not
        // dropped by this response.
        HashSet<string> before;
        lock (_lock)
            before = _pending.Select(p => p.OpId).Concat(_inFlight.Keys).ToHashSet(StringComparer.Ordinal);

        var r = await _backend.SessionAsync(_who.WarehouseId, sid).ConfigureAwait(false);
        if (r is not TsdApiResult<JsonObject>.Ok ok)
        {
            if (r is TsdApiResult<JsonObject>.Failed fail)
            {
                // A missing session is not shown as an error while its open command is still
                // queued, since the server cannot know it yet.
                var openPending = fail.Code == "session_not_found"
                    && (await _sessions.QueuedAsync(sid).ConfigureAwait(false))
                        .Any(x => x.Type == "tsd.session.open");
                Update(s => s with { ServerError = openPending ? null : fail.Code });
            }
            // Recompute runs on failure too, so earlier local changes are still reflected.
            Recompute();
            return r;
        }

        var sj = TsdJson.Obj(ok.Value, "session");
        if (sj is null)
        {
            Recompute();
            return r;
        }
        // The server's event list is parsed once and its ids collected for the in-flight filter
        // below.
        var serverEvents = StEvents.FromSession(sj);
        var serverIds = serverEvents.Select(e => e.OpId).ToHashSet(StringComparer.Ordinal);
        lock (_lock)
        {
            // Replaces the server tier whole; events dropped by the server, such as undone ops,
            // disappear locally too.
            _serverEvents = serverEvents;
            // An in-flight op is dropped only when it was known before the fetch and the server
            // has returned it. From then on it counts only through _serverEvents.
            _inFlight = _inFlight
                .Where(kv => !before.Contains(kv.Key) || !serverIds.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        }

        var head = TsdSessionSummary.Parse(sj);
        // The parsed summary is handed to the session client when present.
        if (head is not null) _sessions.Remember(_who, head);
        var can = TsdJson.Obj(ok.Value, "can");
        var now = _clock();
        // Scope comes from the basis without fallback. Blind and rule keep their old values when
        // absent. Permissions fall back to false, and ServerError is cleared on success.
        Update(st => st with
        {
            Status = head?.Status ?? st.Status,
            Rev = head?.Rev ?? st.Rev,
            Scope = StScope.FromBasis(TsdJson.Obj(sj, "basis")),
            Blind = TsdJson.Bool(sj, "blind") ?? st.Blind,
            Rule = TsdJson.Str(sj, "countRule") ?? st.Rule,
            CreatedBySub = head?.CreatedBySub ?? st.CreatedBySub,
            Participants = (TsdJson.Arr(sj, "participants") ?? []).OfType<JsonObject>()
                .Select(p => TsdJson.Str(p, "sub")).Where(x => x is not null).Select(x => x!).ToList(),
            CanPost = TsdJson.Bool(can, "post") ?? false,
            CanReopen = TsdJson.Bool(can, "reopen") ?? false,
            CanCancel = TsdJson.Bool(can, "cancel") ?? false,
            LateAfterSubmit = (int)(TsdJson.Num(sj, "lateAfterSubmit") ?? 0),
            LoadedAtMs = now,
            ServerError = null,
        });
        Recompute();
        return r;
    }

    // ------- intern -------

    private string RequireSession() => State.SessionId
        ?? throw new InvalidOperationException("stocktake session is not open");

    /// <summary>
    /// Same tier order as Recompute, but not deduplicated and with no bindings applied; ScanAsync
    /// uses it for the slot check.
    /// </summary>
    private List<StEvent> AllEvents()
    {
        lock (_lock)
        {
            var all = new List<StEvent>(_serverEvents);
            all.AddRange(_inFlight.Values);
            all.AddRange(_pending);
            return all;
        }
    }

    /// <summary>Appends local events as pending and raises
    /// <see cref="StState.PendingOps"/> by one.</summary>
    private void AddLocal(IReadOnlyList<StEvent> ev)
    {
        // A new array replaces the list, so snapshots held by other threads do not change.
        lock (_lock) _pending = [.. _pending, .. ev];
        // Adds one per call, not per event: a recount that writes 1,200 ops adds one.
        Update(s => s with { PendingOps = s.PendingOps + 1 });
        Recompute();
    }

    /// <summary>
    /// Inputs are copied under the lock; the derivation then runs inside Update against the state
    /// it replaces, so rule, zone and scope match that state.
    /// </summary>
    private void Recompute()
    {
        List<StEvent> events;
        IReadOnlyDictionary<string, StProduct> cat;
        IReadOnlyDictionary<string, IReadOnlySet<string>> cells;
        IReadOnlyDictionary<string, double> exp;
        lock (_lock)
        {
            var all = new List<StEvent>(_serverEvents);
            all.AddRange(_inFlight.Values);
            all.AddRange(_pending);
            events = ApplyBound(all, _bound);
            cat = _catalog; exp = _expected; cells = _cellsOf;
        }
        Update(st =>
        {
            // Deduplication comes first so an op seen in more than one tier counts once.
            var dedup = StocktakeMath.Dedupe(events);
            var counted = StocktakeMath.ByProduct(StocktakeMath.Counted(dedup, st.Rule));
            var slots = StocktakeMath.Slots(dedup, st.Rule);
            var last = st.Rule == "last-recount";
            // Under the last-recount rule zones are ignored and Mine covers all slots; otherwise
            // only slots in this device's zone count.
            var zone = last ? null : (string.IsNullOrWhiteSpace(st.Zone) ? DeviceZone(_who.StationId) : st.Zone);
            // Null zones compare as empty strings. Quantities are summed per product and rounded
            // to six decimals, so slots of 1.1 and 2.2 give 3.3 instead of a binary remainder.
            var mine = slots.Where(s => last || (s.Zone ?? "") == (zone ?? ""))
                .GroupBy(s => s.ProductId)
                .ToDictionary(g => g.Key, g => StocktakeMath.Round6(g.Sum(s => s.Qty)), StringComparer.Ordinal);
            var none = new HashSet<string>();
            // An empty catalog gives an empty scope. Otherwise products are ordered by name and
            // then by id, so equal names still sort in a stable order.
            var scope = cat.Count == 0 ? (IReadOnlyList<StProduct>)[]
                : cat.Values.Where(p => st.Scope.Includes(p, pid => cells.GetValueOrDefault(pid) ?? none))
                    .OrderBy(p => p.Name, StringComparer.Ordinal).ThenBy(p => p.Id, StringComparer.Ordinal).ToList();
            return st with
            {
                Events = dedup, Counted = counted, Mine = mine, Slots = slots,
                ScopeProducts = scope,
                Remaining = StocktakeProgress.Remaining(scope, counted),
                Discrepancies = StocktakeProgress.Discrepancies(counted, exp, cat),
                Unknown = StocktakeMath.UnknownCodes(dedup),
                Expected = exp, Products = cat,
            };
        });
    }

    public static string DeviceZone(string stationId)
    {
        // Keeps letters and digits, then the first eight: "TSD-01/A" gives "dev-TSD01A", and
        // "Station_123456789" gives "dev-Station1". An id with none left gives "dev-".
        var alnum = new string(stationId.Where(char.IsLetterOrDigit).ToArray());
        return "dev-" + (alnum.Length > 8 ? alnum[..8] : alnum);
    }

    /// <summary>Recount task of this session, matched by the session marker in
    /// its note; <c>null</c> for other kinds, other sessions, or tasks that are
    /// done or cancelled.</summary>
    public static RecountTask? ParseTask(JsonObject o, string sessionId)
    {
        if (TsdJson.Str(o, "kind") != "recount") return null;
        var note = TsdJson.Str(o, "note");
        // The marker may appear anywhere in the note; a missing note excludes the task.
        if (note is null || !note.Contains(RecountNotePrefix + sessionId, StringComparison.Ordinal)) return null;
        var status = TsdJson.Str(o, "status");
        // A task with no status is excluded, as are done and cancelled ones.
        if (status is null or "done" or "cancelled") return null;
        var id = TsdJson.Str(o, "id"); if (id is null) return null;
        // Item entries without a product id are skipped; missing takenBy, createdBy or title yield
        // null, null and an empty title.
        var items = (TsdJson.Arr(o, "items") ?? new JsonArray()).OfType<JsonObject>()
            .Select(i => TsdJson.Str(i, "productId")).Where(x => x is not null).Select(x => x!).ToList();
        return new RecountTask(id, status, TsdJson.Str(TsdJson.Obj(o, "takenBy"), "sub"),
            TsdJson.Str(TsdJson.Obj(o, "createdBy"), "sub"), items, TsdJson.Str(o, "title") ?? "");
    }

    /// <summary>Cell codes with positive stock per product.</summary>
    public static IReadOnlyDictionary<string, IReadOnlySet<string>> ParseCellStock(string? json)
    {
        var d = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // With no stock array the result is empty, so no product has any cells.
        var arr = TsdJson.Arr(TsdJson.ParseObject(json), "stock") ?? new JsonArray();
        foreach (var r in arr.OfType<JsonObject>())
        {
            if (TsdJson.Str(r, "productId") is not { } pid
                || TsdJson.Str(r, "code") is not { } code) continue;
            // Rows with a missing, zero or negative qty are skipped; codes are collected as a set,
            // so repeated rows add a cell once.
            if ((TsdJson.Num(r, "qty") ?? 0) <= 0) continue;
            if (!d.TryGetValue(pid, out var set)) d[pid] = set = new(StringComparer.Ordinal);
            set.Add(code);
        }
        return d.ToDictionary(kv => kv.Key, kv => (IReadOnlySet<string>)kv.Value, StringComparer.Ordinal);
    }

    public static IReadOnlyList<string> ParseCells(string? json)
    {
        // Cells count unless archived is explicitly true; entries without a code are dropped.
        var arr = TsdJson.Arr(TsdJson.ParseObject(json), "cells") ?? new JsonArray();
        return arr.OfType<JsonObject>()
            .Where(c => TsdJson.Bool(c, "archived") != true)
            .Select(c => TsdJson.Str(c, "code"))
            .Where(c => c is not null).Select(c => c!).ToList();
    }
}

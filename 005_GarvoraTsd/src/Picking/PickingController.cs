/*
 * Runs a warehouse picking session on a handheld terminal. It loads the warehouse's open pick
 * lists and one open document from the backend, and falls back to copies cached in PickingStore
 * when the network is down. Scans and operator actions become PickEvent values that PickingLogic
 * checks locally; accepted events go into the store's outbox, and SyncAsync drains that outbox in
 * batches with a stable batch key and settles the server's per-event answers. Screen state is an
 * immutable PickingState that Update swaps under a lock before raising Changed. View rebuilds line
 * states by merging server events with this identity's still-queued ones, while resolve and
 * handover go straight to the backend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Scan;
using Garvora.Sync;

namespace Garvora.Tsd.Picking;

/// <summary>
/// Кошик відбору. Логіку розв'язання рядків, підкладання місць і події
/// вирішують <c>PickingLogic</c> і <c>PickList</c> — детерміновано, локально
/// від бекенда.
/// </summary>
public sealed class PickingController
{
    /// <summary>
    /// Error code put into ListsError or OpenError when the backend is unreachable and there is no
    /// cached copy to show instead.
    /// </summary>
    public const string OfflineEmpty = "offline_empty";
    /// <summary>
    /// Largest number of consecutive queued events of one list that GroupOf packs into a single
    /// "event" command.
    /// </summary>
    public const int Batch = 100;

    private readonly IPickingBackend _backend;
    private readonly PickingStore _store;
    /// <summary>
    /// Signed-in operator. Sub marks picker membership and event authorship, Identity filters
    /// outbox items and rejections, and OwnerId, WarehouseId and StationId go into request bodies.
    /// </summary>
    private readonly TsdSessionClient.Who _who;
    /// <summary>
    /// Read again on every validation, so a changed setting applies from the next scan without
    /// rebuilding the controller.
    /// </summary>
    private readonly Func<bool> _requireCellScan;
    private readonly Func<bool> _checkByOther;
    /// <summary>
    /// Called when items of this identity are left in the outbox after a drain attempt.
    /// </summary>
    private readonly Action _onQueuedOffline;
    /// <summary>
    /// Millisecond Unix time. It stamps cache entries, queue items and event times, and by default
    /// it also seeds id generation.
    /// </summary>
    private readonly Func<long> _clock;
    private readonly Func<string> _newId;
    /// <summary>
    /// When set, KickAsync hands the drain to this scheduler instead of awaiting it, so scan
    /// handlers return before any network traffic.
    /// </summary>
    private readonly Action<Func<Task>>? _background;
    private readonly Func<bool> _isOnline;
    /// <summary>
    /// Lets one SyncAsync run at a time, so two drains of this controller cannot send the same
    /// outbox head concurrently.
    /// </summary>
    private readonly SemaphoreSlim _drainLock = new(1, 1);
    /// <summary>
    /// Guards only the read and swap of _state. Store writes and backend calls all run outside it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Assigned only here and in Update, which stores whatever object the update function returns.
    /// </summary>
    private PickingState _state = new();

    /// <summary>
    /// Each optional hook has a default when omitted: no cell-scan requirement, no check-by-other
    /// rule, no offline callback, the UTC wall clock, Uuid7 ids seeded from the clock, an inline
    /// awaited sync, and always online.
    /// </summary>
    public PickingController(
        IPickingBackend backend,
        PickingStore store,
        TsdSessionClient.Who who,
        Func<bool>? requireCellScan = null,
        Func<bool>? checkByOther = null,
        Action? onQueuedOffline = null,
        Func<long>? clock = null,
        Func<string>? newId = null,
        Action<Func<Task>>? background = null,
        Func<bool>? isOnline = null)
    {
        _backend = backend;
        _store = store;
        _who = who;
        _requireCellScan = requireCellScan ?? (() => false);
        _checkByOther = checkByOther ?? (() => false);
        _onQueuedOffline = onQueuedOffline ?? (() => { });
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The default id generator reads _clock, so an injected clock also drives the generated
        // ids.
        _newId = newId ?? (() => Uuid7.Generate(_clock()));
        _background = background;
        _isOnline = isOnline ?? (() => true);
    }

    /// <summary>
    /// Returns the object current at the time of the read. A later Update assigns a new object to
    /// the field rather than editing this one.
    /// </summary>
    public PickingState State { get { lock (_lock) return _state; } }
    public PickingStoreState StoreState => _store.State;
    public PickingStore Store => _store;
    public string MySub => _who.Sub;

    /// <summary>Tick зі знімком стану.</summary>
    public event Action<PickingState>? Changed;

    /// <summary>
    /// Runs fn on the current state under the lock. If fn hands back the same instance, nothing is
    /// stored and Changed is not raised; this is how the many "s.OpenId == id ? … : s" lambdas
    /// quietly drop stale answers. Changed is raised after the lock is released, so handlers do not
    /// run while holding it.
    /// </summary>
    private void Update(Func<PickingState, PickingState> fn)
    {
        PickingState next;
        lock (_lock)
        {
            next = fn(_state);
            if (ReferenceEquals(next, _state)) return;
            _state = next;
        }
        Changed?.Invoke(next);
    }

    /// <summary>
    /// Starts an outbox drain after something was queued. With a background scheduler the call
    /// returns at once and the SyncAsync result is discarded.
    /// </summary>
    private async Task KickAsync()
    {
        if (_background != null) _background(() => SyncAsync());
        else await SyncAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the common request body from the operator's userId and warehouseId. An extra pair
    /// with a null value is skipped, so Base(("skipCheck", null)) adds no field.
    /// </summary>
    private JsonObject Base(params (string K, JsonNode? V)[] extra)
    {
        var o = new JsonObject { ["userId"] = _who.OwnerId, ["warehouseId"] = _who.WarehouseId };
        foreach (var (k, v) in extra) if (v != null) o[k] = v;
        return o;
    }

    private string NowIso() => Envelope.IsoUtc(_clock());

    // ── Довідник + документ ───────────────────────────────────────

    /// <summary>Відкриті листи складу; без мережі — останній збережений перелік.</summary>
    public async Task RefreshListsAsync()
    {
        // Loading is set before the call, and every branch below clears it.
        Update(s => s with { Loading = true });
        switch (await _backend.ListAsync(Base(("status", "open"))).ConfigureAwait(false))
        {
            // A successful reply is cached per warehouse with its fetch time. ApplyLists then gets
            // a null savedAt, marking the lists as live rather than cached.
            case TsdApiResult<JsonObject>.Ok ok:
                await _store.UpdateAsync(st => st with
                {
                    Lists = With(st.Lists, _who.WarehouseId,
                        new PickCached(ok.Value.ToJsonString(), _clock())),
                }).ConfigureAwait(false);
                ApplyLists(ok.Value, null);
                break;

            // Без мережі — останній удалий ліст, чи «немає листів».
            case TsdApiResult<JsonObject>.Network:
                // Falls back to the cached reply for this warehouse. A missing entry, or JSON that
                // does not parse into an object, ends in OfflineEmpty instead.
                var cached = (await _store.LoadAsync().ConfigureAwait(false)).Lists
                    .GetValueOrDefault(_who.WarehouseId);
                if (cached != null && TsdJson.ParseObject(cached.Json) is var co && co != null)
                    ApplyLists(co, cached.AtMs);
                else Update(s => s with { Loading = false, ListsError = OfflineEmpty });
                break;

            case TsdApiResult<JsonObject>.Failed f:
                Update(s => s with { Loading = false, ListsError = f.Code });
                break;

            // Any result kind other than Ok, Network and Failed is shown as "unauthorized".
            default:
                Update(s => s with { Loading = false, ListsError = "unauthorized" });
                break;
        }
    }

    /// <summary>
    /// Entries that PickList.Parse cannot turn into a list are dropped by OfType, so one bad row
    /// does not fail the whole refresh. A missing "pickLists" array yields an empty list.
    /// </summary>
    private void ApplyLists(JsonObject o, long? savedAt)
    {
        var lists = (TsdJson.Arr(o, "pickLists") ?? new JsonArray())
            .Select(n => PickList.Parse(n as JsonObject))
            .OfType<PickList>()
            .ToList();
        Update(s => s with
        {
            Lists = Ordered(lists),
            Loading = false,
            ListsSavedAtMs = savedAt,
            ListsError = null,
        });
    }

    // мої → незайняті → чужі
    public IReadOnlyList<PickList> Ordered(IReadOnlyList<PickList> lists) =>
        lists
            .OrderBy(l => l.Pickers.Contains(_who.Sub) ? 0 : l.Status == PickStatus.New ? 1 : 2)
            .ToList();

    /// <summary>
    /// Гаряче відкриття — документ з кешу, навіть без мережі.
    /// </summary>
    public async Task OpenAsync(string pickListId)
    {
        // Shows something at once: the cached document if it parses, otherwise the header row from
        // the loaded lists. It then asks the backend for the full document. The cursor is reset so
        // that focus, skips, cell and place from a previous list do not carry over.
        var ss = await _store.LoadAsync().ConfigureAwait(false);
        var cached = ss.Docs.GetValueOrDefault(pickListId);
        var cachedDoc = cached != null ? PickList.Parse(TsdJson.ParseObject(cached.Json)) : null;
        var head = State.Lists.FirstOrDefault(l => l.Id == pickListId);
        Update(s => s with
        {
            OpenId = pickListId,
            Open = cachedDoc ?? head,
            OpenSavedAtMs = cached?.AtMs,
            OpenError = null,
            Cursor = new PickCursor(),
        });
        await RefreshOpenAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Also clears ServerRejection, so a pending rejection notice for the closed list goes away.
    /// </summary>
    public void Close() => Update(s => s with
    {
        OpenId = null, Open = null, OpenSavedAtMs = null, OpenError = null,
        Cursor = new PickCursor(), ServerRejection = null,
    });

    /// <summary>
    /// Every branch checks OpenId == id again, because another list may have been opened while the
    /// request was in flight. A late answer for the old list then leaves the state unchanged.
    /// </summary>
    public async Task RefreshOpenAsync()
    {
        if (State.OpenId is not { } id) return;
        switch (await _backend.GetAsync(Base(("pickListId", id))).ConfigureAwait(false))
        {
            case TsdApiResult<JsonObject>.Ok ok:
                // canManage is read from the response envelope beside the document and passed into
                // the parse. A document that fails to parse ends the refresh without touching
                // state or cache.
                var canManage = TsdJson.Bool(ok.Value, "canManage") == true;
                if (PickList.Parse(TsdJson.Obj(ok.Value, "pickList"), canManage) is not { } doc) return;
                // The cache stores the document as re-serialized by PickList.ToJson, not the raw
                // reply.
                await _store.UpdateAsync(st => st with
                {
                    Docs = With(st.Docs, id, new PickCached(doc.ToJson().ToJsonString(), _clock())),
                }).ConfigureAwait(false);
                Update(s => s.OpenId == id
                    ? s with { Open = doc, OpenSavedAtMs = null, OpenError = null }
                    : s);
                break;

            case TsdApiResult<JsonObject>.Network:
                // On a network failure the shown document is kept. OpenError becomes OfflineEmpty
                // only when nothing is shown. A live document (OpenSavedAtMs null) that has events
                // gets stamped with the current time so it shows as stale. A document already
                // stamped, or one without events, is left as it is.
                Update(s => s.OpenId != id
                    ? s
                    : s.Open == null
                        ? s with { OpenError = OfflineEmpty }
                        : s.OpenSavedAtMs != null || !s.Open.HasEvents
                            ? s
                            : s with { OpenSavedAtMs = _clock() });
                break;

            case TsdApiResult<JsonObject>.Failed f:
                Update(s => s.OpenId == id ? s with { OpenError = f.Code } : s);
                break;

            default:
                Update(s => s.OpenId == id ? s with { OpenError = "unauthorized" } : s);
                break;
        }
    }

    // ── Зведення ──────────────────────────────────────────────────

    public PickView? View(PickingState? st = null, PickingStoreState? ss = null)
    {
        // Defaults to the current snapshots. Callers can pass the exact snapshots they hold, for
        // example the one from a Changed event.
        st ??= State;
        ss ??= _store.State;
        var list = st.Open;
        if (list == null) return null;
        // Only this identity's queued items for the open list are overlaid; other identities'
        // outbox items do not affect the view.
        var mine = ss.Outbox
            .Where(i => i.PickListId == list.Id && i.Identity == _who.Identity)
            .Select(i => i.Event)
            .OfType<PickEvent>()
            .ToList();
        // Line states are computed from server events plus queued local ones, so a scan counts as
        // collected before it is sent.
        var events = PickingLogic.Merged(list.Events, mine);
        var states = PickingLogic.LineStates(list.Lines, events);

        // A queued event makes the operator a picker locally before the server lists them. For
        // example, Pickers [a] and Sub b with one queued event give [a, b]; with no queued events
        // the list stays [a].
        var pickers = mine.Count > 0 && !list.Pickers.Contains(_who.Sub)
            ? [.. list.Pickers, _who.Sub]
            : list.Pickers;
        var status = PickingLogic.Status(list.Status, states.Values, events, pickers);

        // A stored rejection is shown against its line only while its eventOpId is absent from the
        // merged events. A rejection without a line id is not shown here. For two rejections on
        // the same line, the one later in the store wins.
        var known = events.Select(e => e.EventOpId).ToHashSet(StringComparer.Ordinal);
        var rejections = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var r in ss.Rejections)
            if (r.PickListId == list.Id && !known.Contains(r.EventOpId) && r.LineId is { } lineId)
                rejections[lineId] = r.Code;

        return new PickView(
            list, events, states, status,
            PickingLogic.Summary(states.Values),
            PickingLogic.Places(list, events),
            mine, rejections,
            PickingLogic.CurrentLine(list.Lines, states, st.Cursor),
            pickers.Contains(_who.Sub));
    }

    /// <summary>
    /// Counts every queued item of this identity across all lists, including take and pack
    /// commands, not only events.
    /// </summary>
    public int OutboxCount(PickingStoreState? ss = null) =>
        (ss ?? _store.State).Outbox.Count(i => i.Identity == _who.Identity);

    /// <summary>
    /// Focusing a line also disarms substitution, so a substitute armed for another line cannot
    /// land on this one.
    /// </summary>
    public void Focus(string lineId) =>
        Update(s => s with { Cursor = s.Cursor with { Focus = lineId, SubstituteFor = null } });

    /// <summary>
    /// Builds a new set from the old skips plus this line. A line that is already skipped stays
    /// listed once.
    /// </summary>
    public void Skip(string lineId) => Update(s => s with
    {
        Cursor = s.Cursor with { Skipped = new HashSet<string>(s.Cursor.SkippedSet) { lineId }, Focus = null, SubstituteFor = null },
    });

    public void SetPlace(int? no) => Update(s => s with { Cursor = s.Cursor with { PlaceNo = no } });

    /// <summary>
    /// With no open document it returns 1 and leaves the cursor alone. Otherwise it asks
    /// PickingLogic for the next place number and makes that the current place.
    /// </summary>
    public int NewPlace()
    {
        if (View() is not { } v) return 1;
        var no = PickingLogic.NextPlaceNo(v.Places, v.Events);
        SetPlace(no);
        return no;
    }

    /// <summary>
    /// Passing null disarms substitution.
    /// </summary>
    public void ArmSubstitute(string? lineId) =>
        Update(s => s with { Cursor = s.Cursor with { SubstituteFor = lineId } });

    /// <summary>Зайняти ліст: команда <c>take</c> у черзі, без журналу рядка.</summary>
    public async Task TakeAsync()
    {
        // Does nothing if the operator is already a picker or the list status is final. Otherwise
        // it queues a take command with an empty payload, and BodyOf supplies the common fields
        // when it is sent.
        if (State.Open is not { } list) return;
        if (list.Pickers.Contains(_who.Sub) || PickStatuses.IsFinal(list.Status)) return;
        await EnqueueAsync(list.Id, "take", new JsonObject()).ConfigureAwait(false);
        await KickAsync().ConfigureAwait(false);
    }

    // ── Доменне сканування ────────────────────────────────────────

    /// <summary>
    /// Сканування. Якщо скан не несе кількості й марки — береться
    /// <paramref name="manualQty"/>.
    /// </summary>
    public async Task<PickScanOutcome> OnScanAsync(PickScan scan, PickMode mode, double manualQty)
    {
        // No open document, or a final list status, blocks every scan kind before the switch runs.
        if (View() is not { } v) return new(TsdScanEventClass.Blocked);
        if (PickStatuses.IsFinal(v.Status)) return new(TsdScanEventClass.Blocked, new PickMsg.Failed("closed"));
        var cur = State.Cursor;

        // Комірка іншого складу — порушення (cell_wrong).
        switch (scan)
        {
            // A cell from another warehouse is refused before the cursor moves; a cell with no
            // warehouse counts as local. A cell of this warehouse is written to the cursor even
            // when it differs from the current line's cell, and the result is then CellWrong
            // naming the expected cell.
            case PickScan.Cell c:
                if (c.WarehouseId != null && c.WarehouseId != _who.WarehouseId)
                    return new(TsdScanEventClass.CellWrong, new PickMsg.CellWrong(v.Current?.Cell ?? "—"));
                Update(s => s with { Cursor = s.Cursor with { Cell = c.Code } });
                return v.Current?.Cell is { } exp && exp != c.Code
                    ? new(TsdScanEventClass.CellWrong, new PickMsg.CellWrong(exp))
                    : new(TsdScanEventClass.Ok, new PickMsg.CellSet(c.Code));

            // Place labels carry their list id, and a label from another list is blocked.
            case PickScan.Place p:
                if (p.PickListId != v.List.Id) return new(TsdScanEventClass.Blocked, new PickMsg.OtherList());
                SetPlace(p.PlaceNo);
                return new(TsdScanEventClass.Ok, new PickMsg.PlaceSet(p.PlaceNo));

            case PickScan.Unknown u:
                return new(TsdScanEventClass.NotFound, new PickMsg.Unknown(u.Code));

            case PickScan.Blocked b:
                return new(TsdScanEventClass.Blocked, new PickMsg.Blocked(b.Reason));

            // Check mode goes to CheckAsync; every other mode picks, using the cursor read before
            // the switch.
            case PickScan.Product pr:
                return mode == PickMode.Check
                    ? await CheckAsync(v, pr).ConfigureAwait(false)
                    : await PickAsync(v, cur, pr, manualQty).ConfigureAwait(false);

            default:
                return new(TsdScanEventClass.Blocked);
        }
    }

    private async Task<PickScanOutcome> PickAsync(
        PickView v, PickCursor cur, PickScan.Product scan, double manualQty)
    {
        // A marked scan counts as one unit. Otherwise the scanned quantity is used, or manualQty
        // when the scan has none; for example, Qty null and manualQty 3 give 3.
        var qty = scan.Marking == null ? scan.Qty ?? manualQty : 1;
        var handlingUnitSscc = scan.Marking;
        var markings = handlingUnitSscc == null ? [] : (IReadOnlyList<string>)[handlingUnitSscc];

        // In substitute mode, scanning the armed line's own product disarms and retries as a
        // normal pick. Any other product sends a Substitute event capped at the line's remaining
        // quantity. For example, a scan of 5 against 2 remaining sends 2, and a line with no state
        // sends 0.
        if (cur.SubstituteFor is { } lineId)
        {
            var original = v.List.Lines.FirstOrDefault(l => l.LineId == lineId);
            // The armed line is no longer in the document.
            if (original == null) return new(TsdScanEventClass.Blocked);
            if (scan.ProductId == original.ProductId)
            {
                ArmSubstitute(null);
                return await PickAsync(v, cur with { SubstituteFor = null }, scan, manualQty)
                    .ConfigureAwait(false);
            }
            var taken = Math.Min(qty,
                v.States.GetValueOrDefault(lineId)?.Remaining ?? 0);
            var ev = new PickEvent(_newId(), PickEventKind.Substitute, lineId, taken,
                null, scan.ProductId, null, null, null, _who.Sub, NowIso());
            return await SubmitAsync(v, ev, () =>
            {
                ArmSubstitute(null);
                return new PickMsg.SubstituteSent(scan.Name);
            }).ConfigureAwait(false);
        }

        // LineForPick picks the target line from the product, the line states, the current line
        // and the scanned cell. If it finds none, a product that appears in the list is reported
        // as over plan, and any other product as not in the list.
        var line = PickingLogic.LineForPick(v.List.Lines, v.States, scan.ProductId, v.Current, cur.Cell);
        if (line == null)
            return v.List.Lines.Any(l => l.ProductId == scan.ProductId)
                ? new(TsdScanEventClass.OverPlan, new PickMsg.AlreadyCollected(scan.Name))
                : new(TsdScanEventClass.Extra, new PickMsg.NotInList(scan.Name));

        // Одна штрихкод-марка = одна одиниця.
        var soOneStickerQty = handlingUnitSscc != null
            ? 1.0
            : qty;
        // The cell goes on the event only when the line expects one, and the place number is
        // whatever the cursor holds, possibly null.
        var ev2 = new PickEvent(_newId(), PickEventKind.Pick, line.LineId, soOneStickerQty,
            markings, null, null, cur.PlaceNo,
            line.Cell != null ? cur.Cell : null, _who.Sub, NowIso());
        var outcome = await SubmitAsync(v, ev2, () => new PickMsg.Collected(scan.Name, soOneStickerQty))
            .ConfigureAwait(false);
        // Після підтвердження — курсор на наступний незібраний рядок.
        if (outcome.Feedback is TsdScanEventClass.Ok or TsdScanEventClass.CellWrong)
            Update(s => s with { Cursor = s.Cursor with { Focus = null } });
        return outcome;
    }

    /// <summary>
    /// Checking is allowed only in checkable statuses. With check-by-other on, the first lookup
    /// passes Sub so that PickingLogic can exclude lines this operator may not check. If that finds
    /// nothing but an unrestricted lookup does, the scan is blocked as CheckByOther rather than
    /// reported as missing.
    /// </summary>
    private async Task<PickScanOutcome> CheckAsync(PickView v, PickScan.Product scan)
    {
        if (!PickStatuses.IsCheckable(v.Status))
            return new(TsdScanEventClass.Blocked, new PickMsg.Failed("invalid_transition"));
        var checkByOther = _checkByOther();
        var line = PickingLogic.LineForCheck(v.List.Lines, v.States, v.Events, scan.ProductId,
            checkByOther ? _who.Sub : null);
        if (line == null)
        {
            if (checkByOther && PickingLogic.LineForCheck(v.List.Lines, v.States, v.Events,
                    scan.ProductId, null) != null)
                return new(TsdScanEventClass.Blocked, new PickMsg.CheckByOther());
            // Without a checkable line, the product counts as over plan when some line for it, or
            // for an accepted substitute of it, has a covered quantity above 1e-9. Otherwise it is
            // reported as not collected.
            return v.List.Lines.Any(l =>
                   (l.ProductId == scan.ProductId
                    || (v.States.GetValueOrDefault(l.LineId)?.SubstituteAccepted
                            .ContainsKey(scan.ProductId) ?? false))
                   && (v.States.GetValueOrDefault(l.LineId)?.Covered ?? 0) > 1e-9)
                ? new(TsdScanEventClass.OverPlan, new PickMsg.AlreadyCollected(scan.Name))
                : new(TsdScanEventClass.Extra, new PickMsg.NotCollected(scan.Name));
        }

        // An unmarked scan checks its quantity, or 1 if it has none, capped at the line's ToCheck.
        // For example, Qty 4 with 3 left to check gives 3. A marked scan checks one unit.
        var qty = scan.Marking == null
            ? Math.Min(scan.Qty ?? 1, v.States.GetValueOrDefault(line.LineId)?.ToCheck ?? 0)
            : 1;
        var ev = new PickEvent(_newId(), PickEventKind.Check, line.LineId, qty,
            scan.Marking is { } m ? [m] : [], null, null, null, null, _who.Sub, NowIso());
        return await SubmitAsync(v, ev, () => new PickMsg.Checked(scan.Name)).ConfigureAwait(false);
    }

    /// <summary>
    /// Нестача. <c>qty</c>=null — решта рядка.
    /// </summary>
    public async Task<PickScanOutcome> ReportShortAsync(string lineId, double? qty = null)
    {
        // A null qty means the whole remaining quantity. A result at or below 1e-9, including a
        // line with no state, is blocked before any event is created.
        if (View() is not { } v) return new(TsdScanEventClass.Blocked);
        var q = qty ?? v.States.GetValueOrDefault(lineId)?.Remaining ?? 0;
        if (q <= 1e-9)
            return new(TsdScanEventClass.Blocked);
        var ev = new PickEvent(_newId(), PickEventKind.Short, lineId, q,
            null, null, null, null, null, _who.Sub, NowIso());
        return await SubmitAsync(v, ev,
            () =>
            {
                Update(s => s with { Cursor = s.Cursor with { Focus = null } });
                return new PickMsg.ShortSent();
            }).ConfigureAwait(false);
    }

    public async Task<PickScanOutcome> UndoAsync()
    {
        if (View() is not { } v) return new(TsdScanEventClass.Blocked);
        // UndoLast builds an undo event from this operator's events, or returns null when there is
        // nothing to undo. The undo event then goes through the same validation and outbox as a
        // scan.
        if (PickingLogic.UndoLast(v.Events, _who.Sub, _newId, NowIso()) is not { } ev)
            return new(TsdScanEventClass.Blocked, new PickMsg.NothingToUndo());
        return await SubmitAsync(v, ev, () => new PickMsg.Undone()).ConfigureAwait(false);
    }

    /// <summary>Вага місця — окрема команда <c>pack</c>: подія відбору її не несе.</summary>
    public async Task SetPlaceWeightAsync(int placeNo, int grams)
    {
        // The weight is queued as its own pack command carrying one place entry, and a sync is
        // started right away.
        if (State.Open is not { } list) return;
        await EnqueueAsync(list.Id, "pack", new JsonObject
        {
            ["places"] = new JsonArray(new JsonObject { ["placeNo"] = placeNo, ["weightG"] = grams }),
        }).ConfigureAwait(false);
        await KickAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Локальна перевірка події, далі — у чергу відправки.
    /// </summary>
    private async Task<PickScanOutcome> SubmitAsync(
        PickView v, PickEvent ev, Func<PickMsg> ok)
    {
        // Validation uses the view built before this scan, including queued events, together with
        // the current cell and check settings. A rejected event is returned with the verdict's
        // feedback and is never queued.
        var verdict = PickingLogic.Validate(v.List, v.Events, v.States, ev,
            _requireCellScan(), _checkByOther(), _who.Sub);
        if (verdict is PickVerdict.Reject r)
        {
            var msg = r.Code switch
            {
                "cell_required" => (PickMsg)new PickMsg.CellRequired(),
                "check_by_other" => new PickMsg.CheckByOther(),
                _ => new PickMsg.Rejected(r.Code),
            };
            return new(r.Feedback, msg);
        }
        // A verdict that is neither Accept nor Reject blocks.
        if (verdict is not PickVerdict.Accept a) return new(TsdScanEventClass.Blocked);
        // The event is queued before ok() runs, so callback side effects such as disarming or
        // clearing focus happen only once the event is stored. The sync starts after the message
        // is built.
        await EnqueueAsync(v.List.Id, "event", ev.ToJson()).ConfigureAwait(false);
        var message = ok();
        await KickAsync().ConfigureAwait(false);
        var line = v.List.Lines.FirstOrDefault(l => l.LineId == ev.LineId);
        // An accepted verdict can still carry CellWrong feedback. If the line expects a cell, the
        // message then names that cell instead of the success text.
        return new(a.Feedback,
            a.Feedback == TsdScanEventClass.CellWrong && line?.Cell is { } cell
                ? new PickMsg.CellWrong(cell)
                : message);
    }

    private Task EnqueueAsync(string pickListId, string action, JsonObject payload)
    {
        // Each item gets its own id and queue time and carries the full identity, owner, warehouse
        // and station. This lets BodyOf build the request from the item alone. Items are appended,
        // so send order follows enqueue order.
        var item = new PickOutItem(_newId(), _who.Identity, _who.OwnerId, _who.WarehouseId,
            pickListId, _who.StationId, action, payload, _clock());
        return _store.UpdateAsync(st => st with { Outbox = [.. st.Outbox, item] });
    }

    // ── Введення (не через sync) ──────────────────────────────────

    public async Task<PickMsg> ResolveAsync(string lineId, PickDecision decision,
        string? substituteProductId = null)
    {
        // Resolution is sent directly and needs the network. Each call uses a new eventOpId and a
        // new command key, unlike outbox batches, whose key is kept across retries.
        if (State.Open is not { } list) return new PickMsg.Failed("not_found");
        var decisionObj = TsdJson.Obj(
            ("eventOpId", _newId()),
            ("lineId", lineId),
            ("decision", PickWire.Wire(decision)),
            ("substituteProductId", substituteProductId));
        var body = Base(
            ("pickListId", list.Id),
            ("stationId", _who.StationId),
            ("decisions", new JsonArray(decisionObj)));
        var msg = await OnlineAsync(() => _backend.CommandAsync("resolve", body, _newId())).ConfigureAwait(false);
        // Only a successful resolve reloads the document.
        if (msg is PickMsg.Resolved) await RefreshOpenAsync().ConfigureAwait(false);
        return msg;
    }

    public async Task<PickMsg> HandoverAsync(bool skipCheck)
    {
        // Drains the outbox first. If any item of this list and identity is still queued
        // afterwards, handover is refused with WaitQueue, so it is not sent ahead of this device's
        // own events. A false skipCheck becomes null, which Base drops, so the field is sent only
        // when true.
        if (State.Open is not { } list) return new PickMsg.Failed("not_found");
        await SyncAsync().ConfigureAwait(false);
        if (_store.State.Outbox.Any(i =>
                i.PickListId == list.Id && i.Identity == _who.Identity))
            return new PickMsg.WaitQueue();
        var body = Base(
            ("pickListId", list.Id),
            ("stationId", _who.StationId),
            ("skipCheck", skipCheck ? true : (bool?)null));
        var msg = await OnlineAsync(() => _backend.CommandAsync("handover", body, _newId())).ConfigureAwait(false);
        // The document is refreshed whatever the outcome, and a plain success is reported as
        // HandedOver.
        await RefreshOpenAsync().ConfigureAwait(false);
        return msg is PickMsg.Resolved ? new PickMsg.HandedOver() : msg;
    }

    private async Task<PickMsg> OnlineAsync(Func<Task<TsdApiResult<JsonObject>>> call)
    {
        // Busy stays set for the whole call, and the finally clause clears it even if the call
        // throws.
        Update(s => s with { Busy = true });
        try
        {
            return await call().ConfigureAwait(false) switch
            {
                TsdApiResult<JsonObject>.Ok => new PickMsg.Resolved(),
                TsdApiResult<JsonObject>.Failed f => new PickMsg.Failed(f.Code),
                TsdApiResult<JsonObject>.Network => new PickMsg.NeedNetwork(),
                _ => new PickMsg.Failed("unauthorized"),
            };
        }
        finally { Update(s => s with { Busy = false }); }
    }

    // ── Відправка ─────────────────────────────────────────────────

    public async Task<bool> SyncAsync()
    {
        // Returns true when this identity has nothing left unsent. Lists whose groups got a server
        // answer are collected in touched, and the open document is refreshed afterwards only if
        // it is among them.
        var touched = new HashSet<string>(StringComparer.Ordinal);
        await _drainLock.WaitAsync().ConfigureAwait(false);
        bool allSent;
        try
        {
            // When offline, no request is made. The result is false and the hook fires only if
            // this identity has queued items; with an empty queue it returns true.
            if (!_isOnline())
            {
                var mine = (await _store.LoadAsync().ConfigureAwait(false)).Outbox
                    .Any(i => i.Identity == _who.Identity);
                if (mine) _onQueuedOffline();
                return !mine;
            }

            Update(s => s with { Sending = true });
            allSent = true;
            try
            {
                while (true)
                {
                    // The queue is reloaded from the store on each pass, so items queued during
                    // the drain are picked up in the same run.
                    var queue = (await _store.LoadAsync().ConfigureAwait(false)).Outbox
                        .Where(i => i.Identity == _who.Identity).ToList();
                    if (queue.Count == 0) break;
                    var head = queue[0];
                    var group = GroupOf(queue, head);
                    var key = group[0].BatchKey;
                    // A new group gets its key written to the store before sending. After a
                    // network failure the retry then finds the same key, and GroupOf rebuilds the
                    // same group for it.
                    if (key == null)
                    {
                        var newKey = _newId();
                        var ids = group.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
                        await _store.UpdateAsync(st => st with
                        {
                            Outbox = st.Outbox.Select(i => ids.Contains(i.Id) ? i with { BatchKey = newKey } : i).ToList(),
                        }).ConfigureAwait(false);
                        key = newKey;
                    }
                    var result = await _backend.CommandAsync(
                        head.Action, BodyOf(group), key).ConfigureAwait(false);
                    // Ok and Failed both settle the group, which removes it from the outbox. A
                    // Failed code becomes a rejection for every event in the group.
                    if (result is TsdApiResult<JsonObject>.Ok ok)
                        await SettleAsync(group, ok.Value, null).ConfigureAwait(false);
                    else if (result is TsdApiResult<JsonObject>.Failed f)
                        await SettleAsync(group, null, f.Code).ConfigureAwait(false);
                    else
                    {
                        // Network and authorization failures keep the group queued, add one to
                        // Attempts, record the error and end the drain, leaving later items
                        // untouched.
                        var error = result is TsdApiResult<JsonObject>.Network n ? n.Error : "unauthorized";
                        var ids = group.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
                        await _store.UpdateAsync(st => st with
                        {
                            Outbox = st.Outbox.Select(i => ids.Contains(i.Id)
                                ? i with { Attempts = i.Attempts + 1, LastError = error }
                                : i).ToList(),
                        }).ConfigureAwait(false);
                        allSent = false;
                        break;
                    }
                    touched.Add(head.PickListId);
                }
            }
            finally { Update(s => s with { Sending = false }); }
        }
        finally { _drainLock.Release(); }

        // Runs after the lock is released, once per failed drain.
        if (!allSent) _onQueuedOffline();
        if (State.OpenId is { } open && touched.Contains(open))
            await RefreshOpenAsync().ConfigureAwait(false);
        return allSent;
    }

    // До Batch подій одного ліста поспіль; інша команда — сама.
    private static List<PickOutItem> GroupOf(List<PickOutItem> queue, PickOutItem head)
    {
        // A head that already has a key resends exactly the items stored under that key. A
        // non-event command goes alone. Otherwise the group is the run of unkeyed events of the
        // head's list, up to Batch; for example, [event L1, event L1, pack, event L1] gives the
        // first two.
        if (head.BatchKey is { } key)
            return queue.Where(i => i.BatchKey == key).ToList();
        if (head.Action != "event") return [head];
        return queue.TakeWhile(i =>
            i.Action == "event" && i.PickListId == head.PickListId && i.BatchKey == null)
            .Take(Batch).ToList();
    }

    private static JsonObject BodyOf(List<PickOutItem> group)
    {
        // Common fields come from the first item, since all items of a group share the list.
        var first = group[0];
        var body = new JsonObject
        {
            ["userId"] = first.OwnerId, ["warehouseId"] = first.WarehouseId,
            ["pickListId"] = first.PickListId,
        };
        if (first.StationId != null) body["stationId"] = first.StationId;
        // An event group sends each item's wire event, skipping items without one. Other commands
        // copy their payload fields as deep clones, because a JsonNode can belong to only one
        // parent.
        if (first.Action == "event")
            body["events"] = new JsonArray(group
                .Select(i => i.Event?.ToWire())
                .OfType<JsonObject>()
                .Select(e => (JsonNode)e).ToArray());
        else
            foreach (var (k, v) in first.Payload) body[k] = v?.DeepClone();
        return body;
    }

    // Розбір відповіді сервера для групи: відмови, свіжий документ, очищення черги.
    private async Task SettleAsync(List<PickOutItem> group,
        JsonObject? body, string? failed)
    {
        var byEvent = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        // Per-event results are indexed by eventOpId for the lookup below.
        if (TsdJson.Arr(body!, "results") is { } results)
            foreach (var node in results)
                if (node is JsonObject o && TsdJson.Str(o, "eventOpId") is { } eventOpId)
                    byEvent[eventOpId] = o;

        var now = _clock();
        var rej = new List<PickRejection>();
        foreach (var item in group)
        {
            if (item.Event is not { } ev) continue;
            // A whole-command failure rejects every event in the group. Otherwise only results
            // whose state is "rejected" count, with "rejected" as the code when none is given.
            // Take and pack items produce no rejection.
            var code = failed ?? (byEvent.GetValueOrDefault(ev.EventOpId) is { } r &&
                                  TsdJson.Str(r, "state") == "rejected"
                ? TsdJson.Str(r, "code") ?? "rejected" : null);
            if (code != null)
                rej.Add(new PickRejection(ev.EventOpId, item.PickListId, ev.LineId, code, now));
        }

        var listId = group[0].PickListId;
        // current is the open document only when it is the list this group belongs to.
        var current = State.Open is { Id: var id } l && id == listId ? l : null;
        var listObj = TsdJson.Obj(body!, "pickList");
        // A returned document is used only if it parses and its id matches the group's list.
        // canManage is carried over from the open document, or false if none is open.
        var parsed = listObj != null
                     && PickList.Parse(listObj, current?.CanManage ?? false) is { } p && p.Id == listId
            ? p
            : null;
        var rejectedIds = rej.Select(r => r.EventOpId).ToHashSet(StringComparer.Ordinal);
        // A returned document with an "events" key is used as it is. Without that key, the open
        // document's events are merged with this group's non-rejected events. For example, an open
        // list with 3 events and a group of 2 events, 1 of them rejected, merges 3 and 1. With no
        // open document there is no fresh copy.
        var fresh = parsed == null
            ? null
            : listObj!.ContainsKey("events")
                ? parsed
                : current == null
                    ? null
                    : parsed with
                    {
                        Events = PickingLogic.Merged(current.Events,
                            group.Select(i => i.Event).OfType<PickEvent>()
                                .Where(e => !rejectedIds.Contains(e.EventOpId)).ToList()),
                    };
        // Applied only while that list is still the open one.
        if (fresh != null)
            Update(s => s.OpenId == listId
                ? s with { Open = fresh, OpenSavedAtMs = null, OpenError = null }
                : s);

        // One store update removes the whole group, appends every rejection and, when there is a
        // fresh document, replaces its cached copy.
        await _store.UpdateAsync(st =>
        {
            var ids = group.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
            return st with
            {
                Outbox = st.Outbox.Where(i => !ids.Contains(i.Id)).ToList(),
                Rejections = [.. st.Rejections, .. rej],
                Docs = fresh == null ? st.Docs : With(st.Docs, listId, new PickCached(fresh.ToJson().ToJsonString(), now)),
            };
        }).ConfigureAwait(false);

        // Only the last rejection goes to ServerRejection for the notice; all of them stay in the
        // store for View.
        if (rej.Count > 0)
            Update(s => s with { ServerRejection = rej[^1] });
    }

    /// <summary>
    /// Returns a copy with ordinal keys in which key is set to value; the input map is left
    /// unchanged.
    /// </summary>
    private static Dictionary<string, PickCached> With(
        IReadOnlyDictionary<string, PickCached> m, string key, PickCached value) =>
        new(m, StringComparer.Ordinal) { [key] = value };

    /// <summary>
    /// Clears only the notice; stored rejections still mark their lines in View.
    /// </summary>
    public void AckRejection() => Update(s => s with { ServerRejection = null });
}

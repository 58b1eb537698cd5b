using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Tsd.Cells;

/// <summary>
/// Контроллер экранов размещения и перемещения по ячейкам. Открытие черновика
/// и добавление строк — через <see cref="TsdSessionClient"/>; строки
/// собираются как <see cref="TsdCommands.LineDraft"/>.
/// </summary>
public sealed class CellsController
{
    public CellsController(
        TsdOperationKind kind,
        TsdSessionClient.Who who,
        TsdSessionClient sessions,
        CellsStore store,
        ICellsBackend backend,
        Func<Task<CellsView>> snapshotView,
        Func<long>? clock = null,
        Func<string>? newId = null)
    {
        // Only the two cell modes are accepted; any other operation kind fails here so that
        // Putaway can be a simple two-way switch.
        if (kind is not (TsdOperationKind.Putaway or TsdOperationKind.Relocation))
            throw new ArgumentException(
                $"cells controller: {TsdOperationKinds.Wire(kind)}", nameof(kind));
        Kind = kind;
        _who = who;
        _sessions = sessions;
        _store = store;
        _backend = backend;
        _snapshotView = snapshotView;
        // The default clock gives Unix milliseconds in UTC. The same value feeds Uuid7, the line
        // timestamps and the store's UpdatedAtMs.
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Ids are generated from the injected clock, so a fixed test clock also fixes id ordering.
        _newId = newId ?? (() => Uuid7.Generate(_clock()));
    }

    public TsdOperationKind Kind { get; }

    /// <summary>
    /// true — акцепт (держим товар, ставим на ячейку), false — перемещение
    /// (берём из ячейки, переносим).
    /// </summary>
    public bool Putaway => Kind == TsdOperationKind.Putaway;

    private readonly TsdSessionClient.Who _who;
    private readonly TsdSessionClient _sessions;
    private readonly CellsStore _store;
    private readonly ICellsBackend _backend;
    private readonly Func<Task<CellsView>> _snapshotView;
    private readonly Func<long> _clock;
    private readonly Func<string> _newId;

    /// <summary>Сериализует EnsureSession (иначе два сканирования открыли бы дубль).</summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private readonly object _lock = new();
    private CellsState _state = new();
    /// <summary>
    /// Server lines and local line states are swapped as whole collections and never changed in
    /// place. Readers just take the current reference without locking.
    /// </summary>
    private volatile IReadOnlyList<CellLine> _serverLines = Array.Empty<CellLine>();
    private volatile IReadOnlyDictionary<string, TsdLocalLine> _lineStates =
        new Dictionary<string, TsdLocalLine>();

    public CellsState State
    {
        get
        {
            lock (_lock)
                return _state;
        }
    }

    public event Action<CellsState>? Changed;

    /// <summary>
    /// Применить изменение состояния; уведомляет только при реальном изменении.
    /// </summary>
    private void Update(Func<CellsState, CellsState> fn)
    {
        CellsState next;
        lock (_lock)
        {
            // The transform runs inside the lock, so it must be quick and must not call back into
            // the controller.
            next = fn(_state);
            // A transform that returns the same instance means "no change", and Changed is not
            // raised.
            if (ReferenceEquals(next, _state))
                return;
            _state = next;
        }
        // Changed is raised outside the lock, so a handler may read State or call Update without
        // deadlocking.
        Changed?.Invoke(next);
    }

    /// <summary>
    /// Подгрузить сохранённые черновики и базовый снимок режима; уже полученный
    /// с сервера снимок не перетирается.
    /// </summary>
    public async Task LoadBaseAsync()
    {
        await _store.LoadAsync().ConfigureAwait(false);
        var v = await _snapshotView().ConfigureAwait(false);
        // A snapshot already taken from the server wins over the cached one, even if
        // RefreshViewAsync finished first.
        Update(s => s.Base.IsFromServer ? s : s with { Base = v });
        Recompute();
    }

    /// <summary>
    /// Обновить базовый снимок режима с сервера (GET cells). При неудаче —
    /// false (показываем прежний). Локальные перемещения накладываются поверх.
    /// </summary>
    public async Task<bool> RefreshViewAsync()
    {
        var r = await _backend.CellsAsync(_who.WarehouseId).ConfigureAwait(false);
        if (r is not TsdApiResult<JsonObject>.Ok ok)
            return false;
        // A successful GET always replaces the base. Local moves are laid over it again by
        // Recompute.
        Update(s => s with { Base = CellsView.FromServer(ok.Value, _clock()) });
        Recompute();
        return true;
    }

    /// <summary>Подгрузить черновики и привязать терминал к уже открытому в контроллере черновику.</summary>
    public async Task AttachAsync(string? sessionId)
    {
        await _store.LoadAsync().ConfigureAwait(false);
        Update(s => s with { SessionId = sessionId });
        Recompute();
    }

    /// <summary>
    /// Подтянуть черновик с сервера (GET session): строки, статус, права
    /// терминала. Без черновика — null. Ошибка сервера попадает в состояние;
    /// session_not_found у ещё не ушедшего открытия ошибкой не считается —
    /// иначе экран моргает ошибкой на каждое открытие черновика.
    /// </summary>
    public async Task<TsdApiResult<JsonObject>?> RefreshAsync()
    {
        var sid = State.SessionId;
        if (sid is null)
            return null;
        var r = await _backend.SessionAsync(_who.WarehouseId, sid).ConfigureAwait(false);
        if (r is TsdApiResult<JsonObject>.Ok ok)
        {
            var s = TsdJson.Obj(ok.Value, "session");
            if (s is not null)
            {
                // Server lines are replaced before the state update, so the Recompute below merges
                // against the new list.
                _serverLines = CellLine.FromSession(s);
                var h = TsdSessionSummary.Parse(s);
                if (h is not null)
                {
                    try
                    {
                        // A failure to cache the header is swallowed, so the screen update still
                        // goes ahead.
                        _sessions.Remember(_who, h);
                    }
                    catch (Exception)
                    {
                        // Кэш заголовка не критичен для экрана.
                    }
                }
                var c = TsdJson.Obj(ok.Value, "can");
                // Fields missing from the response (no header, no "can" flags) keep their previous
                // values and are not reset.
                Update(st => st with
                {
                    Status = h?.Status ?? st.Status,
                    Rev = h?.Rev ?? st.Rev,
                    CanPost = TsdJson.Bool(c, "post") ?? st.CanPost,
                    CanReopen = TsdJson.Bool(c, "reopen") ?? st.CanReopen,
                    ServerError = null
                });
            }
        }
        else if (r is TsdApiResult<JsonObject>.Failed f)
        {
            // Открытие ещё не ушедшего черновика — не ошибка: его ещё нет на
            // сервере. Остальные коды (недоступен, запрещено) — показываем.
            var queued = f.Code == "session_not_found"
                && (await _sessions.QueuedAsync(sid).ConfigureAwait(false))
                    .Any(c => c.Type == "tsd.session.open");
            Update(st => st with { ServerError = queued ? null : f.Code });
        }
        Recompute();
        return r;
    }

    /// <summary>
    /// Локальное состояние строк: ушло / очередь / реджект; статус черновика
    /// (<paramref name="status"/>) — в состояние.
    /// </summary>
    public void OnLocal(IReadOnlyList<TsdLocalLine> lines, TsdSessionStatus? status)
    {
        // Several local entries can share a line id; only the first one is kept.
        _lineStates = lines.GroupBy(l => l.LineOpId)
            .ToDictionary(g => g.Key, g => g.First());
        if (status is { } st)
            Update(s => s.Status != st ? s with { Status = st } : s);
        Recompute();
    }

    /// <summary>Перепросмотреть текущий черновик по локальной очереди.</summary>
    public void SyncLocal()
    {
        var sid = State.SessionId;
        if (sid is null)
            return;
        OnLocal(
            _sessions.Lines(_who, sid),
            _sessions.Session(_who, sid)?.StatusValue);
    }

    /// <summary>
    /// Выбор товара по скану. OverPlan — мягкое предупреждение: кандидат уже
    /// записан в состояние, блока нет.
    /// </summary>
    public CellsOutcome Product(TsdProduct p, double qty, string? markingCode)
    {
        var st = State;
        if (st.Closed)
            return new CellsOutcome(
                TsdScanEventClass.Blocked, CellsMsg.Closed, null);
        if (!Putaway && st.From is null)
            return new CellsOutcome(
                TsdScanEventClass.CellRequired, CellsMsg.ScanFrom, null);
        if (p.Marking && markingCode is null)
            // Маркированный товар принимается только по коду маркировки.
            return new CellsOutcome(
                TsdScanEventClass.MarkingWrong,
                CellsMsg.NeedMarking,
                Args(("name", p.Name)));
        // A code is a duplicate if it is on the current candidate or on any line already in the
        // draft, whether saved or from the server.
        if (markingCode is not null
            && (st.Codes.Contains(markingCode) || CellMoves.HasCode(st.Lines, markingCode)))
            return new CellsOutcome(
                TsdScanEventClass.Duplicate, CellsMsg.Duplicate, null);

        // Выбор другого товара заменяет кандидата; код маркировки — одна штука.
        var same = st.Product?.Id == p.Id;
        // A scanned marking code always adds exactly one unit, whatever qty was passed.
        var add = markingCode is null ? qty : 1;
        // Rounding keeps sums clean: 0.1 + 0.2 gives 0.3 here, not 0.30000000000000004.
        var total = CellsMath.Round6((same ? st.Qty : 0) + add);
        var codes = (same ? st.Codes : Array.Empty<string>())
            .Concat(markingCode is null ? Array.Empty<string>() : new[] { markingCode })
            .ToList();
        // The candidate is stored before the over-plan checks, so a warning never discards the
        // scan.
        Update(s => s with { Product = p, Qty = total, Codes = codes });

        var v = st.View;
        // An empty view means the stock is unknown, and the check is skipped. Eps stops a float
        // tail from raising a false warning.
        if (!Putaway && !v.IsEmpty && total > v.InCell(p.Id, st.From!) + CellsMath.Eps)
            return new CellsOutcome(
                TsdScanEventClass.OverPlan,
                CellsMsg.OverSource,
                Args(("cell", st.From!), ("qty", CellsMath.FmtQty(
                    Math.Max(0, v.InCell(p.Id, st.From!))))));
        // The check runs only when the view lists unplaced goods; otherwise any quantity is
        // allowed.
        if (Putaway && !v.IsEmpty && v.Unplaced.Count > 0
            && total > v.UnplacedOf(p.Id) + CellsMath.Eps)
            return new CellsOutcome(
                TsdScanEventClass.OverPlan,
                CellsMsg.OverUnplaced,
                Args(("qty", CellsMath.FmtQty(v.UnplacedOf(p.Id)))));
        return new CellsOutcome(
            TsdScanEventClass.Ok,
            CellsMsg.PickCell,
            Args(("name", p.Name), ("qty", CellsMath.FmtQty(total))));
    }

    /// <summary>Количество вручную (только без кодов маркировки); сброс товара и ячейки-источника.</summary>
    public void SetQty(double q)
    {
        // Values outside (0, 1 000 000] are ignored without any message.
        if (q <= 0 || q > 1_000_000)
            return;
        // A manual quantity is ignored when there is no product or when codes are present, because
        // then the code count is the quantity.
        Update(s => s.Product is null || s.Codes.Count > 0
            ? s
            : s with { Qty = CellsMath.Round6(q) });
    }

    public void ClearProduct() =>
        Update(s => s with { Product = null, Qty = 0, Codes = Array.Empty<string>() });

    public void ClearFrom() =>
        Update(s =>
            s with { From = null, Product = null, Qty = 0, Codes = Array.Empty<string>() });

    /// <summary>
    /// Выбор ячейки: проверки (закрыт, чужой склад, неизвестная), затем
    /// размещение или шаг перемещения. Ячейка не со скана
    /// (<paramref name="scanned"/> = false) при <paramref name="requireScan"/>
    /// отклоняется.
    /// </summary>
    public async Task<CellsOutcome> CellAsync(
        string labelWarehouseId,
        string code,
        bool scanned,
        bool requireScan)
    {
        var st = State;
        if (st.Closed)
            return new CellsOutcome(
                TsdScanEventClass.Blocked, CellsMsg.Closed, null);
        // The warehouse and known-cell checks come before the scan requirement, so a wrong cell is
        // reported even when it was typed.
        var chk = CheckCell(st.View, labelWarehouseId, code);
        if (chk is not null)
            return chk;
        if (!scanned && requireScan)
            return new CellsOutcome(
                TsdScanEventClass.CellRequired, CellsMsg.ScanRequired, null);

        var p = st.Product;
        if (Putaway)
        {
            // Без товара — только запоминаем ячейку.
            if (p is null)
            {
                // The remembered cell is only shown to the user. No line is written and no draft
                // is opened.
                Update(s => s with { LastCell = code });
                return new CellsOutcome(
                    TsdScanEventClass.Ok,
                    CellsMsg.CellInfo,
                    Args(("cell", code)));
            }
            // Product, quantity and codes come from the snapshot taken on entry; state changes
            // during the await do not affect this line.
            await CommitAsync(p, st.Qty, st.Codes, null, code).ConfigureAwait(false);
            return new CellsOutcome(
                TsdScanEventClass.Ok,
                CellsMsg.Placed,
                Args(
                    ("name", p.Name),
                    ("qty", CellsMath.FmtQty(st.Qty)),
                    ("cell", code)));
        }

        // Перемещение: первая ячейка — источник, вторая (после товара) — цель.
        var from = st.From;
        // Without a source or a product, this scan becomes the new source and the candidate is
        // dropped.
        if (from is null || p is null)
        {
            Update(s =>
                s with { From = code, LastCell = code, Product = null, Qty = 0, Codes = Array.Empty<string>() });
            return new CellsOutcome(
                TsdScanEventClass.Ok, CellsMsg.PickProduct, Args(("cell", code)));
        }
        // Source and target must differ; a same-cell move is rejected without writing anything.
        if (code == from)
            return new CellsOutcome(
                TsdScanEventClass.CellWrong, CellsMsg.SameCell, Args(("cell", code)));
        await CommitAsync(p, st.Qty, st.Codes, from, code).ConfigureAwait(false);
        return new CellsOutcome(
            TsdScanEventClass.Ok,
            CellsMsg.Moved,
            Args(
                ("name", p.Name),
                ("qty", CellsMath.FmtQty(st.Qty)),
                ("from", from),
                ("cell", code)));
    }

    /// <summary>
    /// «Всё из ячейки»: отдельная строка на каждый товар источника с его
    /// количеством; маркированные пропускаются. <paramref name="productOf"/> —
    /// карточка товара по id.
    /// </summary>
    public async Task<CellsOutcome> MoveAllAsync(
        string labelWarehouseId,
        string to,
        bool scanned,
        bool requireScan,
        Func<string, TsdProduct?> productOf)
    {
        var st = State;
        if (st.Closed)
            return new CellsOutcome(
                TsdScanEventClass.Blocked, CellsMsg.Closed, null);
        var from = st.From;
        if (from is null)
            return new CellsOutcome(
                TsdScanEventClass.CellRequired, CellsMsg.ScanFrom, null);
        var chk = CheckCell(st.View, labelWarehouseId, to);
        if (chk is not null)
            return chk;
        if (!scanned && requireScan)
            return new CellsOutcome(
                TsdScanEventClass.CellRequired, CellsMsg.ScanRequired, null);
        // Выбор той же ячейки — ошибка ДО проверки пустой ячейки.
        if (to == from)
            return new CellsOutcome(
                TsdScanEventClass.CellWrong, CellsMsg.SameCell, Args(("cell", to)));
        int n = 0, skipped = 0;
        // Each item is written as its own awaited line. The draft is opened, at most once, by the
        // first line.
        foreach (var item in st.View.ItemsIn(from))
        {
            var pp = productOf(item.ProductId) ?? new TsdProduct(
                item.ProductId, 0, item.ProductId, "pcs", Array.Empty<string>(),
                null, null, false, false, false, null, "");
            if (pp.Marking)
            {
                skipped++;
                continue;
            }
            await CommitAsync(pp, item.Qty, Array.Empty<string>(), from, to).ConfigureAwait(false);
            n++;
        }
        // Only a source with nothing in it counts as empty. If every item was marked, the result
        // is MarkingIncomplete with n = 0.
        if (n == 0 && skipped == 0)
            return new CellsOutcome(
                TsdScanEventClass.Blocked,
                CellsMsg.NothingInCell,
                Args(("cell", from)));
        return new CellsOutcome(
            skipped > 0 ? TsdScanEventClass.MarkingIncomplete : TsdScanEventClass.Ok,
            CellsMsg.MovedAll,
            Args(
                ("n", n.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("skipped",
                    skipped.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("from", from),
                ("cell", to)));
    }

    /// <summary>Снять последнюю строку — только своя, только черновик.</summary>
    public async Task<bool> UndoAsync()
    {
        var sid = State.SessionId;
        if (sid is null || State.Closed)
            return false;
        var mine = await MyLinesAsync(sid).ConfigureAwait(false);
        var last = CellMoves.LastUndoable(Putaway, mine);
        if (last is not { } lm)
            return false;
        var (ln, from) = lm;
        // An empty target is sent as null, not as an empty string.
        var to = CellMoves.ToOf(Putaway, ln);
        // Undo does not delete anything. It appends a compensating line with the negated quantity
        // and the same cells and codes, with no unit or name.
        await CommitRawAsync(
            sid,
            ln.ProductId,
            null,
            -from,
            ln.CodeList,
            ln.FromCell,
            to.Length == 0 ? null : to,
            null).ConfigureAwait(false);
        return true;
    }

    public async Task SubmitAsync()
    {
        var sid = State.SessionId;
        if (sid is null)
            return;
        await _sessions.SubmitAsync(_who, sid).ConfigureAwait(false);
        // The status is set locally as soon as the queue call returns; the next refresh overwrites
        // it from the server.
        Update(s => s with { Status = TsdSessionStatus.Submitted });
    }

    /// <summary>
    /// «Вернуть» (право reopen) — черновик снова открыт. Статус отражён сразу.
    /// </summary>
    public async Task ReopenAsync()
    {
        var sid = State.SessionId;
        if (sid is null)
            return;
        await _sessions.ReopenAsync(_who, sid).ConfigureAwait(false);
        Update(s => s with { Status = TsdSessionStatus.Open });
    }

    public async Task CancelAsync()
    {
        var sid = State.SessionId;
        if (sid is null)
            return;
        await _sessions.CancelAsync(_who, sid).ConfigureAwait(false);
        Update(s => s with { Status = TsdSessionStatus.Cancelled });
    }

    private CellsOutcome? CheckCell(CellsView view, string labelWarehouseId, string code) =>
        CellLabels.Check(view, _who.WarehouseId, labelWarehouseId, code) switch
        {
            CellCheck.OtherWarehouse o => new CellsOutcome(
                TsdScanEventClass.CellWrong,
                CellsMsg.OtherWarehouse,
                Args(("warehouse", o.WarehouseId))),
            CellCheck.Unknown u => new CellsOutcome(
                TsdScanEventClass.CellWrong,
                CellsMsg.UnknownCell,
                Args(("cell", u.Code))),
            _ => null
        };

    private static Dictionary<string, string> Args(
        params (string K, string V)[] pairs)
    {
        // Keys are compared ordinally; if a key repeats, the later value wins.
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (k, v) in pairs)
            d[k] = v;
        return d;
    }

    /// <summary>
    /// Черновик для новой строки: свой или открыть. Гонку ручных «Все» и
    /// сканов ячейки сериализуем — иначе два открытия дали бы два черновика.
    /// </summary>
    private async Task<string> EnsureSessionAsync()
    {
        // The check of SessionId and the open call happen under the mutex, so concurrent commits
        // share one draft.
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            var cur = State.SessionId;
            if (cur is not null)
                return cur;
            var sid = await _sessions.OpenAsync(_who, Kind).ConfigureAwait(false);
            // The store entry for the new draft is created or touched before SessionId is
            // published in the state.
            await _store.UpdateAsync(
                sid,
                TsdOperationKinds.Wire(Kind),
                m => m with { UpdatedAtMs = _clock() }).ConfigureAwait(false);
            Update(s => s with { SessionId = sid, Status = TsdSessionStatus.Open });
            return sid;
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Строка: с кодами количество — число кодов, иначе — количество без
    /// кодов. Черновик открывается при первой строке.
    /// </summary>
    private async Task CommitAsync(
        TsdProduct p, double qty, IReadOnlyList<string> codes, string? from, string to)
    {
        var sid = await EnsureSessionAsync().ConfigureAwait(false);
        await CommitRawAsync(
            sid,
            p.Id,
            p.Unit,
            codes.Count > 0 ? codes.Count : qty,
            codes,
            from,
            to,
            p.Name).ConfigureAwait(false);
        // After a commit the candidate is cleared and the target is kept as the last cell.
        Update(s => s with { Product = null, Qty = 0, Codes = Array.Empty<string>(), LastCell = to });
    }

    /// <summary>
    /// Записать строку в локальное хранилище и в очередь черновика.
    /// </summary>
    private async Task CommitRawAsync(
        string sid,
        string productId,
        string? unit,
        double qty,
        IReadOnlyList<string> codes,
        string? from,
        string? to,
        string? name)
    {
        var now = _clock();
        var iso = Envelope.IsoUtc(now);
        var m = new JsonObject();
        // The meta holds only the cells that are present; a putaway line has no fromCell.
        if (from is not null)
            m["fromCell"] = from;
        if (to is not null)
            m["toCell"] = to;
        var d = new TsdCommands.LineDraft(
            _newId(),
            productId,
            null,
            qty,
            iso,
            _who.Sub,
            _who.StationId,
            unit,
            codes.Take(1000).ToList(),
            m);
        // The line is saved locally before it is queued, so it is visible even if queueing fails.
        // It stays Pending until a queue state arrives.
        await _store.AddLineAsync(
            sid,
            TsdOperationKinds.Wire(Kind),
            new CellLine(
                d.LineOpId,
                productId,
                null,
                qty,
                null,
                from,
                to,
                iso,
                _who.Sub,
                d.Codes)
            {
                Pending = true
            },
            now).ConfigureAwait(false);
        await _sessions.AddLinesAsync(
            _who,
            sid,
            [d],
            new Dictionary<string, string> { [d.LineOpId] = name ?? productId })
            .ConfigureAwait(false);
        Recompute();
    }

    private async Task<IReadOnlyList<CellLine>> MyLinesAsync(string sid)
    {
        var meta = await _store.MetaAsync(sid).ConfigureAwait(false);
        return WithStates(meta?.LineList ?? Array.Empty<CellLine>());
    }

    /// <summary>
    /// Наложить локальное состояние очереди на сохранённые строки: реджект,
    /// ожидание или ушло; без локального состояния строка остаётся как есть.
    /// </summary>
    private IReadOnlyList<CellLine> WithStates(IReadOnlyList<CellLine> stored)
    {
        var local = _lineStates;
        // A rejection overrides pending. Any other known state counts as sent.
        return stored.Select(l => local.GetValueOrDefault(l.LineOpId) switch
        {
            null => l,
            { State: TsdSessionClient.LineRejected } ls => l with
            {
                Pending = false,
                Rejected = true,
                RejectCode = ls.Code
            },
            { State: TsdSessionClient.LinePending } => l with { Pending = true },
            _ => l with { Pending = false }
        }).ToList();
    }

    private void Recompute()
    {
        var sid = State.SessionId;
        // Without a draft, only the server lines take part in the merge.
        var mine = WithStates(
            sid is null ? [] : _store.Sessions.GetValueOrDefault(sid)?.LineList ?? []);
        var server = _serverLines;
        Update(st =>
        {
            var lines = CellMoves.Merge(server, mine);
            var moves = CellMoves.Of(Putaway, lines);
            return st with
            {
                Lines = lines,
                Moves = moves,
                View = st.Closed ? st.Base : st.Base.WithMoves(moves)
            };
        });
    }
}

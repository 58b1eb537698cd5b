using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Tsd.Shell;

namespace Garvora.Tsd.Batches;

/// <summary>Строка экрана: партия + наименование + срочность + `DaysLeft` (дней до конца срока,
/// `LotClock`) + последний день. `Known` — наименование взято из снапшота.</summary>
public sealed record ExpiryRow(SnapLot Lot, string ProductName, LotUrgency Urgency, int DaysLeft, string LastDay, bool Known);

/// <summary>Логика списка сроков годности без UI: строки — партии, кроме закрывающихся, со
/// срочностью «истекла», «сегодня» или «скоро»; порядок — по срочности, потом по сроку, потом по
/// имени (без учёта регистра), потом по id партии (стабильно для одинаковых имён).</summary>
public static class ExpiryList
{
    /// <summary>`nowMs` — мс-таймстемп момента расчёта: срочность и `DaysLeft` считают от него.
    /// `zone` — по умолчанию локальная.</summary>
    public static IReadOnlyList<ExpiryRow> Rows(IReadOnlyList<SnapLot> lots, Func<string, string?> name, long nowMs,
        TimeZoneInfo? zone = null, int soonDays = 3)
    {
        var tz = zone ?? TimeZoneInfo.Local;
        var rows = new List<ExpiryRow>();
        foreach (var lot in lots)
        {
            if (lot.State == "closing") continue;                              // закрывающиеся — не в списке
            var urgency = LotClock.Urgency(lot, nowMs, tz, soonDays);
            if (urgency is LotUrgency.Ok or LotUrgency.Undated) continue;     // не срочные — не в списке
            var productName = name(lot.ProductId);
            // A lot with no computable DaysLeft gets 0 here, which places it with same-day rows in
            // the DaysLeft tie-break.
            rows.Add(new ExpiryRow(lot, productName ?? lot.ProductId, urgency, LotClock.DaysLeft(lot, nowMs, tz).GetValueOrDefault(),
                LotClock.LastDay(lot, tz), productName is not null));
        }
        // Urgency is sorted by its numeric enum value, so this order depends on how the enum
        // values are declared.
        return rows
            .OrderBy(r => (int)r.Urgency)                 // expired → today → soon
            .ThenBy(r => r.DaysLeft)
            .ThenBy(r => r.ProductName.ToLowerInvariant(), StringComparer.Ordinal)
            .ThenBy(r => r.Lot.Id, StringComparer.Ordinal)   // равные имена — детерминированно
            .ToList();
    }

    /// <summary>Счётчики строк по степени срочности.</summary>
    public static Counts CountsOf(IReadOnlyList<ExpiryRow> rows)
        => new(Expired: rows.Count(r => r.Urgency == LotUrgency.Expired),
            Today: rows.Count(r => r.Urgency == LotUrgency.Today),
            Soon: rows.Count(r => r.Urgency == LotUrgency.Soon));

    /// <summary>Счётчики сегментов; `Total` — их сумма.</summary>
    public sealed record Counts(int Expired, int Today, int Soon)
    {
        /// <summary>
        /// Total is the sum of the three segments, so it equals the row count only because Rows
        /// already drops Ok and Eternal lots.
        /// </summary>
        public int Total => Expired + Today + Soon;
    }

    /// <summary>Списываемы только активные партии с наименованием из снапшота.</summary>
    public static bool CanWriteOff(ExpiryRow r) => r.Known && r.Lot.State == "active";
}

/// <summary>Позиция списания: товар, код партии, срок и количество.</summary>
public sealed record WriteoffPick(string ProductId, string LotCode, string Expiry, double Qty);

/// <summary>Передача выбранных партий следующему этапу списания: один набор на площадку
/// (`scope`), потребляется один раз.</summary>
public static class BatchHandoff
{
    /// <summary>
    /// Entries are keyed by scope, so a new Offer for the same scope replaces the earlier set
    /// before it is taken.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyList<WriteoffPick>>
        Pending = new(StringComparer.Ordinal);

    /// <summary>Набор позиций для площадки; пустой набор снимает прежний.</summary>
    public static void Offer(string scope, IReadOnlyList<WriteoffPick> picks)
    {
        // Offering an empty set removes the pending entry, so Take then returns null instead of an
        // empty list.
        if (picks.Count == 0) Pending.TryRemove(scope, out _);
        else Pending[scope] = picks;
    }

    /// <summary>Потребляет набор площадки. Без набора — null.</summary>
    public static IReadOnlyList<WriteoffPick>? Take(string scope)
        => Pending.TryRemove(scope, out var picks) ? picks : null;

    /// <summary>Списать весь остаток партии; без положительного остатка — 1.</summary>
    public static WriteoffPick Pick(ExpiryRow r) => new(r.Lot.ProductId, r.Lot.LotCode, r.LastDay, r.Lot.Qty is > 0 ? r.Lot.Qty.Value : 1);
}

/// <summary>Экран «срок годности»: строки — партии, чекбоксы списания по партиям, фильтр
/// степени, выбор по скану, «Выбрать все» просроченные. Списать = `BatchHandoff.Offer`.</summary>
public sealed class ExpiryController
{
    readonly Func<SnapshotMeta?> _meta;
    readonly ISnapshotStore _snapshot;
    readonly string _scope;
    readonly Action<TsdScanEventClass> _feedback;
    readonly Func<long> _clock;
    readonly TimeZoneInfo? _zone;
    readonly Dictionary<string, string?> _names = new(StringComparer.Ordinal);
    readonly HashSet<string> _selected = new(StringComparer.Ordinal);

    public ExpiryController(Func<SnapshotMeta?> meta, ISnapshotStore snapshot, string scope,
        bool canOpenWriteoff, Action<TsdScanEventClass>? feedback = null, Func<long>? clock = null,
        TimeZoneInfo? zone = null)
    {
        _meta = meta; _snapshot = snapshot; _scope = scope;
        CanOpenWriteoff = canOpenWriteoff;
        _feedback = feedback ?? (_ => { });
        _clock = clock ?? (static () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _zone = zone;     // null — локальная зона
    }

    /// <summary>Сбор из контекста операции: списание открываемо, если в контексте есть
    /// `OpenOperation`.</summary>
    public static ExpiryController For(TsdOperationContext ctx)
        => new(ctx.Meta, ctx.Snapshot, ctx.Scope, ctx.OpenOperation is not null, ctx.Feedback);

    public event Action? Changed;
    public bool CanOpenWriteoff { get; }
    public ExpiryFilter Filter { get; private set; } = ExpiryFilter.All;
    public string? ProductFilter { get; private set; }
    public IReadOnlySet<string> Selected => _selected;

    /// <summary>Партии из снапшота (кэшированный разбор `LotsJson`).</summary>
    public IReadOnlyList<SnapLot> Lots => SnapLots.ParseCached(_meta()?.LotsJson);

    /// <summary>Списание разрешено: открываемо И операция списания в снапшоте не выключена
    /// (нет записи — разрешено).</summary>
    public bool WriteoffAllowed => CanOpenWriteoff
        && (_meta()?.Operations.TryGetValue(TsdOperationKind.Writeoff, out var avail) != true || avail.Enabled);

    /// <summary>Строки с именами из снапшота; найденные имена кэшируются.</summary>
    public IReadOnlyList<ExpiryRow> Rows
    {
        get
        {
            var lots = Lots;
            foreach (var id in lots.Select(l => l.ProductId).Distinct())
                if (!_names.ContainsKey(id))
                {
                    var product = _snapshot.Product(_scope, id);
                    // Only found names are cached; a product missing from the snapshot is looked
                    // up again on every Rows read, so it can become Known once the snapshot has
                    // it.
                    if (product is not null) _names[id] = product.Name;
                }
            // The clock is read on each Rows call, so the urgency, DaysLeft and order of rows can
            // change between reads while the screen stays open.
            return ExpiryList.Rows(lots, id => _names.GetValueOrDefault(id), _clock(), _zone);
        }
    }

    public ExpiryList.Counts Counts => ExpiryList.CountsOf(Rows);
    public string? NameOf(string productId) => _names.GetValueOrDefault(productId);

    /// <summary>Показанные сейчас: фильтр степени × `ProductFilter`.</summary>
    public IReadOnlyList<ExpiryRow> Shown => Rows.Where(r =>
        (ProductFilter is null || r.Lot.ProductId == ProductFilter) &&
        Filter switch { ExpiryFilter.Expired => r.Urgency == LotUrgency.Expired,
            ExpiryFilter.Today => r.Urgency == LotUrgency.Today, ExpiryFilter.Soon => r.Urgency == LotUrgency.Soon, _ => true })
        .ToList();

    /// <summary>К списанию — выбранные списываемые строки независимо от фильтра показа.</summary>
    public IReadOnlyList<ExpiryRow> Picks => Rows.Where(r => _selected.Contains(r.Lot.Id) && ExpiryList.CanWriteOff(r)).ToList();

    /// <summary>Чекбокс доступен: списание разрешено И партия списываема.</summary>
    public bool CanCheck(ExpiryRow r) => WriteoffAllowed && ExpiryList.CanWriteOff(r);

    /// <summary>Строка выбрана И её чекбокс доступен.</summary>
    public bool IsChecked(ExpiryRow r) => _selected.Contains(r.Lot.Id) && CanCheck(r);

    /// <summary>«Выбрать все» доступна при разрешённом списании и наличии показанных списываемых просроченных.</summary>
    public bool CanSelectExpired => WriteoffAllowed && Shown.Any(r => r.Urgency == LotUrgency.Expired && ExpiryList.CanWriteOff(r));
    public void SetFilter(ExpiryFilter f) { Filter = f; Changed?.Invoke(); }

    /// <summary>Снимает фильтр по товару; выбор не сбрасывается.</summary>
    public void ShowAll() { ProductFilter = null; Changed?.Invoke(); }

    public void Toggle(ExpiryRow r)
    {
        // A row whose checkbox is disabled is never toggled, so Toggle cannot add a lot that
        // HandOff would drop anyway.
        if (!CanCheck(r)) return;
        // When Remove returns false the id was not selected, so it is added; one call flips the
        // state.
        if (!_selected.Remove(r.Lot.Id)) _selected.Add(r.Lot.Id);
        Changed?.Invoke();
    }

    /// <summary>Выбрать все показанные списываемые просроченные.</summary>
    public void SelectExpired()
    {
        // Only rows passing the current filters are added; Expired rows that the product filter
        // hides are not selected.
        foreach (var r in Shown.Where(r => r.Urgency == LotUrgency.Expired && ExpiryList.CanWriteOff(r))) _selected.Add(r.Lot.Id);
        Changed?.Invoke();
    }

    /// <summary>Скан → товар: фильтр по товару, сброс фильтра степени; совпавшие по партии и сроку
    /// списываемые строки выбираются, если списание разрешено. Отклик — успех, если у товара есть
    /// строки, иначе предупреждение; не найден — `NotFound`.</summary>
    public void OnScan(ScanEvent e)
    {
        var cls = e.Classify(CodeResolver.OptionsFor(_meta()?.Settings));
        var match = CodeResolver.Resolve(_snapshot, _scope, cls);
        if (match is CodeMatch.Product p)
        {
            // Caching the name before Rows runs makes the scanned product's rows Known at once,
            // which lets CanWriteOff pass even when the snapshot lookup for that product returned
            // nothing.
            _names[p.Item.Id] = p.Item.Name;
            ProductFilter = p.Item.Id;
            // The severity filter is reset so the rows picked by this scan are not hidden behind
            // an earlier filter.
            Filter = ExpiryFilter.All;
            var rows = Rows;
            // Selection narrows to rows whose lot and expiry match the scanned code, while the
            // feedback below looks at every row of the product, so a product with rows but no
            // matching lot still gets Success.
            var matched = rows.Where(r => r.Lot.ProductId == p.Item.Id && ExpiryList.CanWriteOff(r)
                && Fefo.Matches(r.Lot, p.Scan.Lot, p.Scan.Expiry, _zone)).ToList();
            // Matches are only added, never removed, so earlier selections outside the current
            // product filter stay in place and still reach Picks.
            if (matched.Count > 0 && WriteoffAllowed) foreach (var r in matched) _selected.Add(r.Lot.Id);
            _feedback(rows.Any(r => r.Lot.ProductId == p.Item.Id) ? TsdScanEventClass.Ok : TsdScanEventClass.Warning);
        }
        else _feedback(TsdScanEventClass.NotFound);
        Changed?.Invoke();
    }

    /// <summary>Передаёт выбранные партии этапу списания; false — списание запрещено или ничего не выбрано.</summary>
    public bool HandOff()
    {
        // Picks ignores the display filter, so a selected row that the current filter hides is
        // still handed off.
        var picks = Picks;
        // An empty selection returns false before Offer, so the set already pending for this scope
        // stays as it is.
        if (!WriteoffAllowed || picks.Count == 0) return false;
        BatchHandoff.Offer(_scope, picks.Select(BatchHandoff.Pick).ToList());
        return true;
    }

    /// <summary>Счётчики сроков годности для главного экрана: без партий — null. `nowMs` —
    /// момент расчёта, по умолчанию — сейчас.</summary>
    public static ExpiryList.Counts? HomeCounts(string? lotsJson, long? nowMs = null)
    {
        var lots = SnapLots.ParseCached(lotsJson);
        // HomeCounts passes the identity as the name lookup, so every row counts as named; only
        // counts are used here, so whether a row is writable does not matter.
        return lots.Count == 0 ? null : ExpiryList.CountsOf(ExpiryList.Rows(lots, _ => _, nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
    }
}

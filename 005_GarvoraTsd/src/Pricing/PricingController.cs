/*
 * Holds the state of one repricing or shelf-label check screen (scanned product, typed price text,
 * active session id, busy flag and message) and passes each edit to PricingFlow. The session id
 * may start null and is replaced by whatever SetPriceAsync or CheckAsync returns, so the first
 * write can open a session. The lists Items, Checked, Wrong and ToPrint are rebuilt from the
 * flow's store and client on every read, and lines listed in Rejected are left out. Changed fires
 * after each state change, on any store change, and on client changes for the current session.
 */
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Sync;

namespace Garvora.Tsd.Pricing;

/// <summary>Контроллер экранов переоценки и проверки ценников: текущий товар,
/// набранное поле цены, печать после применения и ярлыки «на потом».</summary>
public sealed class PricingController
{
    private readonly PricingFlow _flow;
    private readonly ISnapshotStore _snapshot;
    private readonly string _scope;
    private readonly Func<bool> _online;
    private readonly Func<SnapshotMeta> _meta;
    private readonly Func<ScanClassifyOptions> _classify;
    private readonly Action<TsdScanEventClass> _feedback;
    private readonly Func<long> _clock;

    /// <summary>
    /// Optional delegates fall back to ScanClassifyOptions.Default, a no-op feedback and
    /// ScanEvent.NowMs. A client change for another session id does not raise Changed.
    /// </summary>
    public PricingController(PricingFlow flow, ISnapshotStore snapshot, string scope, string sessionId,
        Func<bool> online, Func<SnapshotMeta> meta, Func<ScanClassifyOptions>? classify = null,
        Action<TsdScanEventClass>? feedback = null, Func<long>? clock = null)
    {
        _flow = flow; _snapshot = snapshot; _scope = scope; SessionId = sessionId; _online = online; _meta = meta;
        _classify = classify ?? (() => ScanClassifyOptions.Default);
        _feedback = feedback ?? (_ => { });
        _clock = clock ?? ScanEvent.NowMs;
        flow.Store.Changed += _ => Raise();
        flow.Client.Changed += id => { if (id == SessionId) Raise(); };
    }

    /// <summary>Контроллер из контекста операции ТСД.</summary>
    public static PricingController For(Shell.TsdOperationContext ctx, IPricingPrinter printer,
        PricingStore? store = null) =>
        new(new PricingFlow(ctx.Client, ctx.Who, ctx.Kind, store ?? PricingStore.Shared(ctx.Runtime.Layout, ctx.Who.Identity), printer,
                s => ctx.PostAsync(s, withBase: false), ctx.Runtime.Kick),
            ctx.Snapshot, ctx.Scope, ctx.SessionId, ctx.Online, ctx.Meta, () => ctx.ClassifyOptions, ctx.Feedback);

    public PricingFlow Flow => _flow;
    public TsdOperationKind Kind => _flow.Kind;

    public string? SessionId { get; private set; }
    public TsdProduct? Current { get; private set; }
    public string PriceText { get; set; } = "";
    public bool PrintOnApply { get; set; } = true;
    public bool Busy { get; private set; }
    public PricingMessage? Message { get; private set; }

    public event Action? Changed;
    private void Raise() => Changed?.Invoke();

    public bool Online => _online();
    public string? Currency => _meta()?.Warehouse?.Currency;
    public TsdSettings? Settings => _meta()?.Settings;

    /// <summary>
    /// With no session id there is no session, so Status falls back to Open and Closed is false.
    /// Scans are then accepted.
    /// </summary>
    public TsdLocalSession? Session => SessionId == null ? null : _flow.Client.Session(_flow.Who, SessionId);
    public TsdSessionStatus Status => Session?.StatusValue ?? TsdSessionStatus.Open;
    /// <summary>Закрыта ИЛИ УЖЕ ПЕРЕДАНА — обе оставляют панель рисоваться, но не разрешают второй отправки.</summary>
    public bool Closed => TsdSessionStatuses.IsClosed(Status);
    /// <summary>
    /// An empty list without a session, so Rejected, PendingIds, Items and Checked are computed
    /// from no lines.
    /// </summary>
    private IReadOnlyList<TsdLocalLine> Lines => SessionId == null ? [] : _flow.Client.Lines(_flow.Who, SessionId);
    public IReadOnlyDictionary<string, string> Rejected => PricingFlow.Rejected(Lines);
    public IReadOnlySet<string> PendingIds => PricingFlow.Pending(Lines);
    public IReadOnlyList<LaterLabel> Later => _flow.Store.State.LaterOf(_flow.Who.WarehouseId);
    /// <summary>
    /// Rejected keys go into an ordinal set and are excluded from the effective repricing list. A
    /// new set and list are built on each access.
    /// </summary>
    public IReadOnlyList<RepricedItem> Items => Repricing.Effective(_flow.Store.State.RepricingOf(SessionId), Rejected.Keys.ToHashSet(StringComparer.Ordinal));
    public IReadOnlyList<AuditEntry> Checked => LabelAudit.Latest(_flow.Store.State.AuditOf(SessionId), Rejected.Keys.ToHashSet(StringComparer.Ordinal));
    public IReadOnlyList<AuditEntry> Wrong => LabelAudit.Mismatches(Checked);
    /// <summary>
    /// Correct labels for the mismatches are stamped with the clock value read at this access.
    /// </summary>
    public IReadOnlyList<LaterLabel> ToPrint => PricingFlow.CorrectLabels(Wrong, _clock());

    /// <summary>Скан: карточка товара из каталога. В закрытой сессии скан не
    /// принимается.</summary>
    public void OnScan(ScanEvent e)
    {
        // A blocked scan changes no state and raises no Changed.
        if (Closed) { _feedback(TsdScanEventClass.Blocked); return; }
        switch (CodeResolver.Resolve(_snapshot, _scope, e.Classify(_classify())))
        {
            case CodeMatch.Product p:
                Current = p.Item;
                // In repricing, the price already set for this product is put back into the edit
                // field. In checks, or when the product has no row yet, the field is emptied.
                var row = Kind == TsdOperationKind.Repricing
                    ? Items.FirstOrDefault(i => i.ProductId == p.Item.Id) : null;
                PriceText = row == null ? "" : PriceMath.EditText(row.ToMinor);
                Message = null;
                _feedback(TsdScanEventClass.Ok);
                break;
            case CodeMatch.Ambiguous a:
                _feedback(TsdScanEventClass.Blocked);
                // Lists the names of all matching products, joined by ", ".
                Message = new(new PricingNote(PricingNoteKind.SeveralProducts, string.Join(", ", a.Products.Select(q => q.Name))), true);
                break;
            case CodeMatch.Unknown u:
                _feedback(TsdScanEventClass.NotFound);
                Message = new(new PricingNote(PricingNoteKind.NotInCatalog, u.Code), true);
                break;
            // Any other match kind is a code that resolved to something other than a product.
            default:
                _feedback(TsdScanEventClass.Blocked);
                Message = new(new PricingNote(PricingNoteKind.NotProduct, null), true);
                break;
        }
        Raise();
    }

    /// <summary>
    /// Only JournalWriteException and ArgumentException become a Journal message. Any other
    /// exception propagates and skips the final Raise.
    /// </summary>
    private async Task Guard(Func<Task> action)
    {
        try { await action(); }
        // Ошибка записи журнала показывается сообщением, а не роняет экран.
        catch (JournalWriteException e) { Message = new(new PricingNote(PricingNoteKind.Journal, e.Message), true); }
        catch (ArgumentException e) { Message = new(new PricingNote(PricingNoteKind.Journal, e.Message), true); }
        Raise();
    }

    public Task SetPriceAsync()
    {
        // Current is captured before any await, so a scan during the write cannot change which
        // product is priced.
        var prod = Current; if (prod == null) return Task.CompletedTask;
        var minor = PriceMath.ParseMinor(PriceText);
        // An unparsable price stops here with a message and never reaches the flow.
        if (minor == null) { Message = new(new PricingNote(PricingNoteKind.PriceInvalid, null), true); Raise(); return Task.CompletedTask; }
        return Guard(async () =>
        {
            // The fields are cleared only after a successful write. If a caught error occurs, the
            // product and typed price stay on screen for a retry.
            SessionId = await _flow.SetPriceAsync(SessionId, prod, minor.Value);
            Current = null; PriceText = ""; Message = null;
        });
    }

    /// <summary>
    /// Without a session there is nothing to remove, so the call completes at once.
    /// </summary>
    public Task RemoveAsync(RepricedItem i) =>
        SessionId == null ? Task.CompletedTask : Guard(() => _flow.RemoveAsync(SessionId, i));

    /// <summary>«Передать в базу»: применить переоценку и при необходимости напечатать ярлыки.</summary>
    public async Task ApplyAsync()
    {
        // The id is captured so that StartOver during the await cannot change which session is
        // applied. Busy blocks a second tap, and it is raised before the await so the screen can
        // show it.
        var id = SessionId;
        if (id == null || Busy) return;
        Busy = true; Raise();
        // The flow's message replaces the current one only when it is non-null. The finally block
        // resets Busy even if an uncaught exception escapes Guard.
        try { await Guard(async () => { var m = await _flow.ApplyAsync(id, Online, Items, PrintOnApply, Currency, Settings); if (m != null) Message = m; }); }
        finally { Busy = false; Raise(); }
    }

    /// <summary>Проверка ценника: цена на полке совпадает с карточкой / введена вручную.</summary>
    public Task CheckOkAsync() =>
        Current is { Price: { } p } ? CheckAsync(PriceMath.ToMinor(p)) : Task.CompletedTask;

    public Task CheckTypedAsync()
    {
        var shelf = PriceMath.ParseMinor(PriceText);
        if (shelf == null) { Message = new(new PricingNote(PricingNoteKind.PriceInvalid, null), true); Raise(); return Task.CompletedTask; }
        return CheckAsync(shelf.Value);
    }

    /// <summary>
    /// Shared by the "matches the card" path and the typed-price path. Without a current product it
    /// does nothing.
    /// </summary>
    private Task CheckAsync(long shelfMinor)
    {
        var prod = Current; if (prod == null) return Task.CompletedTask;
        return Guard(async () =>
        {
            var (sid, audit) = await _flow.CheckAsync(SessionId, prod, shelfMinor);
            SessionId = sid;
            // A mismatched audit gives Warning feedback, and a match gives Ok.
            _feedback(audit.Mismatch ? TsdScanEventClass.Warning : TsdScanEventClass.Ok);
            Current = null; PriceText = ""; Message = null;
        });
    }

    /// <summary>Завершить проверку с учётом числа несовпадений; ярлыки «на потом»
    /// убираются через <see cref="ClearLater"/>.</summary>
    public async Task FinishAsync()
    {
        var id = SessionId;
        if (id == null || Busy) return;
        Busy = true; Raise();
        // The number of current mismatches goes to the flow when the check is finished.
        try { await Guard(async () => { var m = await _flow.FinishAsync(id, Online, Wrong.Count); if (m != null) Message = m; }); }
        finally { Busy = false; Raise(); }
    }

    /// <summary>
    /// When defer is true, any returned note is not shown. This method is not wrapped in Guard, so
    /// exceptions reach the caller.
    /// </summary>
    public async Task PrintMismatchesAsync(bool defer)
    {
        var note = await _flow.PrintOrDeferAsync(ToPrint, Currency, Settings, defer);
        if (!defer && note != null) Message = new(note, false);
        Raise();
    }

    public async Task PrintLaterAsync()
    {
        // Deferred labels are always printed now (defer is false), and any returned note is shown
        // as a non-error message.
        var note = await _flow.PrintOrDeferAsync(Later, Currency, Settings, false);
        if (note != null) Message = new(note, false);
        Raise();
    }

    /// <summary>
    /// Removes, for this warehouse, the product ids in the Later list as read at this moment.
    /// </summary>
    public void ClearLater() => _flow.Store.RemoveLater(_flow.Who.WarehouseId, Later.Select(l => l.ProductId));

    /// <summary>«Сделать заново»: забыть сессию, товар и поле цены.</summary>
    public void StartOver()
    {
        // With the session id null, the next SetPriceAsync or CheckAsync passes null to the flow.
        SessionId = null; Current = null; PriceText = ""; Message = null;
        Raise();
    }

    /// <summary>Забыть только текущий товар и поле цены, НЕ сессию.</summary>
    public void ClearCurrent()
    {
        // The session and any message are kept.
        Current = null; PriceText = "";
        Raise();
    }
}

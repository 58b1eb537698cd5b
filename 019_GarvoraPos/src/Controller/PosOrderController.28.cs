using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;
using Garvora.Pos.Catalog;
using Garvora.Pos.Taking;
using RolePermissions = Garvora.Pos.Permissions.RolePermissions;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    public const int LineNoteMax = 140;
    public const int OrderNotesMax = 500;
    private readonly PosControllerServices _s;
    private readonly PosControllerOptions _o;
    private readonly IPosOrdersHost _orders;
    private readonly TimeProvider _time;
    private readonly CashShiftClient _shifts;
    private readonly ReceiptsClient _receipts;
    private readonly GiftCardsClient _giftCards;
    private readonly StoredValueRefundClient _svRefund;
    private readonly DebtLedgerClient _debts;
    private readonly StaffPinClient _pins;
    private readonly PosRiskJournal _risk;
    private readonly PosReceiptIssuer _issuer;
    private readonly CorporateAccountsClient _corporate;
    private readonly PosKdsDraftSender? _kdsDraft;
    private OfflineSaleContext? _offlineSale;
    private PosPermissionsConfig _permissions = null!;
    private Catalog.InventoryIndex? _scanSource;
    private Scan.InventoryIndex? _scanIndex;
    private const string UncategorizedId = "__uncat__";
    private CdnMenu? _rawMenu;
    private string? _rawMenuLocationId;
    private string? _pricedDate;
    private CancellationTokenSource? _menuLoad, _viewLoad, _draftSave;
    private string? _egaisTapNotice;
    public const int TabNameMax = 60;
    private IReadOnlyList<TableCode> _codeCache = Array.Empty<TableCode>();

    /// <summary>The open bills of the host's order list, narrowed to one location
    /// when one is given.</summary>
    public IReadOnlyList<OrderSummary> OpenBills(string? locationId) =>
        _orders.Orders.Orders
            .Where(o => PosStaleBills.IsOpenBill(o, inDraft: false) && (string.IsNullOrEmpty(locationId) || o.LocationId == locationId))
            .ToList();

    /// <summary>Match a scanned bill code against the location's orders and tell what
    /// the scan may do with this tab. Null when the code is not a bill code.</summary>
    public BillScanCheck? BillScanOf(string code)
    {
        var parsed = BillScanCode.Parse(code);
        if (parsed == null) return null;
        var t = T;
        // Falls back to the host's location filter when the tab has no location; an empty or null
        // location matches orders in every location.
        var location = t.Location?.Id ?? _orders.Orders.LocationFilter;
        var match = BillScanCode.Find(_orders.Orders.Orders.Where(o => location is "" or null || o.LocationId == location).ToList(),
            parsed, o => o.OrderId);
        // An inactive tab has no target, so the scan is judged against no current bill.
        var target = t.Active ? t.TargetOrder : null;
        // The tab is busy while it submits, holds unsent lines of its own or of a draft,
        // or has unsaved fields on a bill: then a scan must not offer to add it.
        var busy = t.Active && (t.Submitting || target == null && t.Lines.Count > 0 ||
            t.DraftMode && t.Lines.Count > 0 || target != null && t.FieldsChanged);
        var action = BillScanCode.Action(match?.OrderId, match != null && PosStaleBills.IsOpenBill(match, false),
            target?.OrderId, target != null && !busy && (t.Lines.Count > 0 || t.SentLines.Count > 0) &&
                PosStaleBills.IsOpenBill(target, false));
        return new BillScanCheck(action, match, target, busy);
    }

    public async Task<MoveLinesOutcome> MergeScannedBillAsync(OrderSummary scanned, OrderSummary current, CancellationToken ct = default)
    {
        var source = await LoadMoveSourceAsync(scanned, ct);
        // A block found while loading the source stops the merge before any line moves.
        if (source.Block is { } block) return new MoveLinesOutcome.Blocked(block);
        // Lines with zero or negative quantity are left out; if none remain the scanned bill
        // counts as stale rather than as a failed move.
        var refs = source.Lines.Where(l => l.Quantity > 0).Select(l => new MoveRef(l.LineId, l.Quantity)).ToList();
        if (refs.Count == 0) return new MoveLinesOutcome.Stale();
        // Labelled by the current bill's own number.
        var label = BillScanCode.Label(current.OrderNumber, current.OrderId);
        var outcome = await MoveLinesAsync(scanned, refs, new MoveTarget.Order(current.OrderId, label), ct);
        // Reads the tab again after the await, because the cashier may have switched or closed it
        // while the move ran.
        var now = T;
        // Once the lines moved (or only the source side failed), keep adding items to the
        // current bill if this tab still targets it.
        if ((outcome is MoveLinesOutcome.Done or MoveLinesOutcome.SourceFailed) && now.Active &&
            string.Equals(now.TargetOrder?.OrderId, current.OrderId, StringComparison.OrdinalIgnoreCase))
            StartAddItems(current);
        return outcome;
    }

    private readonly CancellationTokenSource _life = new();
    private readonly Lock _bgLock = new();
    private readonly List<Task> _background = [];
    /// <summary>Orders with a card refund in flight.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _refundsInFlight =
        new(StringComparer.Ordinal);
    /// <summary>Gift card part payments per order, merged into order files that lack them.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyList<OrderPartialPayment>> _giftCardParts = new(StringComparer.Ordinal);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, OrderCorporate> _corporateApplied = new(StringComparer.Ordinal);
    public StateCell<TakingUi> Taking { get; } = new(new TakingUi());
    public StateCell<TicketDraft?> PendingDraft { get; } = new(null);
    public StateCell<PinOperator?> ActiveOperator { get; } = new(null);
    /// <summary>The receipt a sale is exchanged for. Null when there is no exchange
    /// in progress.</summary>
    public StateCell<string?> ExchangeForReceiptId { get; } = new(null);
    private readonly Dictionary<string, Scan.BoundCode> _boundCodes = new(StringComparer.Ordinal);
    private readonly Lock _boundLock = new();

    private IReadOnlyDictionary<string, ScanProduct> _priceMirrors = new Dictionary<string, ScanProduct>();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PosViewSettings> _viewSettingsCache = new(StringComparer.Ordinal);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, VoidMeta> _voidMetas = new(StringComparer.Ordinal);

    public Func<RolePermissions?>? VoidPermissions { get; set; } = () => null;

    private volatile IReadOnlyDictionary<string, CdnMenuItem> _companionItems = new Dictionary<string, CdnMenuItem>();

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _sessionLineIds =
        new(StringComparer.Ordinal);

    public PosOrderController(PosControllerServices services, PosControllerOptions? options = null)
    {
        _s = services;
        _o = options ?? new();
        _orders = services.Orders;
        _time = _o.Time;
        Texts = new PosControllerTexts(_o.Text);
        _shifts = new CashShiftClient(services.Post, services.FiscalDayMirror);
        _receipts = new ReceiptsClient(services.Post, services.ReceiptsDb);
        _giftCards = new GiftCardsClient(services.Post);
        _corporate = new CorporateAccountsClient(services.Post);
        _svRefund = new StoredValueRefundClient(services.Post);
        _debts = new DebtLedgerClient(services.Post);
        _pins = new StaffPinClient(services.Post, services.Put);
        _risk = new PosRiskJournal(
            services.OwnerId,
            services.RiskUpload ?? ((_, _, _) => Task.CompletedTask),
            (ev, ct) => PosRiskEvents.PostAsync(services.Post, ev, ct),
            _time,
            onError: (e, m) => _o.OnError?.Invoke(e, m));
        _issuer = new PosReceiptIssuer(_orders.Actions, _receipts, services.Fiscal, _time, services.ReceiptsJournal, services.SaleSagas);
        _offlineSale = RestoreOfflineSale();
        var ticketSync = services.TicketSync;
        if (ticketSync != null) ticketSync.Delta += OnRemoteTicketDelta;
        var kdsDraft = services.KdsDraft;
        if (kdsDraft is not null)
        {
            _kdsDraft = new PosKdsDraftSender(Taking, kdsDraft, _time, _life.Token);
            _kdsDraft.Start();
        }
    }

    /// <summary>Ask the KDS draft sender to push now.</summary>
    public void KickKdsDraft() => _kdsDraft?.Kick();

    public PosControllerTexts Texts { get; set; }
    public PosReceiptIssuer Issuer => _issuer;
    private TakingUi T => Taking.Value;
    private TakingUi SetTaking(Func<TakingUi, TakingUi> change) => Taking.Update(change);

    public void SetTableCodes(IReadOnlyList<TableCode> codes) => _codeCache = codes;

    /// <summary>Host reset: all taking/pending/idle state.</summary>
    public void Clear()
    {
        _s.TicketSync?.Stop();
        SetOfflineSale(null);
        CancelJob(ref _draftSave);
        // Taking state is reset before the stored drafts are cleared in the background, so the
        // screen empties at once.
        Taking.Value = new();
        PendingDraft.Value = null;
        var store = _s.Drafts;
        // Clearing the draft store runs in the background, so Clear does not wait for it to
        // finish.
        if (store != null) Launch(async ct => await store.ClearAllAsync(ct));
        ActiveOperator.Value = null;
        ExchangeForReceiptId.Value = null;
        // The permissions are left unset here and must be loaded again before they are read.
        _permissions = null!;
        _giftCardParts.Clear();
        _corporateApplied.Clear();
    }
    /// <summary>Completes when every background effect launched so far has finished.
    /// App shutdown and tests drain this; in steady state nothing blocks on it.</summary>
    public async Task IdleAsync()
    {
        // Loops because a task awaited here may itself launch more background work; it returns
        // only when a snapshot taken under the lock finds nothing pending.
        while (true)
        {
            Task[] pending;
            using (_bgLock.EnterScope())
            {
                // Completed tasks are pruned before each snapshot, so the list only holds work
                // still running and does not grow across the controller's life.
                _background.RemoveAll(t => t.IsCompleted);
                pending = _background.ToArray();
            }
            if (pending.Length == 0) return;
            await Task.WhenAll(pending);
        }
    }

    public async ValueTask DisposeAsync()
    {
        var ticketSync = _s.TicketSync;
        if (ticketSync != null)
        {
            // Unsubscribing before Stop means no remote delta reaches the controller while it
            // shuts down.
            ticketSync.Delta -= OnRemoteTicketDelta;
            ticketSync.Stop();
        }
        _kdsDraft?.Stop();
        // Cancels first so IdleAsync drains tasks that are already stopping instead of waiting on
        // live work.
        await _life.CancelAsync();
        // A cancelled background task can rethrow on the await; during dispose that is expected
        // and ignored.
        try { await IdleAsync(); } catch (OperationCanceledException) { }
        _life.Dispose();
    }

    /// <summary>Fire-and-track: cancelled on dispose, errors routed to
    /// OnError — nothing awaits a background refresh or verification.</summary>
    private void Launch(Func<CancellationToken, Task> work) => Track(Run(work, _life.Token));

    /// <summary>The job slot's source is cancelled and replaced on the next call, so a
    /// flow that runs again first cancels the prior run.</summary>
    private CancellationToken StartJob(ref CancellationTokenSource? slot)
    {
        // The prior run is cancelled before its slot is replaced, so at most one run per slot
        // keeps a live token.
        slot?.Cancel();
        // Linked to the controller's life token, so disposing the controller also cancels every
        // job.
        slot = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        return slot.Token;
    }

    private static void CancelJob(ref CancellationTokenSource? slot)
    {
        slot?.Cancel();
        slot = null;
    }

    /// <summary>Like <see cref="Launch"/> but under a supplied token — the menu-load
    /// job's own, cancelled and replaced when a newer load starts.</summary>
    private void LaunchJob(CancellationToken ct, Func<CancellationToken, Task> work) => Track(Run(work, ct));

    private void Track(Task t)
    {
        // A task that already finished is never added, so synchronous work leaves no entry to
        // prune.
        if (t.IsCompleted) return;
        using (_bgLock.EnterScope()) _background.Add(t);
    }

    private async Task Run(Func<CancellationToken, Task> work, CancellationToken ct)
    {
        // Cancellation is swallowed only when this job's own token asked for it; a cancellation
        // from anywhere else counts as a failure and is reported through OnError.
        try { await work(ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception e) { _o.OnError?.Invoke(e, "pos background task failed"); }
    }

    /// <summary>The options' delay when one is supplied, else a wait on the
    /// controller's own clock.</summary>
    private Task Delay(TimeSpan d, CancellationToken ct) =>
        _o.Delay?.Invoke(d, ct) ?? Task.Delay(d, _time, ct);

    /// <summary>
    /// Always UTC with millisecond precision and a literal Z, formatted with the invariant culture
    /// so the locale never changes the digits.
    /// </summary>
    private string NowIso() => _time.GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    private string NewOrderId() => _o.NewOrderId?.Invoke() ?? Ticket.NewOrderId();
    private string NewLineId() => _o.NewLineId?.Invoke() ?? Ticket.NewLineId();

    /// <summary>The location's currency, GEL when the location is unknown.</summary>
    private string CurrencyFor(string? locationId) =>
        _orders.Orders.Locations.FirstOrDefault(l => l.Id == locationId)?.Currency ?? "GEL";
    /// <summary>
    /// Falls through in order: the given id, then the home location only when no id was given, then
    /// the host's location filter, then the first known location. Null only when there are no
    /// locations.
    /// </summary>
    private LocationInfo? LocationFor(string? id)
    {
        var ui = _orders.Orders;
        // The home location is asked for only when the caller passed no id; a given id that
        // matches nothing skips it.
        var home = id == null ? _s.HomeLocationId?.Invoke() : null;
        return ui.Locations.FirstOrDefault(l => l.Id == id)
            ?? (home == null ? null : ui.Locations.FirstOrDefault(l => l.Id == home))
            ?? ui.Locations.FirstOrDefault(l => l.Id == ui.LocationFilter)
            ?? ui.Locations.FirstOrDefault();
    }

    private PosVoidPolicy VoidPolicyOf(string? locationId) =>
        _s.VoidPolicyOf?.Invoke(locationId) ?? new PosVoidPolicy(false, false, false);

    /// <summary>Who acts: the PIN operator when one is signed on, else the logged-in
    /// staff identity.</summary>
    private (string Sub, string Name, string Role)? Actor()
    {
        // A signed-on PIN operator takes precedence over the logged-in staff; null when neither is
        // present.
        if (ActiveOperator.Value is { } op) return (op.Sub, op.Name, op.Role);
        return _s.Staff() is { } st ? (st.Sub, st.Name, st.Role) : null;
    }

    private string CashierLabel()
    {
        var staff = _s.Staff();
        if (staff == null) return "";
        // Uses the staff id when the name is blank, and an empty label when no one is signed in.
        return string.IsNullOrWhiteSpace(staff.Name) ? staff.Sub : staff.Name;
    }

    private async Task<string> OwnerAsync(CancellationToken ct) =>
        await _s.OwnerId(ct) ?? throw new InvalidOperationException("not signed in");

    private string? SyncErrorText(string? code) => code switch
    {
        "payment_uncertain" => Texts.SyncPaymentUncertain,
        "journal_write_failed" => Texts.SyncJournalWriteFailed,
        _ => code
    };

    private OrderFile WithGiftCardParts(OrderFile file)
    {
        var orderId = file.OrderId;
        if (orderId is null) return file;
        // Both caches are keyed by the lower-cased order id, so lookups here must lower-case the
        // same way.
        var key = orderId.ToLowerInvariant();
        var result = file;
        // An empty cached list is skipped so the file's own partials stay as they are.
        if (_giftCardParts.TryGetValue(key, out var cached) && cached.Count > 0)
        {
            var pos = result.PosPayment ?? new OrderPosPayment();
            result = result with
            {
                PosPayment = pos with
                {
                    Partials = GiftCards.MergeParts(pos.Partials, cached)?.ToList(),
                },
            };
        }

        // The cached corporate charge is used only when the file shows no active amount and no
        // reversal, so a reversal or a newer charge in the file always wins.
        if (_corporateApplied.TryGetValue(key, out var cachedCorp)
            && (file.Corporate?.ActiveMinor ?? 0L) <= 0
            && file.Corporate?.ReversedAt is null)
            result = result with { Corporate = cachedCorp };
        return result;
    }

    private OrderFile? DetailOf(OrderSummary o)
    {
        var d = _orders.DetailOrder;
        return d != null && string.Equals(d.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase)
            ? WithGiftCardParts(d)
            : null;
    }

    private static IEnumerable<OrderItem> ActiveItems(OrderFile order) =>
        order.Items.Where(i => OrderAcceptance.EffectiveWorkflowStatus(i) is not ("cancelled" or "rejected"));

    /// <summary>The order fetched fresh within <see cref="MergedCanonTimeout"/>, else the
    /// cached detail.</summary>
    private async Task<OrderFile?> GuestCanonAsync(OrderSummary o, CancellationToken ct)
    {
        try
        {
            // The linked source bounds the fetch by MergedCanonTimeout while the caller can still
            // cancel it earlier.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(MergedCanonTimeout);
            var fresh = await _orders.FetchOrderDetailsAsync(_orders.OrderFolder(o.LocationId), o.OrderId, cts.Token);
            if (fresh != null) return fresh;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { }
        return DetailOf(o);
    }

    /// <summary>The guest check's lines of an order file, each named like its receipt
    /// line, with the receipt inputs keyed by line id.</summary>
    private (IReadOnlyList<GuestCheck.Line> lines, IReadOnlyDictionary<string, ReceiptItemInput> byLine) GuestLines(OrderFile file)
    {
        var optionNames = (IReadOnlyDictionary<string, string>)_orders.Orders.MenuNames.Options;
        // Lines without a line id are dropped, because the map below is keyed by line id.
        var items = BillBuilder.ActiveItems(file).Where(i => !string.IsNullOrWhiteSpace(i.LineId)).ToList();
        var receipt = Receipts.FromOrderItems(items,
            id => optionNames.GetValueOrDefault(id) ?? id, _o.Locale);
        var byLine = new Dictionary<string, ReceiptItemInput>();
        // Receipt inputs are paired with items by position; the bound on both counts keeps a
        // shorter receipt list from throwing, and unmatched items fall back to their item name or
        // id.
        for (var i = 0; i < items.Count && i < receipt.Count; i++) byLine[items[i].LineId!] = receipt[i];
        return (GuestCheck.LinesOf(file, it => byLine.TryGetValue(it.LineId, out var r) ? r.Name : it.ItemName ?? it.ItemId),
            byLine);
    }
}

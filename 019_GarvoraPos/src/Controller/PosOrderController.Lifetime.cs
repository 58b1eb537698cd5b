/*
 * Holds the order controller's shared state, builds its service clients in the constructor, and
 * runs and tracks its background work. Launch and LaunchJob wrap work in Run, which reports
 * failures through OnError rather than throwing, and Track keeps each unfinished task in
 * _background until a continuation removes it. IdleAsync waits until that set stays empty, and
 * DisposeAsync relies on it after cancelling _life. DisposeAsync sets _disposed and disposes _life
 * under _bgLock, so StartJob either links to a live source or sees the flag. Other helpers resolve
 * locations and actors, and merge payment parts held in memory into loaded order files.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;
using Garvora.Pos.Money.Staff;
using RolePermissions = Garvora.Pos.Permissions.RolePermissions;

namespace Garvora.Pos.Controller;

/// <summary>
/// The POS order taking controller. It owns the background work of the flow and offers an <see cref="IdleAsync"/>
/// barrier for tests.
/// </summary>
/// <remarks>
/// <para>
/// Thread model: the mutable workflow state is single-threaded by contract — it must only be touched from one
/// thread. That is a documented contract, not an enforced one. <see cref="_background"/> (read by
/// <see cref="IdleAsync"/> under <c>_bgLock</c>) and <see cref="_life"/> (cancelled from <see cref="DisposeAsync"/>,
/// whose token every background call is linked to) are the only members safe to touch off that thread — as is
/// reading <see cref="Taking"/> (a <see cref="StateCell{T}"/>).
/// </para>
/// </remarks>
public sealed partial class PosOrderController : IAsyncDisposable
{
    public Func<string> ChoiceAutoTable { get; set; } = () => null;
    public Func<string, string> ChoiceRemember { get; set; } = _ => "off";
    private readonly ConcurrentDictionary<string, (bool? Online, DateTimeOffset At)> _fiscalDevice = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _life = new();
    // Every controller-start task in one set. _bgLock guards the set and the _disposed flag.
    private readonly Lock _bgLock = new();
    private readonly HashSet<Task> _background = [];
    private readonly ConcurrentDictionary<string, byte> _refundsInFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the order id lowered with ToLowerInvariant, as WithGiftCardParts looks it up; the
    /// Ordinal comparer makes that lowering the only case folding.
    /// </summary>
    private readonly ConcurrentDictionary<string, IReadOnlyList<OrderPartialPayment>> _giftCardParts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, OrderCorporate> _corporateApplied = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced as a whole by SetTableCodes and never mutated here; starts empty.
    /// </summary>
    private IReadOnlyList<TableCode> _codeCache = [];
    public StateCell<TakingUi> Taking { get; } = new(new TakingUi());
    public StateCell<TicketDraft> PendingDraft { get; } = new(null);
    public StateCell<PinOperator> ActiveOperator { get; } = new(null);
    public StateCell<string> ExchangeForReceiptId { get; } = new(null);
    private readonly Dictionary<string, PosTicketCustomer> _lastCustomers = new(StringComparer.Ordinal);
    /// <summary>Guest-facing state of the customer-display screen.</summary>
    public StateCell<PosCustomerUi> CustomerUi { get; } = new(new());
    private readonly ConcurrentDictionary<string, string> _lineFsm = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _egaisLines = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _ruAlcoholAgeOk = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, EgaisSaleCheck> _egaisChecks = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, FiscalFirstPending> _fiscalFirstMem = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _foreignUnlocked = new(StringComparer.Ordinal);
    private readonly HashSet<string> _foreignRefused = new(StringComparer.Ordinal);
    public Func<(string? sub, bool level)> ForeignContext { get; set; } = () => (null, false);
    public PosGuestLangState GuestLang { get; } = new();
    private readonly ConcurrentDictionary<string, byte> _recountShown = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _lineMarks = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (bool, DateTimeOffset)> _markingCaps = new(StringComparer.Ordinal);
    private readonly Dictionary<string, BoundCode> _boundCodes = new(StringComparer.Ordinal);
    private readonly Lock _boundLock = new();
    private readonly Dictionary<string, (JsonObject? Card, DateTime At)> _itemCards = new(StringComparer.Ordinal);
    private readonly HashSet<string> _itemCardsLoading = new(StringComparer.Ordinal);
    public StateCell<int> ItemCardsRev { get; } = new(0);
    public StateCell<string> SerialAsk { get; } = new(null);
    private readonly HashSet<string> _serialDismissed = new(StringComparer.Ordinal);
    public StateCell<IReadOnlyList<PosStickyChoice>> Sticky { get; } = new([]);
    public StateCell<IReadOnlyList<PosStickyChoice>> StickyLast { get; } = new([]);
    private bool _offlineSaleSaved = true;
    private IReadOnlyDictionary<string, ScanProduct> _priceMirrors = new Dictionary<string, ScanProduct>();
    private readonly ConcurrentDictionary<string, PosViewSettings> _viewSettingsCache = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, PosViewSettings> _viewSettingsRaw = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Garvora.Pos.Taking.VoidMeta> _voidMetas = new(StringComparer.Ordinal);
    /// <summary>
    /// Volatile because the whole dictionary reference is swapped, so a reader on another thread
    /// sees the latest reference without taking a lock.
    /// </summary>
    private volatile IReadOnlyDictionary<string, CdnMenuItem> _companionItems = new Dictionary<string, CdnMenuItem>();
    private readonly ConcurrentDictionary<string, byte> _sessionLineIds = new(StringComparer.Ordinal);
    public Func<Garvora.Pos.Permissions.RolePermissions?> VoidPermissions { get; set; } = () => null;
    private readonly Dictionary<string, PosOrderController.TileEdit> _tileEdits = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Garvora.Pos.Money.ReceiptApproval> _compApprovals = new(StringComparer.Ordinal);
    private readonly List<StaffMealEntry> _recentMeals = [];
    private readonly ConcurrentDictionary<string, IReadOnlyList<OrderPartialPayment>> _freshOnlineParts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (bool Inside, DateTime CachedAt)> _demoZone = new(StringComparer.Ordinal);
    public AgeCheckSession AgeCheck { get; } = new(null);
    private readonly ConcurrentDictionary<string, JsonObject> _ageRecords = new(StringComparer.Ordinal);

    /// <summary>
    /// Field order matters: _lifeToken is captured first because the risk drain loop and the KDS
    /// draft sender are built with it further down.
    /// </summary>
    public PosOrderController(PosControllerServices services, PosControllerOptions? options = null)
    {
        // The token is read once and stored because CancellationTokenSource.Token throws after the
        // source is disposed, which DisposeAsync does last.
        _lifeToken = _life.Token;
        _s = services;
        _o = options ?? new PosControllerOptions();
        _orders = services.Orders;
        _time = _o.Time;
        Texts = new PosControllerTexts(_o.Text);
        _shifts = new CashShiftClient(services.Post, services.FiscalDayMirror);
        _receipts = new ReceiptsClient(services.Post, services.ReceiptsDb, null);
        _giftCards = new GiftCardsClient(services.Post);
        _corporate = new CorporateAccountsClient(services.Post);
        _svRefund = new StoredValueRefundClient(services.Post);
        _debts = new DebtLedgerClient(services.Post);
        _pins = new StaffPinClient(services.Post, services.Put);
        // A missing RiskUpload becomes a no-op that returns a completed task, so the risk journal
        // always has an upload delegate to call.
        Func<string, string, CancellationToken, Task> upload = services.RiskUpload ?? ((_, _, _) => Task.CompletedTask);
        _risk = new PosRiskJournal(
            services.OwnerId,
            upload,
            (ev, ct) => PosRiskEvents.PostAsync(services.Post, ev, ct),
            _time,
            null,
            (e, m) => _o.OnError?.Invoke(e, m),
            services.RiskQueue);
        // The drain loop exists only when a risk queue is supplied; each drain call is given a
        // 20-second span and the life token.
        if (services.RiskQueue != null)
        {
            _riskDrain = new PosRiskDrainLoop(
                ct => _risk.DrainAsync(ct, TimeSpan.FromSeconds(20)),
                _lifeToken,
                _time,
                (e, m) => _o.OnError?.Invoke(e, m),
                null);
        }
        _issuer = new PosReceiptIssuer(_orders.Actions, _receipts, services.Fiscal, _time, services.ReceiptsJournal, services.SaleSagas)
        {
            Ledger = services.ShiftLedger,
        };
        _offlineSale = RestoreOfflineSale();
        // DisposeAsync removes this handler again; without that, the sync service would keep the
        // controller reachable and still call it after disposal.
        if (services.TicketSync is { } sync)
            sync.Delta += OnRemoteTicketDelta;
        if (services.KdsDraft is { } kds)
        {
            // Gets the live Taking cell and the life token and starts at once; DisposeAsync stops
            // it before cancelling _life.
            _kdsDraft = new PosKdsDraftSender(Taking, kds, _time, _lifeToken);
            _kdsDraft.Start();
        }
    }

    /// <summary>
    /// Does nothing when no KDS draft service was supplied.
    /// </summary>
    public void KickKdsDraft() => _kdsDraft?.Kick();

    public PosControllerTexts Texts { get; set; }

    public PosReceiptIssuer Issuer => _issuer;

    /// <summary>
    /// A snapshot of the current value at the moment of reading; later updates are not reflected in
    /// a value already read.
    /// </summary>
    private TakingUi T => Taking.Value;

    private TakingUi SetTaking(Func<TakingUi, TakingUi> change) => Taking.Update(change);

    public void SetTableCodes(IReadOnlyList<TableCode> codes) => _codeCache = codes;

    /// <summary>
    /// Stops remote sync first so an incoming delta cannot refill state during the reset, and
    /// cancels the pending draft save before the store is cleared. The store clear runs through
    /// Launch, so IdleAsync and DisposeAsync wait for it. _background and _life are untouched, so
    /// the controller stays usable.
    /// </summary>
    public void Clear()
    {
        _s.TicketSync?.Stop();
        SetOfflineSale(null);
        CancelJob(ref _draftSave);
        NextTakingSession();
        Taking.Value = new TakingUi();
        PendingDraft.Value = null;
        if (_s.Drafts is { } store)
            Launch(async ct => await store.ClearAllAsync(ct));
        ActiveOperator.Value = null;
        ExchangeForReceiptId.Value = null;
        _permissions = null;
        _giftCardParts.Clear();
        _corporateApplied.Clear();
        _freshOnlineParts.Clear();
    }

    /// <summary>
    /// Loops because awaited tasks may launch more work: if task A starts B while being awaited,
    /// the next pass picks up B. Only an empty snapshot ends the loop. The wait happens outside the
    /// lock so Untrack continuations can take it.
    /// </summary>
    public async Task IdleAsync()
    {
        while (true)
        {
            Task[] pending;
            lock (_bgLock)
            {
                // Completed tasks are pruned here as well, because the Untrack continuation can
                // lag behind completion.
                _background.RemoveWhere(t => t.IsCompleted);
                pending = [.. _background];
            }
            if (pending.Length == 0)
                return;
            await Task.WhenAll(pending);
        }
    }

    /// <summary>
    /// Steps run in a fixed order. Sync and the KDS sender stop first, then _life is cancelled so
    /// running work sees it, then tracked tasks finish and the job slots are retired. Only after
    /// that are _disposed set and the source disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_s.TicketSync is { } sync)
        {
            sync.Delta -= OnRemoteTicketDelta;
            sync.Stop();
        }
        _kdsDraft?.Stop();
        await _life.CancelAsync();
        try
        {
            await IdleAsync();
        }
        catch (OperationCanceledException)
        {
        }
        RetireJob(ref _menuLoad);
        RetireJob(ref _viewLoad);
        RetireJob(ref _draftSave);
        // Taking the lock here means StartJob cannot link to _life while it is being disposed.
        lock (_bgLock)
        {
            _disposed = true;
            _life.Dispose();
        }
    }

    /// <summary>
    /// Exposes the tracked task count for tests.
    /// </summary>
    internal int TrackedTaskCount { get { lock (_bgLock) return _background.Count; } }

    /// <summary>
    /// Counts job sources from StartJob whose release callback has not run yet; read with
    /// Volatile.Read because Interlocked changes it.
    /// </summary>
    internal int LiveJobSourceCount => Volatile.Read(in _liveJobSources);

    /// <summary>
    /// Only the life token applies here; unlike a job, this work cannot be cancelled on its own.
    /// </summary>
    private void Launch(Func<CancellationToken, Task> work) => Track(Run(work, _lifeToken));

    /// <summary>
    /// The previous job in the slot is retired first, so a slot holds at most one job. After
    /// disposal it returns an already retired job on an unlinked source and leaves the slot null.
    /// </summary>
    private BackgroundJob StartJob(ref BackgroundJob slot)
    {
        RetireJob(ref slot);
        CancellationTokenSource cts;
        bool disposed;
        lock (_bgLock)
        {
            disposed = _disposed;
            cts = disposed ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(_lifeToken);
        }
        // Incremented for every job, including one returned already retired; the callback handed
        // to BackgroundJob decrements it.
        Interlocked.Increment(ref _liveJobSources);
        var job = new BackgroundJob(cts, () => Interlocked.Decrement(ref _liveJobSources));
        if (disposed)
        {
            job.Retire();
            return job;
        }
        slot = job;
        return job;
    }

    private static void CancelJob(ref BackgroundJob slot) => RetireJob(ref slot);

    /// <summary>
    /// The slot is cleared before Retire, so it is already null even if Retire throws.
    /// </summary>
    private static void RetireJob(ref BackgroundJob slot)
    {
        var job = slot;
        slot = null;
        job?.Retire();
    }

    /// <summary>
    /// Runs under the job's own token, which is linked to _life unless the controller was already
    /// disposed. The task is tracked for IdleAsync and attached to the job.
    /// </summary>
    private void LaunchJob(BackgroundJob job, Func<CancellationToken, Task> work)
    {
        var task = Run(work, job.Token);
        Track(task);
        job.Attach(task);
    }

    /// <summary>
    /// A task that finished synchronously is never added. The continuation uses
    /// CancellationToken.None so removal always runs, and passes the controller as state so the
    /// static lambda captures nothing.
    /// </summary>
    private void Track(Task t)
    {
        if (t.IsCompleted)
            return;
        lock (_bgLock)
            _background.Add(t);
        t.ContinueWith(
            static (done, state) => ((PosOrderController)state!).Untrack(done),
            this,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void Untrack(Task t)
    {
        lock (_bgLock)
            _background.Remove(t);
    }

    /// <summary>
    /// A cancellation exception is swallowed only when this call's own token was cancelled; one
    /// from any other source is reported through OnError. The returned task faults only if OnError
    /// itself throws.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> work, CancellationToken ct)
    {
        try
        {
            await work(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _o.OnError?.Invoke(ex, "pos background task failed");
        }
    }

    /// <summary>
    /// An options hook can replace delays, for example in tests; otherwise Task.Delay uses _time,
    /// so a fake TimeProvider controls it.
    /// </summary>
    private Task Delay(TimeSpan d, CancellationToken ct) => _o.Delay?.Invoke(d, ct) ?? Task.Delay(d, _time, ct);

    /// <summary>
    /// UTC with exactly three millisecond digits and a literal Z, formatted with the invariant
    /// culture so the device locale cannot change it.
    /// </summary>
    private string NowIso() =>
        _time.GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private string NewOrderId() => _o.NewOrderId?.Invoke() ?? Ticket.NewOrderId();

    private string NewLineId() => _o.NewLineId?.Invoke() ?? Ticket.NewLineId();

    /// <summary>
    /// Uses the first location whose id matches exactly; with no match or a null currency it falls
    /// back to the literal "GEL".
    /// </summary>
    private string CurrencyFor(string locationId) =>
        _orders.Orders.Locations.FirstOrDefault(l => l.Id == locationId)?.Currency ?? "GEL";

    /// <summary>
    /// Tries the exact id, then the home location (consulted only when id is null), then the
    /// current location filter. If none match, it falls back to the first location, unless
    /// NeedsLocationChoice says a choice is required, in which case it returns null. Example: id
    /// null, home not listed, filter "a" listed gives "a".
    /// </summary>
    private LocationInfo? LocationFor(string? id)
    {
        var ui = _orders.Orders;
        string? home = id == null ? _s.HomeLocationId?.Invoke() : null;
        var found = ui.Locations.FirstOrDefault(l => l.Id == id)
            ?? (home == null ? null : ui.Locations.FirstOrDefault(l => l.Id == home))
            ?? ui.Locations.FirstOrDefault(l => l.Id == ui.LocationFilter);
        if (found == null && !NeedsLocationChoice(id))
            return ui.Locations.FirstOrDefault();
        return found;
    }

    /// <summary>
    /// True only when the option is on, there are at least two locations, and none matches the id,
    /// the filter, or the home location when id is null. With a single location it is always false.
    /// </summary>
    private bool NeedsLocationChoice(string? id) =>
        _o.RequireLocationChoice
        && _orders.Orders.Locations.Count > 1
        && !_orders.Orders.Locations.Any(l =>
            l.Id == id
            || l.Id == _orders.Orders.LocationFilter
            || (id == null && l.Id == _s.HomeLocationId?.Invoke()));

    public event Action<IReadOnlyList<LocationInfo>>? LocationChoiceRequired;

    /// <summary>
    /// With no callback, or when it returns null, every flag of the policy is false.
    /// </summary>
    private PosVoidPolicy VoidPolicyOf(string locationId) =>
        _s.VoidPolicyOf?.Invoke(locationId) ?? new PosVoidPolicy(false, false, false);

    /// <summary>
    /// The PIN operator wins over the signed-in staff member; null when neither is present.
    /// </summary>
    private (string Sub, string Name, string Role)? Actor()
    {
        var op = ActiveOperator.Value;
        if (op != null)
            return (op.Sub, op.Name, op.Role);
        var staff = PosOrderSigner.Of(_s.Staff(), null);
        if (staff == null)
            return null;
        return (staff.Sub, staff.Name, staff.Role);
    }

    /// <summary>
    /// Ignores ActiveOperator. A blank staff name falls back to the staff sub, and no signed-in
    /// staff gives an empty string.
    /// </summary>
    private string CashierLabel()
    {
        var staff = PosOrderSigner.Of(_s.Staff(), null);
        if (staff == null)
            return "";
        return string.IsNullOrWhiteSpace(staff.Name) ? staff.Sub : staff.Name;
    }

    /// <summary>
    /// A null owner id becomes an InvalidOperationException, so callers never see a null owner.
    /// </summary>
    private async Task<string> OwnerAsync(CancellationToken ct) =>
        await _s.OwnerId(ct) ?? throw new InvalidOperationException("not signed in");

    /// <summary>
    /// Only two codes are translated into texts; any other code passes through unchanged, and null
    /// stays null.
    /// </summary>
    private string? SyncErrorText(string? code) => code switch
    {
        "payment_uncertain" => Texts.SyncPaymentUncertain,
        "journal_write_failed" => Texts.SyncJournalWriteFailed,
        _ => code,
    };

    /// <summary>
    /// Layers local state onto a loaded order: merged gift card parts first, then corporate data,
    /// then fresh online parts. A file without an order id comes back unchanged. Local corporate
    /// data is used only when the file has no active corporate amount and no reversal: ActiveMinor
    /// 0 takes the local entry, 500 keeps the file's own.
    /// </summary>
    private OrderFile WithGiftCardParts(OrderFile file)
    {
        if (file.OrderId is not { } orderId)
            return file;
        var key = orderId.ToLowerInvariant();
        var result = file;
        if (_giftCardParts.TryGetValue(key, out var parts) && parts.Count > 0)
        {
            var payment = result.PosPayment ?? new OrderPosPayment();
            result = result with
            {
                PosPayment = payment with { Partials = GiftCards.MergeParts(payment.Partials, parts)?.ToList() },
            };
        }
        if (_corporateApplied.TryGetValue(key, out var corporate)
            && (file.Corporate?.ActiveMinor ?? 0) <= 0
            && file.Corporate?.ReversedAt == null)
        {
            result = result with { Corporate = corporate };
        }
        return WithFreshOnlineParts(result, key);
    }

    /// <summary>
    /// Returns null unless the loaded detail order has the same id, compared ignoring case.
    /// </summary>
    private OrderFile? DetailOf(OrderSummary o)
    {
        var detail = _orders.DetailOrder;
        if (detail == null || !string.Equals(detail.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase))
            return null;
        return WithGiftCardParts(detail);
    }

    /// <summary>
    /// Filters lazily on the effective workflow status, so a cancelled or rejected item is dropped
    /// whatever its raw status says.
    /// </summary>
    private static IEnumerable<OrderItem> ActiveItems(OrderFile order) =>
        order.Items.Where(i => OrderAcceptance.EffectiveWorkflowStatus(i) is not ("cancelled" or "rejected"));
}

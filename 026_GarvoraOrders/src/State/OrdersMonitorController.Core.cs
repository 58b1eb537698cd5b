using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Auth.Aws;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Orders.Confirm;
using Garvora.Orders.Data;
using Garvora.Orders.Logic;
using Garvora.Orders.Signals;

namespace Garvora.Orders.State;

/// <summary>
/// The monitor's core: the constructor, the state it owns, the snapshots and events it
/// publishes, and the small seams the other parts of the class share (clock, delay,
/// canon read-back, WebSocket entry point).
/// </summary>
public sealed partial class OrdersMonitorController
{
    /// <summary>How long an optimistic item override masks the snapshots.</summary>
    public const long ItemOverrideTtlMs = 30_000;
    /// <summary>How long an optimistic order status, table or waiter masks the snapshots.</summary>
    public const long StatusOverrideTtlMs = 30_000;
    /// <summary>How long an OK accept counts as ours when a conflict frame names it.</summary>
    public const long AcceptAttemptTtlMs = 60_000;

    private readonly Lock _lock = new();
    private readonly OrdersRepository _orders;
    private readonly LocationsRepository _locations;
    private readonly MenuNamesRepository _menuNames;
    private readonly IOrdersLiveFeed? _feed;
    private readonly Func<bool> _cloudWsEnabled;
    private readonly Func<bool, CancellationToken, Task<WriterTrust>>? _writerTrust;
    private readonly ICoreLog _log;
    private readonly TimeProvider _time;
    private readonly Func<long, CancellationToken, Task> _delay;
    private readonly WriterTrustRecheck _trustRecheck = new();
    private readonly WaiterCallDeduper _deduper = new();
    private readonly SemaphoreSlim _wsMutex = new(1, 1);
    private readonly WsListCoalescer<IReadOnlyList<OrderSummary>> _wsListFetch;

    private CancellationTokenSource _life = new();
    private CancellationTokenSource? _poll;
    private CancellationTokenSource? _trailing;
    private CancellationTokenSource? _acceptanceTick;
    private DateTimeOffset? _acceptanceTickAt;
    private bool _wantActive, _pollBaselined, _feedWired, _menuNamesLoaded;
    private bool _foreground = true;
    private TaskCompletionSource _foregroundWake = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string? _locale, _menuNamesLocale;

    private OrdersUi _ui = new();
    private DetailUi _detail = new();
    private IReadOnlyList<UnconfirmedNotice> _notices = [];
    private WriterTrust? _trust;
    private OrderAcceptancePolicy? _acceptancePolicy;
    private Func<IReadOnlyList<OrderSummary>, IReadOnlyList<OrderSummary>>? _pendingOverlay;
    private IReadOnlyList<OrderSummary>? _lastCanon;

    private readonly Dictionary<string, (string Status, long Expires)> _statusOverrides = [];
    private readonly Dictionary<string, (string Code, string Name, long Expiry)> _tableOverrides = [];
    private readonly Dictionary<string, (OrderWaiter Waiter, long Expiry)> _waiterOverrides = [];
    private readonly List<ServedMark> _servedMarks = [];
    private readonly Dictionary<string, CancellationTokenSource> _confirmJobs = [];
    private readonly Dictionary<string, string> _lastItemStatus = [];
    private readonly HashSet<string> _reasonBackfillAttempted = [];
    private readonly Dictionary<string, long> _acceptAttempts = [];

    /// <param name="orders">The order list (aggregate) and order canon reads.</param>
    /// <param name="locations">The venue's locations (folders, acceptance settings).</param>
    /// <param name="menuNames">Localized item and option names.</param>
    /// <param name="actions">Every order write, as a signal.</param>
    /// <param name="strings">The screen's texts.</param>
    /// <param name="feed">The live feed; null polls only.</param>
    /// <param name="cloudWsEnabled">Whether the live feed may be connected; null means yes.</param>
    /// <param name="writerTrust">The writer-trust probe (full check flag); null skips the check.</param>
    public OrdersMonitorController(
        OrdersRepository orders, LocationsRepository locations, MenuNamesRepository menuNames,
        OrderActionsRepository actions, OrdersText strings, OrdersMonitorOptions? options = null,
        IOrdersLiveFeed? feed = null, Func<bool>? cloudWsEnabled = null,
        Func<bool, CancellationToken, Task<WriterTrust>>? writerTrust = null,
        ICoreLog? log = null, TimeProvider? time = null, Func<long, CancellationToken, Task>? delay = null)
    {
        _orders = orders;
        _locations = locations;
        _menuNames = menuNames;
        Actions = actions;
        Strings = strings;
        Options = options ?? new OrdersMonitorOptions();
        _feed = feed;
        _cloudWsEnabled = cloudWsEnabled ?? (() => true);
        _writerTrust = writerTrust;
        _log = log ?? NullCoreLog.Instance;
        _time = time ?? TimeProvider.System;
        _delay = delay ?? ((ms, ct) => Task.Delay(TimeSpan.FromMilliseconds(ms), _time, ct));
        _wsListFetch = new WsListCoalescer<IReadOnlyList<OrderSummary>>(
            WsList.CoalesceWindowMs, ct => _orders.FetchOrdersAsync(ct), () => NowMs, _delay);
    }

    // ===================== published state =====================

    public OrderActionsRepository Actions { get; }
    public OrdersRepository OrdersRepository => _orders;
    public OrdersText Strings { get; }
    public OrdersMonitorOptions Options { get; }

    public OrdersUi Orders { get { lock (_lock) return _ui; } }
    public DetailUi Detail { get { lock (_lock) return _detail; } }
    public IReadOnlyList<UnconfirmedNotice> Notices { get { lock (_lock) return _notices; } }
    public WriterTrust? WriterTrust { get { lock (_lock) return _trust; } }

    /// <summary>Who the signed-in staff member is when an order is cancelled.</summary>
    public CancelledBy? ActingStaff { get; set; }

    /// <summary>The signed-in waiter's acceptance context; null = status-only acceptance.</summary>
    public OrderAcceptancePolicy? AcceptancePolicy
    {
        get { lock (_lock) return _acceptancePolicy; }
        set { lock (_lock) _acceptancePolicy = value; SetOrders(u => u); }
    }

    public event Action<OrdersUi>? OrdersChanged;
    public event Action<DetailUi>? DetailChanged;
    public event Action<IReadOnlyList<UnconfirmedNotice>>? NoticesChanged;
    public event Action<WriterTrust?>? WriterTrustChanged;
    public event Action<AcceptConflict>? AcceptConflictRaised;
    public event Action<OrderAlert>? OrderAlertRaised;
    public event Action<ItemEvent>? ItemEventRaised;
    public event Action<WsState>? FeedStateChanged;
    /// <summary>Something new to announce (sound / vibration).</summary>
    public event Action? Alert;

    private long NowMs => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>The update runs under the lock; the acceptance verdicts of the rows are
    /// recomputed, and the event gets the snapshot outside the lock.</summary>
    private void SetOrders(Func<OrdersUi, OrdersUi> f)
    {
        OrdersUi snap;
        DateTimeOffset? tick;
        lock (_lock)
        {
            var next = f(_ui);
            (next, tick) = WithAcceptance(next);
            snap = _ui = next;
        }
        if (tick is { } at) ScheduleAcceptanceTick(at);
        OrdersChanged?.Invoke(snap);
    }

    /// <summary>Verdicts for the rows awaiting acceptance, and the earliest future moment one
    /// of them changes by time (its ring moment).</summary>
    private (OrdersUi, DateTimeOffset?) WithAcceptance(OrdersUi u)
    {
        var policy = _acceptancePolicy;
        if (policy is null) return (u.Acceptance.Count == 0 ? u : u with { Acceptance = OrdersUi.NoAcceptance }, null);
        var now = _time.GetUtcNow();
        var verdicts = new Dictionary<string, AcceptanceVerdict>();
        DateTimeOffset? next = null;
        foreach (var o in u.Orders.Concat(u.AwaitingAcceptance))
        {
            if (!OrderAcceptanceInputs.MayAwaitAcceptance(o)) continue;
            var v = OrderAcceptanceInputs.VerdictFor(policy, o, u.Locations, now);
            verdicts[o.OrderId] = v;
            if (v.RingAt is { } ring && DateTimeOffset.TryParse(ring, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) && at > now && (next is null || at < next)) next = at;
        }
        var kept = verdicts.Count == u.Acceptance.Count && AcceptanceKept(u, verdicts);
        return (kept ? u : u with { Acceptance = verdicts }, next);
    }

    /// <summary>The row awaits an acceptance this waiter may give.</summary>
    private bool AwaitsMyAcceptance(OrderSummary o, IReadOnlyList<LocationInfo> locations)
    {
        var policy = AcceptancePolicy;
        if (policy is null || !OrderStatuses.IsAwaitingAcceptance(o.Status, OrderStatuses.GuestOrdersBeforeAcceptanceFor(locations, o.LocationId)))
            return false;
        var verdict = OrderAcceptanceInputs.VerdictFor(policy, o, locations, _time.GetUtcNow());
        return verdict.Applies && verdict.CanAccept;
    }

    private static bool SameSub(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.Ordinal);

    private static OrdersUi WithWaiter(OrdersUi u, string orderId, OrderWaiter waiter) =>
        u with { Orders = [.. u.Orders.Select(o => o.OrderId == orderId ? o with { WaiterSub = waiter.Sub, WaiterName = waiter.Name } : o)] };

    // ===================== live feed =====================

    /// <summary>One frame of the live feed: the order and waiter-call facts it carries are read
    /// now, the list re-read runs in the background (<see cref="ReadAfterWsAsync"/>).</summary>
    internal void HandleWs(WsMessage msg, bool retry = false)
    {
        if (!WsFrameFilter.TouchesOrders(msg.Type)) return;
        // A retried frame has already handled its accept conflict.
        if (!retry && msg.Type == "order:accept_conflict")
            HandleAcceptConflictFrame((msg.Data as JsonObject)!);

        var data = msg.Data as JsonObject;
        var orderId = Str(data?["orderId"]);
        var wsItems = ParseWsItems(data);
        var waiterCallTs = Str((data?["waiterCall"] as JsonObject)?["timestamp"]);
        var wsCall = data is null ? null : WaiterCalls.ParseWs(data);
        var arrivedAt = NowMs;
        Launch(ct => ReadAfterWsAsync(msg, retry, orderId, wsCall, waiterCallTs, wsItems, arrivedAt, ct));
    }

    // ===================== canon confirmation =====================

    /// <summary>The canon agreed with the write: its watcher and notice are done.</summary>
    private void ApprovePending(OrderSummary o, ConfirmTarget target)
    {
        lock (_lock) _confirmJobs.Remove(target.Key);
        RemoveNotice(target.Key);
    }

    /// <summary>The canon kept disagreeing: repaint what it shows and leave a notice with the
    /// retry.</summary>
    private void ConflictFor(OrderSummary o, ConfirmTarget target, string? itemName, Action retry, Action<OrderFile?> rollback, OrderFile? file)
    {
        lock (_lock) _confirmJobs.Remove(target.Key);
        rollback(file);
        AddNotice(new UnconfirmedNotice(target.Key, o.OrderId, o.OrderNumber,
            ActionConfirm.UnconfirmedMessage(Strings, target, o.OrderNumber, itemName ?? ""), retry));
    }

    private CanonCheck CanonCheck => new(_orders, OrderFolder);
}

/// <summary>Reads an order's canon back and judges a write against it.</summary>
internal sealed class CanonCheck(OrdersRepository orders, Func<string, string> folderOf)
{
    /// <summary>The canon as stored now; null when it can't be read.</summary>
    public async Task<OrderFile?> ReadAsync(string locationId, string orderId, CancellationToken ct = default)
    {
        try { return await orders.FetchOrderDetailsAsync(folderOf(locationId), orderId, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    /// <summary>Confirmed when the canon shows the target, Superseded when a later write
    /// replaced it, Unconfirmed while it still shows the old value, Unknown without a canon.</summary>
    public static CanonOutcome Evaluate(OrderFile? file, ConfirmTarget target, long nowMs) =>
        file is null ? CanonOutcome.Unknown : ActionConfirm.Verdict(target, file) switch
        {
            CanonVerdict.Confirmed => CanonOutcome.Confirmed,
            CanonVerdict.Superseded => CanonOutcome.Superseded,
            _ => CanonOutcome.Unconfirmed,
        };
}

/// <summary>Lookups over the order list.</summary>
internal static class OrderQueries
{
    /// <summary>The workflow status the list shows for the order now; null when the order isn't
    /// listed or shows none (the write then carries no status guard).</summary>
    public static string? ItemWorkflowStatus(IReadOnlyList<OrderSummary> orders, string orderId) =>
        orders.FirstOrDefault(o => o.OrderId == orderId) is { Status: { Length: > 0 } status } ? status : null;
}

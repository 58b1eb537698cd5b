/*
 * Keeps one immutable UI snapshot and replaces it only through Update, which swaps the record
 * under a lock and then raises Changed on the synchronization context captured at construction.
 * Input arrives from the location bus, push signals, the live socket and the command journal. Each
 * of these callbacks either writes one field or moves to that context to start a feed refresh. An
 * order action applies an optimistic edit, registers a pending entry and sends the command as
 * tracked background work. It then reconciles with canon state through confirmation and recheck
 * passes, rolling back, refreshing or showing a notice depending on the outcome. Commands the
 * server accepts as queued are parked until the journal reports their operation closed.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Delivery.Format;
using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Models;
using Garvora.Delivery.Tracking;
using Garvora.Sync;

namespace Garvora.Courier.Core;

/// <summary>Контроллер курьерского приложения.
/// Один владелец состояния (<c>_ui</c>), все чтения и записи — под <see cref="_gate"/>.
/// Коллбэки из транспортных потоков перед записью прыгают в <see cref="_ctx"/>.
/// Конструктор обязан выполняться в UI-потоке: там берётся контекст старта
/// и подписывается шина.</summary>
public sealed class CourierController : ICourierVoiceActions, IAsyncDisposable
{
    /// <summary>
    /// Pause in milliseconds between a successful, non-queued send and the refresh plus canon
    /// confirmation in SignalThenRefresh. The wait uses _sleep, so injected sleeps control it as
    /// well.
    /// </summary>
    public const long SignalSettleMs = 600L;

    /// <summary>
    /// Dependency bundle. Log, Push, Socket and Journal may be null and are checked at each use.
    /// Bus, Identity, Track, Actions, Feed and Route are used without checks.
    /// </summary>
    readonly CourierControllerDeps _d;
    readonly SynchronizationContext? _ctx;
    /// <summary>
    /// Millisecond Unix clock, by default the wall clock. Every timestamp and every freshness check
    /// in this class reads it, so an injected clock drives them all.
    /// </summary>
    readonly Func<long> _now;
    /// <summary>
    /// Delay primitive taking milliseconds and a token, by default Task.Delay. It is shared with
    /// the pending, lifecycle and live-refresh helpers.
    /// </summary>
    readonly Func<long, CancellationToken, Task> _sleep;
    /// <summary>
    /// Schedule for the first canon confirmation after a send, and for settling queued commands
    /// once the journal closes them.
    /// </summary>
    readonly IReadOnlyList<long> _verifyDelays;
    /// <summary>
    /// Longer schedule used by ScheduleCanonRecheck and ScheduleDeliverRecheck after a first
    /// confirmation ended Unknown.
    /// </summary>
    readonly IReadOnlyList<long> _recheckDelays;
    /// <summary>
    /// Schedule for lifecycle command runs and journal-driven lifecycle rechecks. When not
    /// injected, it falls back to the same canon verify delays as _verifyDelays.
    /// </summary>
    readonly IReadOnlyList<long> _lifecycleDelays;
    readonly CourierPendingController _pending;
    readonly CourierLifecycleController _lifecycle;
    readonly CourierDeepLink.Controller _deepLink;
    readonly CourierFetch _fetch;
    readonly CourierLiveRefresh _live;
    /// <summary>
    /// Built once in the constructor from the Journal factory. When it is null, SettleQueuedAsync
    /// treats every operation as still open, so queued commands never settle through it.
    /// </summary>
    CommandJournal? _journal;
    /// <summary>
    /// Set by the first DisposeAsync so that a second call returns at once. It is not read anywhere
    /// else.
    /// </summary>
    bool _disposed;
    readonly Lock _gate = new Lock();
    /// <summary>
    /// Unfinished background tasks, guarded by lock(_launched) rather than _gate. IdleAsync drains
    /// this list.
    /// </summary>
    readonly List<Task> _launched = new List<Task>();
    /// <summary>
    /// Lifetime token passed to every background await. It is cancelled in DisposeAsync, and Guard
    /// then swallows the resulting cancellations.
    /// </summary>
    readonly CancellationTokenSource _life = new CancellationTokenSource();
    /// <summary>
    /// Session boundary shared with _fetch. While it reports leaving, BeginAction, SendLifecycle
    /// and SignOutAsync refuse to start.
    /// </summary>
    readonly CourierSession _boundary = new CourierSession();
    /// <summary>
    /// Ensures the delivered-track finish runs at most once per order. TakeOrder and ReturnOrder
    /// reset it, and a failed finish resets it so a later settle can retry.
    /// </summary>
    readonly TrackFinishGuard _trackFinish = new TrackFinishGuard();
    /// <summary>
    /// Queued commands keyed by journal operation id. _queuedLifecycle maps operation id to order
    /// id. Both maps are read and written only under lock(_queued).
    /// </summary>
    readonly Dictionary<string, QueuedCommand> _queued = new Dictionary<string, QueuedCommand>();
    readonly Dictionary<string, string> _queuedLifecycle = new Dictionary<string, string>();
    /// <summary>
    /// Current snapshot. It is read and written only under _gate and is never mutated: each change
    /// installs a new `with` copy, so a reference handed out stays consistent.
    /// </summary>
    CourierUiState _ui = new CourierUiState();

    public CourierController(CourierControllerDeps deps)
    {
        _d = deps;
        // Captured so callbacks from other threads can be posted back here. If it is null,
        // OnContext runs actions inline on the calling thread.
        _ctx = SynchronizationContext.Current;
        _now = deps.Now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _sleep = deps.Sleep ?? ((ms, ct) => Task.Delay(TimeSpan.FromMilliseconds(ms), ct));
        _verifyDelays = deps.CanonVerifyDelaysMs ?? CanonConfirm.VerifyDelaysMs;
        _recheckDelays = deps.CanonRecheckDelaysMs ?? CourierCodConfirm.RecheckTicksMs;
        _lifecycleDelays = deps.LifecycleVerifyDelaysMs ?? CanonConfirm.VerifyDelaysMs;
        // The pending and lifecycle helpers share the canon fetcher and _sleep. The lifecycle
        // helper sends through SendLifecycleAsync, so queued lifecycle operations are recorded in
        // this class.
        _pending = new CourierPendingController(deps.FetchCanon, _sleep);
        _lifecycle = new CourierLifecycleController(deps.FetchCanon, SendLifecycleAsync, _sleep);
        _deepLink = new CourierDeepLink.Controller(_now, deps.DeviceZone);
        // Fetch runs through LaunchFetch, so every refresh task is tracked by IdleAsync and logged
        // by Guard.
        _fetch = new CourierFetch(_boundary, _deepLink, new FetchPorts(this), _now, LaunchFetch);
        // A live-refresh tick hops onto the start context before calling Refresh.
        _live = new CourierLiveRefresh(() => OnContext(() => Refresh()), _now, _sleep);

        CourierLocationBus bus = deps.Bus;
        // Seeds the snapshot from the bus's current values before subscribing. From then on, the
        // bus events below keep these same four fields up to date.
        _ui = _ui with
        {
            LastLocation = bus.LastLocation,
            ShiftDistanceKm = bus.ShiftDistanceKm,
            TrackingBlocked = bus.TrackingBlocked,
            PublishState = bus.PublishState,
            Socket = deps.Socket?.State ?? default(WsState),
        };

        // Helper change events copy the helper's collections into the snapshot. DisposeAsync
        // removes each subscription made here.
        _pending.Changed += OnPendingChanged;
        _lifecycle.Changed += OnLifecycleChanged;
        bus.LocationChanged += OnBusLocation;
        bus.TrackingBlockedChanged += OnBusBlocked;
        bus.PublishStateChanged += OnBusPublish;
        bus.ShiftDistanceChanged += OnBusDistance;

        ICourierPush? push = deps.Push;
        if (push != null)
            push.Signal += OnPushSignal;

        ICourierLiveSocket? socket = deps.Socket;
        if (socket != null)
        {
            socket.StateChanged += OnSocketState;
            socket.MessageReceived += OnSocketMessage;
        }

        // The factory is invoked exactly once. StatusChanged triggers a settle pass for queued
        // operations.
        _journal = deps.Journal?.Invoke();
        if (_journal != null)
            _journal.StatusChanged += OnJournalStatus;
    }

    /// <summary>
    /// Returns the current reference under the gate. Because snapshots are replaced and never
    /// edited, callers can read its fields without holding the lock.
    /// </summary>
    public CourierUiState Ui
    {
        get
        {
            using (_gate.EnterScope())
                return _ui;
        }
    }

    /// <summary>Снимок состояния после каждой мутации, которая его изменила.</summary>
    public event Action<CourierUiState>? Changed;

    /// <summary>Мутация снимка под гейтом. Событие <c>Changed</c> поднимается после
    /// выхода из гейта, на стартовом контексте.</summary>
    CourierUiState Update(Func<CourierUiState, CourierUiState> change)
    {
        // `change` runs while the gate is held, with the current snapshot as input. Returning that
        // same instance means "no change": the snapshot is kept and Changed is not raised.
        CourierUiState now;
        using (_gate.EnterScope())
        {
            now = change(_ui);
            if (ReferenceEquals(now, _ui))
                return now;
            _ui = now;
        }

        // Changed receives Ui as read when the posted action runs, not `now`. When several updates
        // are queued, listeners therefore see the latest snapshot, possibly more than once.
        OnContext(() => Changed?.Invoke(Ui));
        return now;
    }

    /// <summary>Уход в UI-поток: контроллер создаётся в UI-потоке, но пуши и
    /// коллбэки подключений и шины идут из своих потоков.</summary>
    void OnContext(Action a)
    {
        // Runs synchronously when no context was captured or when the caller is already on it.
        // Otherwise the action is posted and runs later, without being awaited.
        if (_ctx == null || SynchronizationContext.Current == _ctx)
            a();
        else
            _ctx.Post(_ => a(), null);
    }

    /// <summary>Фоновая работа контроллера: под обёрткой ошибок (<see cref="Guard"/>)
    /// и в списке незавершённых ожиданий.</summary>
    void Launch(Func<Task> work) => TrackTask(Guard(work));

    /// <summary>Ведение ожидания контроллера: незавершённое в списке, завершённое
    /// срезается при следующей записи.</summary>
    void TrackTask(Task task)
    {
        // Completed tasks are pruned on every add, so the list only grows with work that is still
        // running.
        lock (_launched)
        {
            _launched.RemoveAll(t => t.IsCompleted);
            _launched.Add(task);
        }
    }

    /// <summary>Каждое фоновое ожидание едет через обёртку, ошибка — в журнал.</summary>
    async Task Guard(Func<Task> work)
    {
        // Guard's task never faults. Failures are logged, and cancellation from _life ends the
        // work silently.
        try
        {
            await work();
        }
        // Отмена контроллера — норма (DisposeAsync): в журнале это не ошибка.
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _d.Log?.Warn("courier", $"controller: {ex.Message}", ex);
        }
    }

    /// <summary>Запуск обновления ленты: задача отдаётся вызывающему и
    /// одновременно ведётся под <see cref="Guard"/>.</summary>
    Task LaunchFetch(Func<Task> work)
    {
        // The work starts immediately. The caller gets the raw task, which may fault, while the
        // tracked wrapper is guarded, so a failure is both logged and visible to the caller.
        Task task = work();
        TrackTask(Guard(() => task));
        return task;
    }

    /// <summary>
    /// Number of tracked tasks still running after pruning.
    /// </summary>
    internal int ActiveWork
    {
        get
        {
            lock (_launched)
            {
                _launched.RemoveAll(t => t.IsCompleted);
                return _launched.Count;
            }
        }
    }

    /// <summary>
    /// Loops because awaited work can launch more work, for example a send that schedules a
    /// recheck. It returns only when a fresh snapshot of the list is empty.
    /// </summary>
    internal async Task IdleAsync()
    {
        while (true)
        {
            Task[] pending;
            lock (_launched)
            {
                _launched.RemoveAll(t => t.IsCompleted);
                pending = _launched.ToArray();
            }

            if (pending.Length == 0)
                return;

            try
            {
                // Failures are ignored here. Only directly tracked tasks such as DeliverAsync can
                // fault, and their callers observe them.
                await Task.WhenAll(pending);
            }
            catch (Exception)
            {
            }
        }
    }

    // ---------- время и уведомления ----------

    string NowIso() => DeliveryFormat.IsoMillis(DateTimeOffset.FromUnixTimeMilliseconds(_now()));

    /// <summary>Одноразовое уведомление на <see cref="CourierUiState.Notice"/>;
    /// гасится через <see cref="ConsumeNotice"/>.</summary>
    void Notice(CourierNotice n) => Update(s => s with { Notice = n });

    /// <summary>Гашение показанного уведомления.</summary>
    public void ConsumeNotice() => Update(s => s.Notice.HasValue ? s with { Notice = null } : s);

    /// <summary>
    /// Reads _pending.Pending inside the change, under the gate, and always installs a new
    /// snapshot, so Changed fires on every helper change.
    /// </summary>
    void OnPendingChanged() => Update(s => s with { PendingActions = _pending.Pending });

    void OnLifecycleChanged() => Update(s => s with { LifecycleActions = _lifecycle.Entries });

    // ---------- шина: текст коллбэков — в состояние ----------

    void OnBusLocation(LatLng p) => Update(s => s with { LastLocation = p });

    void OnBusBlocked(bool b) => Update(s => s with { TrackingBlocked = b });

    void OnBusPublish(TrackPublishState st) => Update(s => s with { PublishState = st });

    void OnBusDistance(double km) => Update(s => s with { ShiftDistanceKm = km });

    // ---------- подключения ----------

    void OnSocketState(WsState st) => Update(s => s with { Socket = st });

    /// <summary>
    /// Moves to the start context before handing the message to the live refresher. A returned
    /// trailing refresh task is tracked, so IdleAsync and DisposeAsync wait for it.
    /// </summary>
    void OnSocketMessage(WsMessage m) =>
        OnContext(() =>
        {
            // Отложенное догоняющее обновление ведётся как работа контроллера.
            Task? trailing = _live.OnMessage(m);
            if (trailing != null)
                TrackTask(Guard(() => trailing));
        });

    /// <summary>
    /// The payload is ignored. A push only triggers an inbox refresh, which in turn refreshes the
    /// feed when new items arrived.
    /// </summary>
    void OnPushSignal(IReadOnlyDictionary<string, string> data) => OnContext(RefreshFromInbox);

    /// <summary>
    /// Any journal status change starts a settle pass. Passes that find nothing closed leave
    /// everything in place.
    /// </summary>
    void OnJournalStatus(SyncStatus status) => OnContext(() => Launch(SettleQueuedAsync));

    // ---------- сеанс ----------

    public async Task OnSignedInAsync(CancellationToken ct = default)
    {
        // The fetch layer learns about the sign-in before Auth flips, so FetchPorts.IsSignedIn is
        // true for the refresh at the end.
        _fetch.OnSignedIn();
        Update(s => s with { Auth = CourierAuthState.SignedIn });
        // Drops pending, lifecycle and queued commands left from any earlier session before
        // identity data is loaded.
        ClearCommands();

        ICourierIdentity id = _d.Identity;
        // The subject lookup is not guarded, so its exceptions reach the caller. The email and
        // name lookups below fall back instead.
        string? sub = await id.CurrentSubAsync(ct);

        string email;
        try
        {
            email = await id.CurrentEmailAsync(ct) ?? "";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            email = "";
        }

        string name;
        try
        {
            // With a subject, the display name lookup gets the email or "me" as its fallback.
            // Without a subject, the name is the email itself, which may be empty. Example: sub
            // null and email failing gives name "".
            name = sub != null
                ? await id.DisplayNameAsync(sub, email.Length == 0 ? "me" : email, ct)
                : email;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            name = email.Length == 0 ? "me" : email;
        }

        Update(s => s with { MySub = sub, MyName = name });

        CourierLocationBus bus = _d.Bus;
        // Publishes identity on the bus. PublishSosPresence and GoOffline skip presence writes
        // while OwnerId or CourierSub is empty, so a null subject or owner disables them.
        bus.CourierName = name;
        bus.CourierSub = sub ?? "";
        bus.OwnerId = await id.CurrentOwnerIdAsync(ct) ?? "";

        ICourierPush? push = _d.Push;
        if (push != null)
        {
            // Push sync runs in the background on the lifetime token. A sync failure is logged,
            // and the inbox refresh still runs afterwards.
            Launch(async () =>
            {
                try
                {
                    await push.SyncAsync(false, _life.Token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _d.Log?.Warn("courier", $"push sync: {ex.Message}", null);
                }

                await RefreshFromInboxCoreAsync();
            });
        }

        bool wsEnabled = id.CloudWsEnabled;
        // Capability depends on the contour and on whether the cloud socket is enabled. Without
        // the socket, the feed only updates through explicit or push-driven refreshes.
        Update(s => s with { Capability = CourierCapability.ForCircuit(id.ContourYc, wsEnabled) });
        if (wsEnabled)
            _d.Socket?.Connect();
        else
            _d.Log?.Info("courier", "живая лента на YC недоступна — снимок по запросу");

        // First feed load for the session, issued after the identity fields are in the snapshot.
        Refresh();
    }

    /// <summary>
    /// Only flips Auth. Orders, commands and bus identity stay as they were, unlike SignOutAsync.
    /// </summary>
    public void MarkSignedOut() => Update(s => s with { Auth = CourierAuthState.SignedOut });

    public async Task SignOutAsync()
    {
        // Returns at once while the boundary reports leaving, so no second teardown overlaps an
        // active one.
        if (_boundary.IsLeaving)
            return;

        ClearCommands();
        _fetch.BeginSignOut();
        _live.Cancel();
        // GoOffline runs before the bus identity is blanked below, because it needs OwnerId and
        // CourierSub to publish the offline presence point.
        GoOffline();

        ICourierLiveSocket? socket = _d.Socket;
        if (socket != null)
        {
            try
            {
                // Disconnect failures are logged and do not stop sign-out.
                await socket.DisconnectAsync();
            }
            catch (Exception ex)
            {
                _d.Log?.Warn("courier", $"ws disconnect: {ex.Message}", null);
            }
        }

        try
        {
            ICourierPush? push = _d.Push;
            if (push != null)
                await push.SignOutAsync(() => _d.Identity.SignOutAsync(default), default);
            else
                await _d.Identity.SignOutAsync(default);
        }
        catch (Exception ex)
        {
            _d.Log?.Warn("courier", $"sign out: {ex.Message}", ex);
        }

        // Cleared again, because commands may have begun during the awaits above.
        ClearCommands();

        CourierLocationBus bus = _d.Bus;
        bus.Sos = null;
        bus.CourierSub = "";
        bus.OwnerId = "";
        bus.CourierName = "";

        // Replaces the whole snapshot with a fresh record that keeps only the socket state and the
        // bus values. Orders, route, sub, name and notices all return to defaults.
        Update(_ => new CourierUiState
        {
            Auth = CourierAuthState.SignedOut,
            Socket = _d.Socket?.State ?? default(WsState),
            LastLocation = bus.LastLocation,
            ShiftDistanceKm = bus.ShiftDistanceKm,
            TrackingBlocked = bus.TrackingBlocked,
            PublishState = bus.PublishState,
        });

        // Closes the fetch boundary only after the state reset, so fetches finishing during
        // teardown land before it.
        _fetch.FinishSignOut();
    }

    void ClearCommands()
    {
        _pending.ClearAll();
        _lifecycle.ClearAll();
        // Both queue maps are cleared under their lock. The snapshot's QueuedActions is replaced
        // only when it is not empty, to avoid a needless Changed.
        lock (_queued)
        {
            _queued.Clear();
            _queuedLifecycle.Clear();
        }

        Update(s => s.QueuedActions.Count != 0
            ? s with { QueuedActions = ImmutableDictionary<string, string>.Empty }
            : s);
    }

    // ---------- лента ----------

    public void Refresh(bool forceLocations = false) => _fetch.Refresh(forceLocations);

    public void RefreshFromInbox() => Launch(RefreshFromInboxCoreAsync);

    /// <summary>
    /// Does nothing without push. The feed is refreshed only when RefreshInboxAsync reports more
    /// than zero new items.
    /// </summary>
    async Task RefreshFromInboxCoreAsync()
    {
        ICourierPush? push = _d.Push;
        if (push == null)
            return;

        if (await push.RefreshInboxAsync(_life.Token) > 0)
            Refresh();
    }

    public void OnOrderDeepLink(string orderId) => _fetch.OnOrderIntent(orderId);

    /// <summary>
    /// Every order id found in the arguments is forwarded as a deep link. The result is true when
    /// at least one was found.
    /// </summary>
    public bool OnLaunchArgs(IEnumerable<string> args)
    {
        bool any = false;
        foreach (string orderId in CourierLaunchLink.OrderIdsOf(args))
        {
            OnOrderDeepLink(orderId);
            any = true;
        }

        return any;
    }

    public CourierDeepLink.Effect ConsumeDeepLinkForPresentation(bool busy) => _fetch.ConsumeForPresentation(busy);

    /// <summary>
    /// The predicate is true only for a known location whose GuestOrdersBeforeAcceptance is set.
    /// Unknown ids give false.
    /// </summary>
    Func<string, bool> GuestBeforeFor(IReadOnlyDictionary<string, LocationInfo> locations) =>
        id => locations.TryGetValue(id, out LocationInfo? location) && location.GuestOrdersBeforeAcceptance;

    void ApplyData(CourierData data, bool keepLoading)
    {
        long now = _now();
        // Overwritten inside the change, so `before` is exactly the snapshot the projection
        // started from, not an earlier read.
        CourierUiState before = Ui;
        FeedProjection? projection = null;

        CourierUiState after = Update(s =>
        {
            before = s;
            // The projection runs under the gate against the live orders. Running it inside the
            // change means a concurrent update cannot slip in between reading and writing Orders.
            projection = CourierFeed.ProjectFeed(s.Orders, data, s.MySub, now, GuestBeforeFor(data.Locations), keepLoading, _d.DeviceZone);
            // Loading stays true only when this is an intermediate apply and loading was already
            // on. On a final apply, Error becomes Stale when the feed is incomplete and is
            // otherwise cleared. Intermediate applies keep the previous error.
            return s with
            {
                Loading = keepLoading && s.Loading,
                Orders = projection.Orders,
                Sections = projection.Sections,
                Locations = data.Locations,
                Error = keepLoading ? s.Error : !projection.Sections.FeedComplete ? CourierError.Stale : null,
            };
        });

        // Stale lifecycle entries are dropped only on a final, authoritative feed, so cache-only
        // or partial data never discards them.
        if (!keepLoading && data.Authoritative)
            _lifecycle.DropStaleWith(projection!.Orders);

        // The route is dropped when the feed change invalidates it for the selected orders.
        if (before.Route != null && CourierFeed.RouteInvalidated(before.Orders, projection!.Orders, before.RouteSelection, data.Locations))
            Update(s => s with { Route = null });

        SyncTrackTargets(after);
        // The deep-link controller sees the new orders. It is told the feed is final only for
        // authoritative, non-intermediate data.
        _deepLink.OnFeed(projection!.Orders, after.MySub, !keepLoading && data.Authoritative, data.UnconfirmedOrderIds, GuestBeforeFor(data.Locations));
        SyncDeepLinkEffect();
    }

    /// <summary>
    /// Writes the effect only when it differs, so an unchanged effect does not raise Changed.
    /// </summary>
    void SyncDeepLinkEffect() =>
        Update(s => !Equals(s.DeepLinkEffect, _deepLink.CurrentEffect)
            ? s with { DeepLinkEffect = _deepLink.CurrentEffect }
            : s);

    // ---------- смена и трекинг ----------

    public void GoOnline()
    {
        // Already online makes this a no-op, so shift distance is reset only on a real transition.
        if (Ui.Online)
            return;

        CourierUiState now = Update(s => s with { Online = true });
        _d.Bus.ResetShiftDistance();
        // Tracking starts in the background on the lifetime token, and targets are then computed
        // from the new snapshot.
        Launch(() => _d.Track.StartAsync(_life.Token));
        SyncTrackTargets(now);
    }

    /// <summary>
    /// Restarts tracking only while online. It is useful after tracking was stopped outside this
    /// controller.
    /// </summary>
    public void EnsureTracking()
    {
        if (!Ui.Online)
            return;

        Launch(() => _d.Track.StartAsync(_life.Token));
    }

    /// <summary>
    /// Already offline makes this a no-op. Otherwise the snapshot flips first, then presence and
    /// targets are cleared.
    /// </summary>
    public void GoOffline()
    {
        if (!Ui.Online)
            return;

        Update(s => s with { Online = false });

        CourierLocationBus bus = _d.Bus;
        LatLng? last = bus.LastLocation;
        string ownerId = bus.OwnerId;
        string courierSub = bus.CourierSub;
        // The offline point is published only when there is a last fix and both owner and subject
        // are known. It carries the current SOS value.
        if (last is { } at && ownerId.Length > 0 && courierSub.Length > 0)
        {
            TrackPoint point = new TrackPoint { Lat = at.Lat, Lng = at.Lng, At = NowIso(), Online = false, Sos = bus.Sos };
            Launch(() => _d.Track.ClearPresenceAsync(ownerId, courierSub, point, default));
        }

        // Clearing targets and load stops per-order publishing before tracking itself stops.
        bus.Targets = Array.Empty<TrackTarget>();
        bus.ActiveOrders = 0;
        Launch(() => _d.Track.StopAsync());
    }

    /// <summary>
    /// Coordinates are null when no fix exists yet. The bus and the snapshot are both set before
    /// presence is published.
    /// </summary>
    public void TriggerSos()
    {
        LatLng? last = _d.Bus.LastLocation;
        SosInfo info = new SosInfo { Active = true, At = NowIso(), Lat = last?.Lat, Lng = last?.Lng };
        _d.Bus.Sos = info;
        Update(s => s with { Sos = info });
        PublishSosPresence(info);
    }

    /// <summary>
    /// The bus and snapshot drop SOS entirely, but the published point still carries an inactive
    /// SOS record with its timestamp.
    /// </summary>
    public void ClearSos()
    {
        SosInfo info = new SosInfo { Active = false, At = NowIso() };
        _d.Bus.Sos = null;
        Update(s => s with { Sos = null });
        PublishSosPresence(info);
    }

    /// <summary>
    /// Skips publishing until owner and subject are set on the bus, for example before sign-in
    /// finished.
    /// </summary>
    void PublishSosPresence(SosInfo info)
    {
        CourierLocationBus bus = _d.Bus;
        string ownerId = bus.OwnerId;
        string courierSub = bus.CourierSub;
        if (ownerId.Length == 0 || courierSub.Length == 0)
            return;

        LatLng? last = bus.LastLocation;
        CourierUiState ui = Ui;
        // Prefers the last fix, then the SOS coordinates, then 0. Example: ClearSos with no fix
        // publishes 0,0 with Sos.Active false.
        TrackPoint point = new TrackPoint
        {
            Lat = last?.Lat ?? info.Lat.GetValueOrDefault(),
            Lng = last?.Lng ?? info.Lng.GetValueOrDefault(),
            At = info.At ?? NowIso(),
            CourierName = ui.MyName.Length == 0 ? null : ui.MyName,
            Online = ui.Online,
            ActiveOrders = CourierFeed.PhysicalLoad(ui.Sections.MyActive),
            Sos = info,
        };
        Launch(() => _d.Track.PublishPresenceAsync(ownerId, courierSub, point, default));
    }

    /// <summary>
    /// Offline means empty targets and zero load. Online means one target per guest-tracked active
    /// order, plus the physical load.
    /// </summary>
    void SyncTrackTargets(CourierUiState s)
    {
        CourierLocationBus bus = _d.Bus;
        if (!s.Online)
        {
            bus.Targets = Array.Empty<TrackTarget>();
            bus.ActiveOrders = 0;
            return;
        }

        bus.Targets = CourierFeed.GuestTrackOrders(s.Sections.MyActive)
            .Select(o => new TrackTarget(o.Domain, o.OrderId, o.CourierSub, o.TakenAt))
            .ToList();
        bus.ActiveOrders = CourierFeed.PhysicalLoad(s.Sections.MyActive);
    }

    // ---------- действия с заказом ----------

    OptimisticSnapshot ApplyOptimistic(string orderId, Func<CourierOrder, CourierOrder> transform)
    {
        OptimisticSnapshot? before = null;
        long now = _now();
        CourierUiState after = Update(s =>
        {
            // The snapshot records the order as it was and whether it was in the route. It is
            // taken under the same gate as the edit, so rollback restores exactly this state.
            before = new OptimisticSnapshot(orderId, s.OrderById(orderId), s.RouteSelection.Contains(orderId));
            // Only the matching order is transformed. Sections are recomputed locally without a
            // fetch.
            List<CourierOrder> orders = s.Orders.Select(o => o.OrderId == orderId ? transform(o) : o).ToList();
            return s with
            {
                Orders = orders,
                Sections = CourierFeed.ResectionLocally(orders, s.Sections, s.MySub, now, GuestBeforeFor(s.Locations), _d.DeviceZone),
            };
        });
        SyncTrackTargets(after);
        return before!;
    }

    void RollbackOptimistic(OptimisticSnapshot snap)
    {
        long now = _now();
        CourierUiState after = Update(s =>
        {
            IReadOnlyList<CourierOrder> orders = CourierOptimistic.Restore(s.Orders, snap.OrderId, snap.Order);
            // Route membership returns to what it was at snapshot time. Example: TakeOrder adds
            // the order, the take fails, InRoute was false, so the order is removed again.
            IReadOnlyList<string> selection = snap.InRoute
                ? (s.RouteSelection.Contains(snap.OrderId) ? s.RouteSelection : [.. s.RouteSelection, snap.OrderId])
                : s.RouteSelection.Where(id => id != snap.OrderId).ToList();
            // The route is dropped only when membership actually changed. Otherwise the existing
            // selection and route are kept.
            bool same = selection.SequenceEqual(s.RouteSelection);
            return s with
            {
                Orders = orders,
                Sections = CourierFeed.ResectionLocally(orders, s.Sections, s.MySub, now, GuestBeforeFor(s.Locations), _d.DeviceZone),
                RouteSelection = same ? s.RouteSelection : selection,
                Route = same ? s.Route : null,
            };
        });
        SyncTrackTargets(after);
    }

    bool BeginAction(CourierOrder order, CourierPending.Kind kind, CourierPending.CommandContext ctx)
    {
        // Rejects while leaving, when the context subject is blank, or when it no longer matches
        // the signed-in subject.
        if (_boundary.IsLeaving || string.IsNullOrWhiteSpace(ctx.CourierSub) || ctx.CourierSub != Ui.MySub)
            return false;

        // Begin fails while an entry with the same context is unresolved. The user then sees
        // PendingRecheck instead of a second send.
        if (_pending.Begin(new CourierPending.Entry(order, kind, ctx, false, false, false)))
            return true;

        _d.Log?.Warn("courier", $"action on {order.OrderId} заблокировано: прежняя команда того же контекста ещё без исхода", null);
        Notice(CourierNotice.PendingRecheck);
        return false;
    }

    CourierOrder? FreshAssignment(CourierOrder order, CourierPending.CommandContext ctx, CourierPending.Kind kind)
    {
        // Checks against the order in the current snapshot, not the caller's copy. The live order
        // is returned only when CanAct accepts it.
        CourierOrder? live = Ui.OrderById(order.OrderId);
        if (live == null || !CourierPending.CanAct(order, live, ctx, kind))
            return null;
        return live;
    }

    public void TakeOrder(CourierOrder order)
    {
        // One snapshot read backs the sub, status and live-order checks.
        CourierUiState ui = Ui;
        string? sub = ui.MySub;
        if (sub == null)
            return;
        if (!CourierFeed.Claimable(order.Status))
            return;

        CourierOrder? live = ui.OrderById(order.OrderId);
        if (live == null)
            return;

        // The context carries the order's taken-at from before the take, which is the value CanAct
        // compares against.
        CourierPending.CommandContext ctx = new CourierPending.CommandContext(sub, order.TakenAt, null);
        if (!CourierPending.CanAct(order, live, ctx, CourierPending.Kind.Take))
            return;
        if (!BeginAction(order, CourierPending.Kind.Take, ctx))
            return;

        // Taking an order switches the courier online when needed, which starts tracking.
        if (!Ui.Online)
            GoOnline();

        // A fresh take allows a new track finish for this order.
        _trackFinish.Reset(order.OrderId);
        string name = Ui.MyName;
        string takenAt = NowIso();
        // The optimistic edit shows the order as delivering under this courier. It is added to the
        // route before the send starts.
        OptimisticSnapshot snapshot = ApplyOptimistic(order.OrderId, o => o with
        {
            Status = "delivering",
            CourierSub = sub,
            CourierName = name,
            TakenAt = takenAt,
        });
        AddToRoute(order.OrderId);
        SignalThenRefresh(order, snapshot, CourierPending.Kind.Take, ctx,
            ct => _d.Actions.TakeAsync(order.Domain, order.OrderId, sub, name, ct));
    }

    public void MarkPickedUp(CourierOrder order)
    {
        // The context uses the current subject. A null subject fails BeginAction even if CanAct
        // passes.
        CourierPending.CommandContext ctx = new CourierPending.CommandContext(Ui.MySub, order.TakenAt, null);
        if (FreshAssignment(order, ctx, CourierPending.Kind.Pickup) == null)
            return;
        if (!BeginAction(order, CourierPending.Kind.Pickup, ctx))
            return;

        string at = NowIso();
        // Only PickedUpAt changes optimistically, and the rollback snapshot restores it on
        // failure.
        OptimisticSnapshot snapshot = ApplyOptimistic(order.OrderId, o => o with { PickedUpAt = at });
        SignalThenRefresh(order, snapshot, CourierPending.Kind.Pickup, ctx,
            ct => _d.Actions.PickedUpAsync(order.Domain, order.OrderId, ct));
    }

    public void ReturnOrder(CourierOrder order)
    {
        CourierPending.CommandContext ctx = new CourierPending.CommandContext(Ui.MySub, order.TakenAt, null);
        if (FreshAssignment(order, ctx, CourierPending.Kind.Return) == null)
            return;
        if (!BeginAction(order, CourierPending.Kind.Return, ctx))
            return;

        _trackFinish.Reset(order.OrderId);
        // The optimistic edit clears assignment and pickup, and the order leaves the route
        // selection, which also drops the built route.
        OptimisticSnapshot snapshot = ApplyOptimistic(order.OrderId, o => o with
        {
            Status = "awaiting_pickup",
            CourierSub = null,
            CourierName = null,
            TakenAt = null,
            PickedUpAt = null,
        });
        RemoveFromRoute(order.OrderId);
        SignalThenRefresh(order, snapshot, CourierPending.Kind.Return, ctx,
            ct => _d.Actions.ReturnAsync(order.Domain, order.OrderId, ct));
    }

    public void MarkPaid(CourierOrder order, string method)
    {
        // When the holder cannot complete, the notice reports a lost assignment when one applies.
        // Otherwise it reports LifecycleChanged.
        if (!HolderCanComplete(order.OrderId))
        {
            if (!NoticeLostAssignment(order.OrderId))
                Notice(CourierNotice.LifecycleChanged);
            return;
        }

        // The payment method is part of the context, so pending matching and canon confirmation
        // see it.
        CourierPending.CommandContext ctx = new CourierPending.CommandContext(Ui.MySub, order.TakenAt, method);
        if (FreshAssignment(order, ctx, CourierPending.Kind.Paid) == null)
            return;
        if (!BeginAction(order, CourierPending.Kind.Paid, ctx))
            return;

        OptimisticSnapshot snapshot = ApplyOptimistic(order.OrderId, o => o with { PaymentStatus = "paid", PaymentMethod = method });
        SignalThenRefresh(order, snapshot, CourierPending.Kind.Paid, ctx,
            ct => _d.Actions.PaidCodAsync(order.Domain, order.OrderId, method, ct));
    }

    bool RememberQueued(SignalResult r, CourierOrder order, CourierPending.Kind kind, CourierPending.CommandContext ctx)
    {
        // Only a successful send that reports delivery status "pending" with an operation id
        // counts as queued. Anything else returns false and goes through immediate confirmation.
        if (!r.Success || r.DeliveryStatus != "pending" || string.IsNullOrEmpty(r.OperationId))
            return false;

        lock (_queued)
            _queued[r.OperationId] = new QueuedCommand(order, kind, ctx);

        // QueuedActions maps order id to its newest operation id. A settle pass runs at once in
        // case the journal has already closed the operation.
        Update(s => s with { QueuedActions = s.QueuedActions.ToImmutableDictionary().SetItem(order.OrderId, r.OperationId) });
        Launch(SettleQueuedAsync);
        return true;
    }

    void SignalThenRefresh(CourierOrder order, OptimisticSnapshot snapshot, CourierPending.Kind kind,
        CourierPending.CommandContext ctx, Func<CancellationToken, Task<SignalResult>> block)
    {
        Launch(async () =>
        {
            // Ends when the pending entry was replaced or cleared before this background work
            // started.
            if (!_pending.IsCurrent(order.OrderId, ctx))
                return;

            SignalResult? result;
            try
            {
                // Send exceptions other than cancellation become a null result and go down the
                // failure path.
                result = await block(_life.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _d.Log?.Warn("courier", $"signal {kind} {order.OrderId}: {ex.Message}", null);
                result = null;
            }

            // Ends when the entry is no longer current, so a stale send never touches the UI.
            if (!_pending.SendFinished(order.OrderId, ctx))
                return;

            if (result == null || !result.Success)
            {
                // Kinds without a simple canon verdict cannot be verified. They show Error and
                // NotSaved and refresh, with no rollback.
                if (CourierPending.SimpleVerdict(kind, ctx) == null)
                {
                    Update(s => s with { Error = CourierError.Action });
                    Notice(CourierNotice.NotSaved);
                    Refresh();
                    return;
                }

                // A failed or lost reply is resolved by canon. Only NotDelivered rolls back the
                // optimistic edit. Unknown moves on to the longer recheck schedule.
                switch (await _pending.ConfirmSimpleAsync(order, kind, ctx, _verifyDelays, _life.Token))
                {
                    case CourierCodConfirm.Completion.Success:
                        Refresh();
                        break;
                    case CourierCodConfirm.Completion.NotDelivered:
                        RollbackOptimistic(snapshot);
                        Notice(CourierNotice.NotSaved);
                        Refresh();
                        break;
                    case CourierCodConfirm.Completion.Unknown:
                        Notice(CourierNotice.VerifyUnknown);
                        ScheduleCanonRecheck(order, kind, ctx);
                        break;
                    case CourierCodConfirm.Completion.Superseded:
                        Notice(CourierNotice.Superseded);
                        Refresh();
                        break;
                }

                return;
            }

            // Queued commands wait for the journal instead of confirming now.
            if (RememberQueued(result, order, kind, ctx))
                return;

            // After the settle pause the entry is checked again, because a newer action may have
            // replaced it meanwhile.
            await _sleep(SignalSettleMs, _life.Token);
            if (!_pending.IsCurrent(order.OrderId, ctx))
                return;

            Refresh();
            await ConfirmWithCanonAsync(order, kind, ctx);
        });
    }

    async Task ConfirmWithCanonAsync(CourierOrder order, CourierPending.Kind kind, CourierPending.CommandContext ctx)
    {
        // Kinds without a simple verdict skip confirmation. Success has no case here, so it ends
        // without a notice.
        if (CourierPending.SimpleVerdict(kind, ctx) == null)
            return;

        // Unlike the failure path in SignalThenRefresh, NotDelivered here only notifies and
        // refreshes. The fetched feed then replaces the optimistic order.
        switch (await _pending.ConfirmSimpleAsync(order, kind, ctx, _verifyDelays, _life.Token))
        {
            case CourierCodConfirm.Completion.NotDelivered:
                _d.Log?.Warn("courier", $"action on {order.OrderId} не подтверждено каноном", null);
                Notice(CourierNotice.NotSaved);
                Refresh();
                break;
            case CourierCodConfirm.Completion.Unknown:
                Notice(CourierNotice.VerifyUnknown);
                ScheduleCanonRecheck(order, kind, ctx);
                break;
            case CourierCodConfirm.Completion.Superseded:
                Notice(CourierNotice.Superseded);
                Refresh();
                break;
        }
    }

    void ScheduleCanonRecheck(CourierOrder order, CourierPending.Kind kind, CourierPending.CommandContext ctx)
    {
        // Second pass on the longer schedule. Unknown and Stale end silently, leaving the entry
        // for RecheckPending.
        Launch(async () =>
        {
            switch (await _pending.ConfirmSimpleAsync(order, kind, ctx, _recheckDelays, _life.Token))
            {
                case CourierCodConfirm.Completion.Success:
                case CourierCodConfirm.Completion.Superseded:
                    Refresh();
                    break;
                case CourierCodConfirm.Completion.NotDelivered:
                    Notice(CourierNotice.NotSaved);
                    Refresh();
                    break;
            }
        });
    }

    // ---------- вручение ----------

    public Task<bool> CompleteDeliveryAsync(CourierOrder order, byte[]? photoJpeg, string? recipient, bool leftAtDoor, string? pin, string? collectedPaymentMethod)
    {
        // Checks run in order: fresh assignment, holder can complete, then BeginAction. Each
        // failure resolves to false without starting work.
        CourierPending.CommandContext ctx = new CourierPending.CommandContext(Ui.MySub, order.TakenAt, collectedPaymentMethod);
        if (FreshAssignment(order, ctx, CourierPending.Kind.Deliver) == null)
        {
            NoticeLostAssignment(order.OrderId);
            Refresh();
            return Task.FromResult(false);
        }

        if (!HolderCanComplete(order.OrderId))
        {
            Notice(CourierNotice.LifecycleChanged);
            Refresh();
            return Task.FromResult(false);
        }

        if (!BeginAction(order, CourierPending.Kind.Deliver, ctx))
            return Task.FromResult(false);

        // Tracked directly rather than through Guard, so faults reach the caller, and IdleAsync
        // tolerates them. A true result means the delivery sheet may close.
        Task<bool> task = DeliverAsync(order, ctx, photoJpeg, recipient, leftAtDoor, pin, collectedPaymentMethod);
        TrackTask(task);
        return task;
    }

    async Task<bool> DeliverAsync(CourierOrder order, CourierPending.CommandContext ctx, byte[]? photoJpeg,
        string? recipient, bool leftAtDoor, string? pin, string? collectedPaymentMethod)
    {
        // Becomes true only for outcomes where the order leaves the courier's hands or is settled
        // by canon.
        bool closeSheet = false;
        // Set by SendAsync just before the delivered call. It separates "never sent" from "sent,
        // outcome unknown" in the timeout and error paths.
        StrongBox<bool> attempted = new StrongBox<bool>();
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        try
        {
            // Races the whole send, photo upload included, against DeliverTimeout.
            Task<SignalResult?> send = SendAsync();
            Task timeout = Task.Delay(_d.DeliverTimeout, cts.Token);
            if (await Task.WhenAny(send, timeout) != send)
            {
                // On timeout, the send is cancelled and abandoned. The continuation observes its
                // fault so it is not left unobserved. The TimeoutException goes to the general
                // handler below.
                await cts.CancelAsync();
                _ = send.ContinueWith(t => t.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
                throw new TimeoutException("deliver timeout");
            }

            SignalResult? result = await send;
            // A null result with no attempt means SendAsync stopped before sending and has already
            // cleared its entry.
            if (result == null && !attempted.Value)
                return false;
            if (!_pending.SendFinished(order.OrderId, ctx))
                return false;

            // A lost or rejected reply is still settled by canon confirmation, because the server
            // may have recorded the delivery anyway.
            if (result == null || !result.Success)
                _d.Log?.Warn("courier", $"completeDelivery {order.OrderId}: ответ потерян/отклонён — исход решает сверка канона", null);
            else if (RememberQueued(result, order, CourierPending.Kind.Deliver, ctx))
                return true;

            // Each outcome except Unknown and NotDelivered removes the order from the route and
            // lets the sheet close. Unknown schedules the longer recheck.
            CourierCodConfirm.Completion completion = await _pending.ConfirmDeliverAsync(order, ctx, _verifyDelays, _life.Token);
            switch (completion)
            {
                case CourierCodConfirm.Completion.Success:
                    RemoveFromRoute(order.OrderId);
                    Refresh();
                    closeSheet = true;
                    break;
                case CourierCodConfirm.Completion.PaymentRejected rejected:
                    _d.Log?.Warn("courier", $"completeDelivery {order.OrderId}: оплата не принята каноном ({rejected.Reason})", null);
                    RemoveFromRoute(order.OrderId);
                    Refresh();
                    Notice(CourierNotice.PaymentRejected);
                    closeSheet = true;
                    break;
                case CourierCodConfirm.Completion.PaymentUnchecked:
                    RemoveFromRoute(order.OrderId);
                    Refresh();
                    Notice(CourierNotice.PaymentUnchecked);
                    closeSheet = true;
                    break;
                case CourierCodConfirm.Completion.Unknown:
                    ScheduleDeliverRecheck(order, ctx);
                    Notice(CourierNotice.VerifyUnknown);
                    break;
                case CourierCodConfirm.Completion.Superseded:
                    RemoveFromRoute(order.OrderId);
                    Refresh();
                    Notice(CourierNotice.Superseded);
                    closeSheet = true;
                    break;
                case CourierCodConfirm.Completion.NotDelivered:
                    Refresh();
                    Notice(CourierNotice.NotSaved);
                    break;
            }

            // The track is finished only for outcomes CourierCodConfirm allows.
            if (CourierCodConfirm.AllowsTrackFinish(completion))
                await FinishDeliveredTrackAsync(order, ctx);
        }
        catch (OperationCanceledException) when (_life.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // When the entry was replaced meanwhile, this returns quietly without notices.
            if (!_pending.IsCurrent(order.OrderId, ctx))
                return closeSheet;

            _d.Log?.Warn("courier", $"completeDelivery {order.OrderId}: {ex.Message}", ex);
            // Example: a timeout after the delivered call began gives attempted true, so the send
            // is marked finished and canon is rechecked. A failed photo upload gives attempted
            // false, so the entry is cleared and NotSaved is shown.
            if (attempted.Value)
            {
                _pending.SendFinished(order.OrderId, ctx);
                ScheduleDeliverRecheck(order, ctx);
                Notice(CourierNotice.VerifyUnknown);
            }
            else
            {
                _pending.ClearIfCurrent(order.OrderId, ctx);
                Update(s => s with { Error = CourierError.Action });
                Notice(CourierNotice.NotSaved);
            }
        }
        finally
        {
            await cts.CancelAsync();
        }

        return closeSheet;

        async Task<SignalResult?> SendAsync()
        {
            // The photo is uploaded first, and its key goes into the proof. No photo means no key.
            string? photoKey = photoJpeg == null
                ? null
                : await _d.Track.UploadProofPhotoAsync(order.Domain, order.OrderId, photoJpeg, cts.Token);

            // Re-validated after the upload, because the entry or the assignment may have changed
            // while it ran.
            if (!_pending.IsCurrent(order.OrderId, ctx) || FreshAssignment(order, ctx, CourierPending.Kind.Deliver) == null)
            {
                _pending.ClearIfCurrent(order.OrderId, ctx);
                return null;
            }

            // Blank recipient or PIN become null in the proof.
            ProofOfDelivery proof = new ProofOfDelivery(
                photoKey,
                string.IsNullOrWhiteSpace(recipient) ? null : recipient,
                leftAtDoor,
                string.IsNullOrWhiteSpace(pin) ? null : pin);
            attempted.Value = true;
            return await _d.Actions.DeliveredAsync(order.Domain, order.OrderId, proof, collectedPaymentMethod, cts.Token);
        }
    }

    void ScheduleDeliverRecheck(CourierOrder order, CourierPending.CommandContext ctx)
    {
        Launch(async () =>
        {
            // Uses the longer recheck schedule and then settles the same way as a queued delivery.
            CourierCodConfirm.Completion completion = await _pending.ConfirmDeliverAsync(order, ctx, _recheckDelays, _life.Token);
            await SettleDeliverRecheckAsync(order, ctx, completion);
        });
    }

    public void RecheckPending(string orderId)
    {
        // Works from the current pending entry. With no entry, nothing happens.
        CourierPending.Entry? entry = _pending.EntryFor(orderId);
        if (entry == null)
            return;

        Launch(async () =>
        {
            CourierCodConfirm.Completion completion = await _pending.RecheckAsync(orderId, entry.Context, _life.Token);
            // Deliveries settle through the delivery outcome handler. Other kinds are handled by
            // the switch below.
            if (entry.Kind == CourierPending.Kind.Deliver)
            {
                await SettleDeliverRecheckAsync(entry.Order, entry.Context, completion);
                return;
            }

            switch (completion)
            {
                case CourierCodConfirm.Completion.Success:
                case CourierCodConfirm.Completion.Superseded:
                    Refresh();
                    break;
                case CourierCodConfirm.Completion.NotDelivered:
                    Notice(CourierNotice.NotSaved);
                    Refresh();
                    break;
                case CourierCodConfirm.Completion.Unknown:
                    Notice(CourierNotice.VerifyUnknown);
                    break;
                // Stale means the entry no longer matches, so nothing is shown or refreshed.
                case CourierCodConfirm.Completion.Stale:
                    break;
                default:
                    Refresh();
                    break;
            }
        });
    }

    /// <summary>
    /// Same outcome handling as in DeliverAsync, but with no sheet to close.
    /// </summary>
    async Task SettleDeliverRecheckAsync(CourierOrder order, CourierPending.CommandContext ctx, CourierCodConfirm.Completion completion)
    {
        switch (completion)
        {
            case CourierCodConfirm.Completion.Success:
                RemoveFromRoute(order.OrderId);
                Refresh();
                break;
            case CourierCodConfirm.Completion.PaymentRejected rejected:
                _d.Log?.Warn("courier", $"deliver recheck {order.OrderId}: оплата не принята каноном ({rejected.Reason})", null);
                RemoveFromRoute(order.OrderId);
                Refresh();
                Notice(CourierNotice.PaymentRejected);
                break;
            case CourierCodConfirm.Completion.PaymentUnchecked:
                RemoveFromRoute(order.OrderId);
                Refresh();
                Notice(CourierNotice.PaymentUnchecked);
                break;
            case CourierCodConfirm.Completion.Superseded:
                RemoveFromRoute(order.OrderId);
                Refresh();
                Notice(CourierNotice.Superseded);
                break;
            case CourierCodConfirm.Completion.NotDelivered:
                Refresh();
                Notice(CourierNotice.NotSaved);
                break;
            case CourierCodConfirm.Completion.Unknown:
                Notice(CourierNotice.VerifyUnknown);
                break;
        }

        if (CourierCodConfirm.AllowsTrackFinish(completion))
            await FinishDeliveredTrackAsync(order, ctx);
    }

    async Task FinishDeliveredTrackAsync(CourierOrder order, CourierPending.CommandContext ctx)
    {
        // Only the current entry may finish the track, and TryMarkFinished lets exactly one caller
        // per order proceed.
        if (!_pending.IsCurrent(order.OrderId, ctx))
            return;
        if (!_trackFinish.TryMarkFinished(order.OrderId))
            return;

        TrackTarget target = new TrackTarget(order.Domain, order.OrderId, order.CourierSub, order.TakenAt);
        LatLng? last = _d.Bus.LastLocation;
        // Without a fix, the final point is 0,0 and carries status "delivered".
        TrackPoint point = new TrackPoint
        {
            Lat = last?.Lat ?? 0d,
            Lng = last?.Lng ?? 0d,
            At = NowIso(),
            Status = "delivered",
        };

        bool finished;
        try
        {
            // FinishAsync receives a predicate to re-check the assignment against the live
            // snapshot. An order missing from the feed counts as still mine when the target's
            // subject equals mine. Otherwise subject and taken-at must match and the status must
            // not be dropped.
            finished = await _d.Track.FinishAsync(target, point, t =>
            {
                if (!_pending.IsCurrent(order.OrderId, ctx))
                    return false;

                CourierUiState ui = Ui;
                CourierOrder? live = ui.OrderById(t.OrderId);
                if (live == null)
                    return !string.IsNullOrWhiteSpace(ui.MySub) && ui.MySub == t.CourierSub;

                return live.CourierSub == t.CourierSub && live.TakenAt == t.TakenAt && !CourierCanon.IsDroppedStatus(live.Status);
            }, _life.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _d.Log?.Warn("courier", $"track finish: {ex.Message}", null);
            finished = false;
        }

        // A failed finish clears the mark so a later settle can try again.
        if (!finished)
            _trackFinish.Reset(order.OrderId);
    }

    // ---------- очередь журнала ----------

    async Task SettleQueuedAsync()
    {
        KeyValuePair<string, QueuedCommand>[] queued;
        KeyValuePair<string, string>[] lifecycle;
        // Both maps are copied under the lock, so the awaits below run without holding it.
        lock (_queued)
        {
            queued = _queued.ToArray();
            lifecycle = _queuedLifecycle.ToArray();
        }

        if (queued.Length == 0 && lifecycle.Length == 0)
            return;

        HashSet<string> ops = queued.Select(q => q.Key).Concat(lifecycle.Select(l => l.Key)).ToHashSet();
        IReadOnlySet<string> open;
        try
        {
            // Asks the journal which of these operations are still open. A throwing journal
            // abandons this pass, and a later status change retries.
            open = _journal?.StillOpen(ops) ?? ops;
        }
        catch (Exception)
        {
            return;
        }

        bool refreshed = false;
        foreach ((string op, QueuedCommand q) in queued)
        {
            if (open.Contains(op))
                continue;

            lock (_queued)
            {
                // Remove failing means another pass already settled this operation.
                if (!_queued.Remove(op))
                    continue;
            }

            // The QueuedActions entry is removed only if it still points to this operation, so a
            // newer queued command for the same order stays visible.
            Update(s => s.QueuedActions.GetValueOrDefault(q.Order.OrderId) == op
                ? s with { QueuedActions = s.QueuedActions.ToImmutableDictionary().Remove(q.Order.OrderId) }
                : s);

            if (!_pending.IsCurrent(q.Order.OrderId, q.Context))
                continue;

            // At most one refresh per pass, issued before the first confirmation.
            if (!refreshed)
            {
                Refresh();
                refreshed = true;
            }

            // Delivered commands settle with full delivery handling. Other kinds go through simple
            // canon confirmation.
            if (q.Kind == CourierPending.Kind.Deliver)
            {
                CourierCodConfirm.Completion completion = await _pending.ConfirmDeliverAsync(q.Order, q.Context, _verifyDelays, _life.Token);
                await SettleDeliverRecheckAsync(q.Order, q.Context, completion);
            }
            else
            {
                await ConfirmWithCanonAsync(q.Order, q.Kind, q.Context);
            }
        }

        foreach ((string op, string orderId) in lifecycle)
        {
            if (open.Contains(op))
                continue;

            lock (_queued)
            {
                if (!_queuedLifecycle.Remove(op))
                    continue;
            }

            // A closed lifecycle operation is rechecked only while its entry is Unconfirmed or
            // Unknown.
            if (_lifecycle.EntryFor(orderId)?.State.Phase is CourierLifecycle.ActionPhase.Unconfirmed or CourierLifecycle.ActionPhase.Unknown)
                await RecheckLifecycleCoreAsync(orderId, _lifecycleDelays);
        }
    }

    /// <summary>
    /// Returns true when a hand-over or unassignment notice was shown. Other cases show nothing and
    /// return false.
    /// </summary>
    bool NoticeLostAssignment(string orderId)
    {
        CourierUiState ui = Ui;
        switch (CourierAssignments.LostAssignmentNotice(ui.OrderById(orderId), ui.MySub))
        {
            case AssignmentLoss.HandedOver:
                Notice(CourierNotice.HandedOver);
                return true;
            case AssignmentLoss.Unassigned:
                Notice(CourierNotice.Unassigned);
                return true;
            default:
                return false;
        }
    }

    bool HolderCanComplete(string orderId)
    {
        CourierUiState ui = Ui;
        CourierOrder? order = ui.OrderById(orderId);
        // False when the order is missing from the snapshot. Otherwise the holder view is
        // evaluated at the current clock.
        return order != null && CourierLifecycle.HolderViewOf(order, ui.MySub, _now()).CanComplete;
    }

    // ---------- жизненный цикл доставки ----------

    public void ReportCustomerUnavailable(CourierLifecycle.DecisionSnapshot snapshot, string reason, string note) =>
        SendLifecycle(snapshot, "customer_unavailable", reason, note);

    public void ReturnToVenue(CourierLifecycle.DecisionSnapshot snapshot, string reason, string note) =>
        SendLifecycle(snapshot, "return_to_venue", reason, note);

    void SendLifecycle(CourierLifecycle.DecisionSnapshot snapshot, string type, string reason, string note)
    {
        if (_boundary.IsLeaving)
            return;

        CourierUiState ui = Ui;
        string? sub = ui.MySub;
        if (sub == null)
            return;

        CourierOrder? live = ui.OrderById(snapshot.OrderId);
        // Rejected when the snapshot was not the holder's, the order is gone, or the decision no
        // longer applies now. The user then sees LifecycleChanged and the feed refreshes.
        if (snapshot.Mode == CourierLifecycle.HolderMode.NotMine || live == null
            || !CourierLifecycle.StillApplies(snapshot, live, sub, _now()))
        {
            Notice(CourierNotice.LifecycleChanged);
            Refresh();
            return;
        }

        // The command id is derived from the current clock, and holder, taken-at and attempt are
        // copied from the decision snapshot.
        CourierLifecycle.Command cmd = new CourierLifecycle.Command(type, Garvora.Orders.Courier.OwnerLifecycle.NewCommandId(_now()),
            snapshot.HolderSub, snapshot.TakenAt, snapshot.AttemptId, null, reason, note, null);
        // TryBegin fails while another lifecycle command for this order is active. The user then
        // sees PendingRecheck.
        if (!_lifecycle.TryBegin(live.Domain, live.OrderId, cmd))
        {
            Notice(CourierNotice.PendingRecheck);
            return;
        }

        Launch(async () =>
        {
            // Refreshes only on Confirmed or Rejected. Other outcomes leave the entry for a manual
            // recheck.
            CourierLifecycleController.Outcome outcome = await _lifecycle.RunAsync(live.OrderId, _lifecycleDelays, _life.Token);
            if (outcome is CourierLifecycleController.Outcome.Confirmed or CourierLifecycleController.Outcome.Rejected)
                Refresh();
        });
    }

    async Task<string> SendLifecycleAsync(string domain, string orderId, CourierLifecycle.Command cmd, CancellationToken ct)
    {
        SignalResult result = await _d.Actions.LifecycleAsync(domain, orderId, cmd, ct);
        // A queued lifecycle send records operation to order and hops to the start context to
        // launch a settle pass, because this callback runs inside the lifecycle helper.
        if (result != null && result.Success && result.DeliveryStatus == "pending")
        {
            string? op = result.OperationId;
            if (op != null && op.Length > 0)
            {
                lock (_queued)
                    _queuedLifecycle[op] = orderId;

                OnContext(() => Launch(SettleQueuedAsync));
            }
        }

        // The refusal text is derived from success and error. The lifecycle helper receives this
        // string.
        return CourierLifecycle.RefusalOf(result.Success, result.Error);
    }

    /// <summary>
    /// A manual recheck passes no delay schedule, whereas journal-driven rechecks pass
    /// _lifecycleDelays.
    /// </summary>
    public void RecheckLifecycle(string orderId) => Launch(() => RecheckLifecycleCoreAsync(orderId, null));

    async Task RecheckLifecycleCoreAsync(string orderId, IReadOnlyList<long>? delays)
    {
        CourierLifecycleController.Outcome outcome = await _lifecycle.RecheckAsync(orderId, delays, _life.Token);
        if (outcome is CourierLifecycleController.Outcome.Confirmed or CourierLifecycleController.Outcome.Rejected)
            Refresh();
    }

    public void DismissLifecycle(string orderId) => _lifecycle.Dismiss(orderId);

    // ---------- маршрут ----------

    public void ToggleRouteSelection(string orderId) =>
        Update(s =>
        {
            // Toggles membership, appending new ids at the end. Any change drops the built route.
            List<string> selection = s.RouteSelection.Contains(orderId)
                ? s.RouteSelection.Where(id => id != orderId).ToList()
                : [.. s.RouteSelection, orderId];
            return s with { RouteSelection = selection, Route = null };
        });

    /// <summary>
    /// Returns the same snapshot when the order is already selected, so no Changed is raised and
    /// the built route is kept.
    /// </summary>
    void AddToRoute(string orderId) =>
        Update(s => s.RouteSelection.Contains(orderId)
            ? s
            : s with { RouteSelection = [.. s.RouteSelection, orderId] });

    /// <summary>
    /// Always installs a new snapshot and drops the route, even when the id was not selected.
    /// </summary>
    void RemoveFromRoute(string orderId) =>
        Update(s => s with { RouteSelection = s.RouteSelection.Where(id => id != orderId).ToList(), Route = null });

    public void ClearRoute() => Update(s => s with { Route = null, RouteError = null });

    public void BuildRoute(bool optimize)
    {
        Launch(async () =>
        {
            // One snapshot read. Selected ids with no order or no route point are skipped
            // silently.
            CourierUiState st = Ui;
            List<(CourierOrder Order, LatLng Point)> stops = st.RouteSelection
                .Select(id => st.OrderById(id))
                .OfType<CourierOrder>()
                .Select(o => (Order: o, Point: CourierFeed.RoutePoint(o, st.Locations.GetValueOrDefault(o.LocationId))))
                .Where(x => x.Point.HasValue)
                .Select(x => (x.Order, x.Point!.Value))
                .ToList();

            if (stops.Count == 0)
            {
                Update(s => s with { RouteError = CourierRouteError.NeedStops });
                return;
            }

            // The origin is the last fix. Without one, it is the first stop's location coordinates
            // when both are present.
            LatLng? origin = _d.Bus.LastLocation;
            if (!origin.HasValue)
            {
                LocationInfo? first = st.Locations.GetValueOrDefault(stops[0].Order.LocationId);
                if (first?.Lat is double lat && first.Lng is double lng)
                    origin = new LatLng(lat, lng);
            }

            List<LatLng> points = new List<LatLng>();
            if (origin is { } start)
                points.Add(start);
            points.AddRange(stops.Select(x => x.Point));

            // Example: one stop with no fix and no location coordinates gives one point, which
            // reports NeedStops. With a location origin it gives two points and proceeds.
            if (points.Count < 2)
            {
                Update(s => s with { RouteError = CourierRouteError.NeedStops });
                return;
            }

            Update(s => s with { RouteLoading = true, RouteError = null });

            RouteResult? result;
            try
            {
                // Optimization is requested only with a real origin. Failures other than
                // cancellation become RouteError.Route.
                result = await _d.Route.RouteAsync(points, optimize && origin.HasValue, _life.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _d.Log?.Warn("courier", $"route: {ex.Message}", null);
                result = null;
            }

            if (result == null)
            {
                Update(s => s with { RouteLoading = false, RouteError = CourierRouteError.Route });
                return;
            }

            IReadOnlyList<string>? optimized = null;
            IReadOnlyList<int>? stopOrder = result.OptimizedStopOrder;
            if (stopOrder != null)
            {
                // Maps optimized indices back to order ids, dropping out-of-range values. Example:
                // 3 stops with order [2,0,1] reorders the selection. [0,5,1] yields 2 ids, so the
                // selection is kept.
                List<string> ids = stopOrder
                    .Where(i => i >= 0 && i < stops.Count)
                    .Select(i => stops[i].Order.OrderId)
                    .ToList();
                if (ids.Count == stops.Count)
                    optimized = ids;
            }

            Update(s => s with { RouteLoading = false, Route = result, RouteSelection = optimized ?? s.RouteSelection });
        });
    }

    public string? LocationIdForDomain(string domain)
    {
        CourierUiState ui = Ui;
        // The first order with this domain wins. Otherwise a location whose S3Prefix matches,
        // ignoring case, supplies the id.
        CourierOrder? order = ui.Orders.FirstOrDefault(o => o.Domain == domain);
        if (order != null)
            return order.LocationId;

        return ui.Locations.Values
            .FirstOrDefault(l => string.Equals(l.S3Prefix, domain, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    // ---------- голосовые действия ----------

    IReadOnlyList<CourierOrder> ICourierVoiceActions.Orders => Ui.Orders;

    /// <summary>
    /// Voice delivery sends no photo, recipient, PIN or payment method.
    /// </summary>
    Task ICourierVoiceActions.DeliverAsync(CourierOrder order) =>
        CompleteDeliveryAsync(order, null, null, false, null, null);

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Removes every handler the constructor attached before cancelling, so no new work is
        // started from callbacks during teardown.
        _pending.Changed -= OnPendingChanged;
        _lifecycle.Changed -= OnLifecycleChanged;

        CourierLocationBus bus = _d.Bus;
        bus.LocationChanged -= OnBusLocation;
        bus.TrackingBlockedChanged -= OnBusBlocked;
        bus.PublishStateChanged -= OnBusPublish;
        bus.ShiftDistanceChanged -= OnBusDistance;

        ICourierPush? push = _d.Push;
        if (push != null)
            push.Signal -= OnPushSignal;

        if (_journal != null)
            _journal.StatusChanged -= OnJournalStatus;

        _live.Cancel();

        ICourierLiveSocket? socket = _d.Socket;
        if (socket != null)
        {
            socket.StateChanged -= OnSocketState;
            socket.MessageReceived -= OnSocketMessage;
            // Disconnect errors are ignored on dispose.
            try
            {
                await socket.DisconnectAsync();
            }
            catch (Exception)
            {
            }
        }

        // Cancel, then wait for all tracked work, then dispose the source. Disposing earlier would
        // break awaits that still read the token.
        await _life.CancelAsync();
        await IdleAsync();
        _life.Dispose();
    }

    /// <summary>
    /// A queued command kept until its journal operation closes, so it can be confirmed with its
    /// original context.
    /// </summary>
    sealed record QueuedCommand(CourierOrder Order, CourierPending.Kind Kind, CourierPending.CommandContext Context);

    /// <summary>
    /// Adapter that gives the fetch layer narrow access to the snapshot, the feed loaders and the
    /// state writers.
    /// </summary>
    sealed class FetchPorts : ICourierFetchPorts
    {
        readonly CourierController _owner;

        public FetchPorts(CourierController owner)
        {
            _owner = owner;
        }

        public string? CurrentSub() => _owner.Ui.MySub;

        public bool IsSignedIn() => _owner.Ui.Auth == CourierAuthState.SignedIn;

        /// <summary>
        /// Turns loading on and clears the error before each fetch.
        /// </summary>
        public void OnFetchStart() => _owner.Update(s => s with { Loading = true, Error = null });

        public IReadOnlyDictionary<string, LocationInfo> CurrentLocations() => _owner.Ui.Locations;

        public Task<IReadOnlyDictionary<string, LocationInfo>> LoadLocationsAsync(bool cacheOnly, CancellationToken ct) =>
            _owner._d.Feed.LoadLocationsAsync(cacheOnly, ct);

        public Task<CourierData> LoadDeliveriesAsync(IReadOnlyDictionary<string, LocationInfo> locations, bool cacheOnly, CancellationToken ct) =>
            _owner._d.Feed.LoadDeliveriesAsync(locations, cacheOnly, ct);

        public void ApplyFeed(CourierData data, bool keepLoading) => _owner.ApplyData(data, keepLoading);

        /// <summary>
        /// Records the fetch time only once a capability model exists. Whether the read counts as
        /// full is decided from the data.
        /// </summary>
        public void OnNetworkFeedRead(CourierData data, long completedMs) =>
            _owner.Update(s =>
            {
                CourierCapability.Model? capability = s.Capability;
                if (capability == null)
                    return s;

                return s with
                {
                    Capability = capability with
                    {
                        LastFetchMs = CourierCapability.RecordFetch(capability.LastFetchMs, CourierCapability.IsFullNetworkRead(data), completedMs),
                    },
                };
            });

        public void ApplyFetchFailure(Exception error)
        {
            _owner._d.Log?.Warn("courier", $"refresh failed: {error.Message}", error);
            // On failure, every current order is marked stale with no missing count, and loading
            // ends with a load error.
            _owner.Update(s => s with
            {
                Loading = false,
                Error = CourierError.Load,
                Sections = s.Sections with
                {
                    FeedStale = true,
                    StaleOrderIds = s.Orders.Select(o => o.OrderId).ToHashSet(),
                    MissingOrderCount = 0,
                },
            });
        }

        public void SyncDeepLinkEffect() => _owner.SyncDeepLinkEffect();
    }
}

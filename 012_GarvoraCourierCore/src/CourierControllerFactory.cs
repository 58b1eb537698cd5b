using Garvora.Auth;
using Garvora.Auth.Orders;
using Garvora.Auth.Session;
using Garvora.Core.Config;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Delivery.Models;
using Garvora.Delivery.Routing;
using Garvora.Delivery.Signals;
using Garvora.Delivery.Tracking;
using Garvora.Sync;

namespace Garvora.Courier.Core;

/// <summary>
/// Platform seams the caller supplies — native GPS/push behind the ports;
/// console/headless callers leave them null (GPS off, no push).
/// </summary>
public sealed class CourierPlatform
{
    public ILocationSource? Location { get; init; }

    public ICourierPush? Push { get; init; }

    /// <summary>Injected OS connectivity facts for the live socket.</summary>
    public NetworkTrigger? Network { get; init; }

    /// <summary>HTTP client for route calls; null → an internal one.</summary>
    public System.Net.Http.HttpClient? RouteHttp { get; init; }

    /// <summary>The courier location feed. Optional: null falls back to the
    /// process-shared <see cref="CourierLocationBus.Shared"/>.</summary>
    public CourierLocationBus? Bus { get; init; }

    /// <summary>The log sink threaded into the repositories the composition
    /// builds. Optional: null keeps the silent build.</summary>
    public ICoreLog? Log { get; init; }
}

/// <summary>
/// Everything one courier process holds, as ONE disposable unit: the facade +
/// the services it was built from. Own it; dispose once.
/// </summary>
public sealed class CourierComposition : IAsyncDisposable
{
    private readonly System.Net.Http.HttpClient? _ownedHttp;

    internal CourierComposition(
        CourierController controller, CourierLiveSocket socket,
        CourierTracker? tracker, TrackingRepository tracking,
        CourierRepository feed, OrdersRepository orders, CourierLocationBus bus,
        System.Net.Http.HttpClient? ownedHttp)
    {
        Controller = controller;
        Socket = socket;
        Tracker = tracker;
        Tracking = tracking;
        Feed = feed;
        Orders = orders;
        Bus = bus;
        _ownedHttp = ownedHttp;
    }

    public CourierController Controller { get; }
    public CourierLiveSocket Socket { get; }
    public CourierTracker? Tracker { get; }
    public TrackingRepository Tracking { get; }
    public CourierRepository Feed { get; }
    public OrdersRepository Orders { get; }

    /// <summary>The injected location feed, or the shared
    /// <see cref="CourierLocationBus.Shared"/> when none was injected.</summary>
    public CourierLocationBus Bus { get; }

    /// <summary>
    /// Order matters: the controller goes first so it stops issuing work, then the tracker so the
    /// platform feed stops publishing, then the socket, and the owned HTTP client last because
    /// route calls may still be running until the controller is gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The tracker is stopped here, or the platform feed would keep running.
        await Controller.DisposeAsync().ConfigureAwait(false);
        if (Tracker is not null)
            await Tracker.StopAsync().ConfigureAwait(false);
        await Socket.DisposeAsync().ConfigureAwait(false);
        // Null when the caller supplied RouteHttp, so a caller's client is never disposed here.
        _ownedHttp?.Dispose();
    }
}

/// <summary>
/// Builds a <see cref="CourierController"/> with its repositories: session
/// identity, plain-session data storage, the journaled signal path through the
/// shared sync runtime, bus-published tracking, route geometry, and the live
/// socket. Platform seams (GPS/push/network) are injected or null.
/// </summary>
public static class CourierControllerFactory
{
    /// <summary>
    /// Builds a new composition on each call; the caller owns the result and must dispose it once.
    /// auth and sync are shared and are not disposed by the composition.
    /// </summary>
    public static CourierComposition Create(
        AuthServices auth,
        SyncRuntime sync,
        CourierPlatform? platform = null)
    {
        // A null platform means headless: no GPS, no push, no network facts, an internal route
        // client and the shared bus.
        platform ??= new CourierPlatform();
        SessionManager sessions = auth.Sessions;
        ICoreLog? log = platform.Log;
        // Every consumer built below gets this same bus instance, so presence writes from tracking
        // and reads from the controller go through one feed.
        CourierLocationBus bus = platform.Bus ?? CourierLocationBus.Shared;

        // ONE identity surface, used by every repository the composition builds.
        ICourierAccount courierAccount = CourierAccount.Of(sessions);

        // The owner-fan-out live list the orders repository reads.
        Garvora.Auth.Orders.OrdersLiveList ownerList = OrdersRepository.CreateLiveList(
            auth.Storage,
            courierAccount,
            new SessionOrdersListAuth(sessions),
            auth.Cache,
            auth.Http,
            log);
        // The orders repository and the live list share the same storage and identity, so list
        // reads and detail fetches resolve the same courier.
        var orders = new OrdersRepository(
            auth.Storage, courierAccount, ownerList);

        // The courier feed over the orders repository and the locations read.
        var feed = new CourierRepository(
            orders, new LocationsRepository(
                auth.Storage, courierAccount, auth.StaffScope), null, log);

        var staff = new StaffRepository(auth.Storage, courierAccount);

        // DATA side on the PLAIN session storage; its presence writes the shared bus.
        var tracking = new TrackingRepository(
            new SessionStorage(sessions), () => sessions.Brand.OrdersBucket,
            bus, log: log is null ? null
                : m => CoreLogExtensions.Warn(log, "courier", m));

        // GPS tracking exists only when the platform supplies a location source; with none, the
        // tracker is null and the track port reports StartAsync as false.
        CourierTracker? tracker = platform.Location is { } locSrc
            ? new CourierTracker(locSrc, tracking, bus)
            : null;
        // Only a client this factory creates is recorded here; a caller-supplied RouteHttp stays
        // null in the composition and is never disposed by it, so the caller keeps owning it.
        var ownedHttp = platform.RouteHttp is null ? new System.Net.Http.HttpClient() : null;
        // The null-forgiving operator holds because exactly one side is non-null: either the
        // caller's client or the one just created.
        var engine = new RouteEngine(platform.RouteHttp ?? ownedHttp!);

        // Base URL resolved by the socket itself.
        var live = CourierLiveSocket.ForSession(sessions, platform.Network, log);

        // The location delegate late-binds the controller built below.
        CourierController? controller = null;

        // Signal commands are journaled through the shared sync engine.
        var actions = new OrderActionsRepository(
            sync.Signals,
            new JournaledLifecycleSink(() => sync.Engine, timeoutMs: 6000),
            locationOf: domain => controller?.LocationIdForDomain(domain));

        controller = new CourierController(new CourierControllerDeps
        {
            Feed = feed,
            FetchCanon = async (domain, orderId, ct) =>
                await orders.FetchOrderDetailsAsync(domain, orderId, ct).ConfigureAwait(false),
            Actions = CourierPorts.Actions(actions),
            Track = CourierPorts.Track(tracking, tracker),
            Route = CourierPorts.Route(engine),
            Identity = CourierPorts.Identity(sessions, auth.Gateway, staff),
            Bus = bus,
            Push = platform.Push,
            Socket = live,
            // The ONE journal instance from the shared SyncRuntime.
            Journal = () => sync.Journal,
            Log = log,
        });

        return new CourierComposition(
            controller, live, tracker, tracking, feed, orders, bus, ownedHttp);
    }

    /// <summary>Plain session storage over the existing auth services.</summary>
    private sealed class SessionStorage(SessionManager sessions)
        : Auth.Storage.IStorageGateway
    {
        /// <summary>
        /// Each call resolves sessions.Storage() afresh, so the gateway follows the current session
        /// rather than the one present at build time.
        /// </summary>
        public Task<string> GetTextAsync(string bucket, string key,
            CancellationToken ct = default)
            => sessions.Storage().GetTextAsync(bucket, key, ct);

        public Task<byte[]> GetBytesAsync(string bucket, string key,
            CancellationToken ct = default)
            => sessions.Storage().GetBytesAsync(bucket, key, ct);

        public Task PutTextAsync(string bucket, string key, string content,
            string contentType = "application/json", CancellationToken ct = default)
            => sessions.Storage().PutTextAsync(bucket, key, content, contentType, ct);

        public Task PutBytesAsync(string bucket, string key, byte[] bytes, string contentType,
            CancellationToken ct = default)
            => sessions.Storage().PutBytesAsync(bucket, key, bytes, contentType, ct);
    }
}

/// <summary>
/// Narrow courier-shaped ports built from concrete services the caller
/// already holds, so the controller never names a concrete repository/tracker.
/// </summary>
public static class CourierPorts
{
    public static ICourierIdentity Identity(SessionManager sessions, AuthGateway gateway, StaffRepository staff)
        => new SessionIdentity(sessions, gateway, staff);

    public static ICourierActionPort Actions(OrderActionsRepository actions)
        => new ActionsAdapter(actions);

    public static ICourierTrackPort Track(TrackingRepository tracking, CourierTracker? tracker)
        => new TrackAdapter(tracking, tracker);

    public static ICourierRoutePort Route(RouteEngine engine)
        => new RouteAdapter(engine);

    private sealed class SessionIdentity(
        SessionManager sessions, AuthGateway gateway, StaffRepository staff) : ICourierIdentity
    {
        public async Task<string?> CurrentSubAsync(CancellationToken ct = default)
        {
            // Any failure other than cancellation comes back as null, so callers treat "no current
            // user" and "lookup failed" alike; cancellation still propagates.
            try { return await sessions.CurrentUserSubAsync(ct).ConfigureAwait(false); }
            catch (Exception x) when (x is not OperationCanceledException) { return null; }
        }

        /// <summary>
        /// Unlike the sub and owner lookups, exceptions here are not caught and reach the caller.
        /// </summary>
        public Task<string?> CurrentEmailAsync(CancellationToken ct = default)
            => sessions.CurrentEmailAsync(ct);

        public async Task<string?> CurrentOwnerIdAsync(CancellationToken ct = default)
        {
            // Same rule as CurrentSubAsync: failures become null, cancellation is rethrown.
            try { return await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false); }
            catch (Exception x) when (x is not OperationCanceledException) { return null; }
        }

        public Task<string> DisplayNameAsync(string sub, string fallback, CancellationToken ct = default)
            => staff.ResolveDisplayNameAsync(sub, fallback, ct);

        public bool ContourYc => sessions.CurrentCircuit == BrandCircuit.Yc;

        public bool CloudWsEnabled => sessions.CloudWsEnabled;

        public Task SignOutAsync(CancellationToken ct = default) => gateway.SignOutAsync(ct);
    }

    private sealed class ActionsAdapter(OrderActionsRepository actions) : ICourierActionPort
    {
        public Task<SignalResult> TakeAsync(string domain, string orderId, string sub, string name, CancellationToken ct = default)
            => actions.TakeOrderAsync(domain, orderId, sub, name, ct);

        public Task<SignalResult> PickedUpAsync(string domain, string orderId, CancellationToken ct = default)
            => actions.MarkPickedUpAsync(domain, orderId, ct);

        public Task<SignalResult> ReturnAsync(string domain, string orderId, CancellationToken ct = default)
            => actions.ReturnOrderAsync(domain, orderId, ct);

        public Task<SignalResult> PaidCodAsync(string domain, string orderId, string method, CancellationToken ct = default)
            => actions.MarkPaidCodAsync(domain, orderId, method, ct);

        public Task<SignalResult> DeliveredAsync(string domain, string orderId, ProofOfDelivery proof,
            string collectedPaymentMethod, CancellationToken ct = default)
            => actions.MarkDeliveredAsync(domain, orderId, proof, collectedPaymentMethod, ct);

        public Task<SignalResult> LifecycleAsync(string domain, string orderId,
            Garvora.Delivery.Lifecycle.CourierLifecycle.Command cmd, CancellationToken ct = default)
            => actions.LifecycleCommandAsync(domain, orderId, cmd, ct);
    }

    private sealed class TrackAdapter(TrackingRepository tracking, CourierTracker? tracker) : ICourierTrackPort
    {
        /// <summary>
        /// With no tracker, starting reports false instead of throwing, so callers can detect that
        /// GPS is off.
        /// </summary>
        public Task<bool> StartAsync(CancellationToken ct = default)
            => tracker?.StartAsync(null, ct) ?? Task.FromResult(false);

        /// <summary>
        /// A missing tracker makes stopping a completed no-op.
        /// </summary>
        public Task StopAsync() => tracker?.StopAsync() ?? Task.CompletedTask;

        public Task PublishPresenceAsync(string ownerId, string courierSub, TrackPoint point, CancellationToken ct = default)
            => tracking.PublishPresenceAsync(ownerId, courierSub, point, ct);

        public Task ClearPresenceAsync(string ownerId, string courierSub, TrackPoint lastPoint, CancellationToken ct = default)
            => tracking.ClearPresenceAsync(ownerId, courierSub, lastPoint, ct);

        public Task<bool> FinishAsync(TrackTarget target, TrackPoint point,
            Func<TrackTarget, bool> mayFinish, CancellationToken ct = default)
            => tracking.FinishAsync(target, point, mayFinish, ct);

        public Task<string> UploadProofPhotoAsync(string domain, string orderId, byte[] jpeg, CancellationToken ct = default)
            => tracking.UploadProofPhotoAsync(domain, orderId, jpeg, ct);
    }

    private sealed class RouteAdapter(RouteEngine engine) : ICourierRoutePort
    {
        public Task<RouteResult> RouteAsync(IReadOnlyList<LatLng> points, bool optimize,
            CancellationToken ct = default)
            => engine.RouteAsync(points, optimize, ct);
    }
}

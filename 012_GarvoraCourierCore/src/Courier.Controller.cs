/*
 * Holds an immutable state snapshot for the courier screen, the dependency set a controller is
 * built from, a file-backed preferences store, and a calculation of delivery urgency. The state
 * record has init-only properties with empty defaults, so a new instance is usable before any data
 * arrives, and any change needs a new instance. Preferences load from a JSON file, keep their
 * defaults when the file is missing or bad, and are rewritten through a temporary file on every
 * change before Changed is raised. Urgency compares a promised instant, taken from the schedule or
 * from creation time plus ETA, with the current time or a projected arrival time.
 */
using System.Collections.Immutable;
using Garvora.Core.Net;
using Garvora.Delivery.Models;
using Garvora.Delivery.Tracking;

namespace Garvora.Courier.Core;
public sealed record CourierUiState
{
    public CourierAuthState Auth { get; init; } = CourierAuthState.Loading;
    public bool Loading { get; init; }
    public CourierError? Error { get; init; }
    public IReadOnlyList<CourierOrder> Orders { get; init; } = Array.Empty<CourierOrder>();
    public CourierSections Sections { get; init; } = CourierSections.Empty;
    public IReadOnlyDictionary<string, LocationInfo> Locations { get; init; }
        = ImmutableDictionary<string, LocationInfo>.Empty;
    public bool Online { get; init; }
    public string? MySub { get; init; }
    public string MyName { get; init; } = "";
    public IReadOnlyList<string> RouteSelection { get; init; } = Array.Empty<string>();
    public RouteResult? Route { get; init; }
    public bool RouteLoading { get; init; }
    public CourierRouteError? RouteError { get; init; }
    public CourierCapability.Model? Capability { get; init; }
    public SosInfo? Sos { get; init; }
    public CourierNotice? Notice { get; init; }
    public IReadOnlyDictionary<string, CourierPending.Entry> PendingActions { get; init; }
        = ImmutableDictionary<string, CourierPending.Entry>.Empty;
    public IReadOnlyDictionary<string, CourierLifecycleController.Entry> LifecycleActions { get; init; }
        = ImmutableDictionary<string, CourierLifecycleController.Entry>.Empty;
    public CourierDeepLink.Effect? DeepLinkEffect { get; init; }
    public WsState Socket { get; init; } = WsState.Disconnected;
    public LatLng? LastLocation { get; init; }
    public double ShiftDistanceKm { get; init; }
    public bool TrackingBlocked { get; init; }
    public TrackPublishState PublishState { get; init; } = new TrackPublishState(TrackPublishStatus.Idle, 0, 0, null);
    public IReadOnlyDictionary<string, string> QueuedActions { get; init; }
        = ImmutableDictionary<string, string>.Empty;
    /// <summary>
    /// This is a linear scan, so with duplicate ids the first match wins. A null id returns null
    /// instead of searching.
    /// </summary>
    public CourierOrder? OrderById(string orderId) =>
        orderId != null ? Orders.FirstOrDefault(o => o.OrderId == orderId) : null;
}
public sealed class CourierControllerDeps
{
    public required ICourierFeedRepository Feed { get; init; }
    public required Func<string, string, CancellationToken, Task<OrderFile>> FetchCanon { get; init; }
    public required ICourierActionPort Actions { get; init; }
    public required ICourierTrackPort Track { get; init; }
    public required ICourierRoutePort Route { get; init; }
    public required ICourierIdentity Identity { get; init; }
    public required CourierLocationBus Bus { get; init; }
    public ICourierPush? Push { get; init; }
    public ICourierLiveSocket? Socket { get; init; }
    public Func<Garvora.Sync.CommandJournal>? Journal { get; init; }
    public TimeSpan DeliverTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public Func<long>? Now { get; init; }
    public Func<long, CancellationToken, Task>? Sleep { get; init; }
    public IReadOnlyList<long>? CanonVerifyDelaysMs { get; init; }
    public IReadOnlyList<long>? CanonRecheckDelaysMs { get; init; }
    public IReadOnlyList<long>? LifecycleVerifyDelaysMs { get; init; }
    public TimeZoneInfo? DeviceZone { get; init; }
    public Garvora.Core.Support.ICoreLog? Log { get; init; }
}
public sealed class CourierPrefs
{
    public const string NavGoogle = "google";
    public const string NavWaze = "waze";
    public const string NavYandex = "yandex";
    private readonly string? _path;
    private readonly object _gate = new();
    /// <summary>
    /// The fields are volatile so readers on other threads see the latest value without taking the
    /// lock. The lock only guards the file write.
    /// </summary>
    private volatile string _navApp = NavGoogle;
    private volatile bool _shareLocation = true;
    public string NavApp => _navApp;
    public bool ShareLocation => _shareLocation;

    public event EventHandler? Changed;

    public CourierPrefs(string? path) => _path = path;

    public void Load()
    {
        // A missing path or file leaves the current values in place.
        if (_path == null || !File.Exists(_path)) return;
        try
        {
            // A root that is not a JSON object also returns without changing anything.
            if (System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(_path)) as System.Text.Json.Nodes.JsonObject
                is not { } root)
                return;
            var app = Lenient.StrStrict(root["navApp"]);
            // An empty or missing navApp falls back to NavGoogle. Any other non-empty string is
            // accepted as it is, even one that matches none of the three constants.
            _navApp = app is { Length: > 0 } ? app : NavGoogle;
            // Sharing is off only when the value is a JSON false. A missing key, null, or a value
            // such as the string "false" or the number 0 all yield true.
            _shareLocation = root["shareLocation"] is not System.Text.Json.Nodes.JsonValue v
                             || v.GetValueKind() != System.Text.Json.JsonValueKind.False;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
        }
    }

    /// <summary>
    /// The value is stored without validation, and then Save persists both preferences together.
    /// </summary>
    public void SetNavApp(string value) { _navApp = value; Save(); }
    public void SetShareLocation(bool value) { _shareLocation = value; Save(); }

    private void Save()
    {
        if (_path != null)
        {
            // The lock stops concurrent saves from writing the same temp file at once.
            lock (_gate)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                    // Writing to a side file and then moving it over the target means a reader
                    // never sees a half-written file.
                    var temp = _path + ".tmp";
                    File.WriteAllText(temp, new System.Text.Json.Nodes.JsonObject
                    {
                        ["navApp"] = _navApp,
                        ["shareLocation"] = _shareLocation
                    }.ToJsonString());
                    File.Move(temp, _path, overwrite: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        // This runs outside the lock and also when there is no path, so listeners are notified
        // even when nothing was persisted.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
public static class DeliveryUrgencies
{
    public const int DefaultDeliveryEtaMin = 45;
    public const int DefaultRiskSlackMin = 10;

    public static long? PromisedAtMs(CourierOrder order)
    {
        // A parseable schedule time overrides creation time. Otherwise, for example, a CreatedAt
        // of t with EtaMinutes 20 gives t + 1,200,000 ms, and a missing or non-positive ETA uses
        // 45 minutes.
        if (Garvora.Delivery.Format.DeliveryFormat.ParseInstantMs(order.ScheduledFor) is { } scheduled) return scheduled;
        if (Garvora.Delivery.Format.DeliveryFormat.ParseInstantMs(order.CreatedAt) is not { } created) return null;
        double deliveryMin = order.EtaMinutes is > 0 and var eo ? eo : DefaultDeliveryEtaMin;
        return created + (long)(deliveryMin * 60000.0);
    }

    public static DeliveryUrgency Of(CourierOrder order, long nowMs, double? courierEtaMin = null,
        int riskSlackMin = DefaultRiskSlackMin)
    {
        // An order with no usable time is treated as OnTime.
        if (PromisedAtMs(order) is not { } promised) return DeliveryUrgency.OnTime;
        // A projected arrival is used only for a "delivering" order that has a courier ETA. Every
        // other order is measured from now.
        long projected = order.Status == "delivering" && courierEtaMin is { } eta
            ? nowMs + (long)(eta * 60000.0)
            : nowMs;
        // A positive result means minutes left before the promise. Example: promised 12:45 and now
        // 12:30 with a courier ETA of 10 gives a projection of 12:40 and 5 minutes, which is Risk.
        // With an ETA of 20 the projection is 12:50, which gives −5 and Late.
        double minutesLate = (promised - projected) / 60000.0;
        if (minutesLate < 0) return DeliveryUrgency.Late;
        // The risk window is at least one minute, even when riskSlackMin is zero or negative.
        return minutesLate <= Math.Max(1, riskSlackMin) ? DeliveryUrgency.Risk : DeliveryUrgency.OnTime;
    }
}

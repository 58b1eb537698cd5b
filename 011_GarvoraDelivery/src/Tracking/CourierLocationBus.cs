/*
 * Holds courier tracking state, usually through the static Shared instance: the last GPS fix, the
 * running shift distance, a blocked flag and the latest publish status. Changes to these are made
 * under one lock, and their events are raised after the lock is released. OnLocation is the entry
 * point for fixes and adds the great-circle step from the previous fix to the shift total.
 * Targets, identity strings, active order count, SOS info and the position sink are volatile
 * fields that are read and written without the lock and raise no events.
 */
using Garvora.Delivery.Models;

namespace Garvora.Delivery.Tracking;

public sealed record TrackTarget(
    string Domain,
    string OrderId,
    string? CourierSub = null,
    string? TakenAt = null);

public sealed record TrackPublishState(
    TrackPublishStatus Status = TrackPublishStatus.Idle,
    long AtMs = 0,
    long LastOkAtMs = 0,
    string? Detail = null)
{
    /// <summary>
    /// True only for the Unsupported and Failed statuses.
    /// </summary>
    public bool NeedsAttention => Status is TrackPublishStatus.Unsupported or TrackPublishStatus.Failed;
}

public sealed record PositionUpdate(LatLng Point, float? Heading, float? Speed, string At,
    bool Online, int ActiveOrders);

public sealed class CourierLocationBus
{
    public static CourierLocationBus Shared { get; } = new();

    private readonly Lock _gate = new();
    private LatLng? _lastLocation;
    private bool _trackingBlocked;
    private double _shiftDistanceKm;
    private TrackPublishState _publishState = new();

    public LatLng? LastLocation { get { using (_gate.EnterScope()) return _lastLocation; } }

    public event Action<LatLng>? LocationChanged;

    public bool TrackingBlocked { get { using (_gate.EnterScope()) return _trackingBlocked; } }

    public event Action<bool>? TrackingBlockedChanged;

    public void SetTrackingBlocked(bool blocked)
    {
        using (_gate.EnterScope())
        {
            // Returning early when the flag is unchanged means subscribers only see real
            // transitions, and the event runs outside the lock.
            if (_trackingBlocked == blocked) return;
            _trackingBlocked = blocked;
        }
        TrackingBlockedChanged?.Invoke(blocked);
    }

    public TrackPublishState PublishState { get { using (_gate.EnterScope()) return _publishState; } }

    public event Action<TrackPublishState>? PublishStateChanged;

    public void ReportPublish(TrackPublishState state)
    {
        using (_gate.EnterScope())
        {
            // Records compare by value, so a repeated report with the same status, times and
            // detail raises no event.
            if (Equals(_publishState, state)) return;
            _publishState = state;
        }
        PublishStateChanged?.Invoke(state);
    }

    private volatile IReadOnlyList<TrackTarget> _targets = [];

    public IReadOnlyList<TrackTarget> Targets
    {
        get => _targets;
        // The setter copies the list, so later edits to the caller's collection do not reach
        // readers. Swapping the volatile reference gives each reader a whole list. A null value
        // throws from ToList.
        set => _targets = value.ToList();
    }

    private volatile string _courierName = "";
    private volatile string _ownerId = "";
    private volatile string _courierSub = "";

    /// <summary>
    /// Null is stored as an empty string, so readers never get null.
    /// </summary>
    public string CourierName { get => _courierName; set => _courierName = value ?? ""; }

    public string OwnerId { get => _ownerId; set => _ownerId = value ?? ""; }

    public string CourierSub { get => _courierSub; set => _courierSub = value ?? ""; }

    public int ActiveOrders { get => _activeOrders; set => _activeOrders = value; }

    public SosInfo? Sos { get => _sos; set => _sos = value; }

    public Func<PositionUpdate, CancellationToken, Task>? PositionSink { get => _positionSink; set => _positionSink = value; }

    private volatile int _activeOrders;
    private volatile SosInfo? _sos;
    private volatile Func<PositionUpdate, CancellationToken, Task>? _positionSink;

    public double ShiftDistanceKm { get { using (_gate.EnterScope()) return _shiftDistanceKm; } }

    public event Action<double>? ShiftDistanceChanged;

    public void OnLocation(LatLng point)
    {
        double totalKm;
        bool accepted;
        lock (_gate)
        {
            // On the first fix there is no previous point, so the step is 0 and this fix only sets
            // the baseline.
            double step = _lastLocation is { } prev ? StepKm(prev, point) : 0;
            accepted = step > 0;
            _shiftDistanceKm += step;
            totalKm = _shiftDistanceKm;
            // The last location moves on every fix, even when the step was rejected. So after a 5
            // km jump, the next step is measured from the new point.
            _lastLocation = point;
        }
        LocationChanged?.Invoke(point);
        // LocationChanged fires for every fix, but ShiftDistanceChanged fires only when the total
        // actually grew.
        if (accepted) ShiftDistanceChanged?.Invoke(totalKm);
    }

    public void ResetShiftDistance()
    {
        using (_gate.EnterScope())
        {
            // Resetting an already zero total raises no event.
            if (_shiftDistanceKm == 0) return;
            _shiftDistanceKm = 0;
        }
        ShiftDistanceChanged?.Invoke(0);
    }

    public static double HaversineKm(LatLng a, LatLng b)
    {
        double dLat = ToRad(b.Lat - a.Lat);
        double dLng = ToRad(b.Lng - a.Lng);
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(ToRad(a.Lat)) * Math.Cos(ToRad(b.Lat)) *
                   Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
        // 6371 is the mean Earth radius in km. Math.Min keeps rounding from pushing the argument
        // of Asin above 1, which would give NaN.
        return 6371.0 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    public static double StepKm(LatLng a, LatLng b)
    {
        double km = HaversineKm(a, b);
        // Steps under 0.003 km or over 2.0 km count as 0. For example, 0.5 km is added and 2.5 km
        // is not. Because each fix replaces the previous point, fixes 2 m apart never add up.
        return km is >= 0.003 and <= 2.0 ? km : 0;
    }

    private static double ToRad(double deg) => deg * Math.PI / 180.0;
}

using System.Diagnostics;
using Windows.Security.Authorization.AppCapabilityAccess;
using Garvora.Delivery.Models;
using Garvora.Delivery.Tracking;
using Windows.Devices.Geolocation;
using TrackingFix = Garvora.Delivery.Tracking.LocationFix;

namespace Garvora.Delivery.Windows.Location;

public enum LocationAvailability
{
    Available,
    Denied,
    Disabled,
    NotDetermined,
    Unavailable
}

/// <param name="AccuracyM">Horizontal accuracy radius in metres.</param>
/// <param name="Heading">Compass course in degrees or null when the receiver has no fix.</param>
/// <param name="SpeedMps">Metres per second or null.</param>
public sealed record LocationFix(
    double          Lat,
    double          Lng,
    double?         AccuracyM,
    double?         Heading,
    double?         SpeedMps,
    DateTimeOffset  At);

/// <summary>
/// Publisher boundary for a device's own GPS course.
///
/// Surfaces consume <see cref="LocationFix"/>; the WinRT
/// Windows.Devices.Geolocation source stays behind this type so pages and the
/// upload transport never reach the OS directly.
///
/// Privacy invariant: starting only marks the device as sharing -- the first
/// real position arrives on the geolocator's own schedule. A consumer that
/// receives a fix is about to upload coordinates, so nothing may start this
/// source until the user has opted in; access is asked for here, on opt-in,
/// never at launch.
/// </summary>
public sealed class WindowsLocationSource : IDisposable, ILocationSource
{
    public event Action<LocationFix>? PositionReceived;
    public event Action<LocationAvailability>? StatusChanged;

    /// <summary>System toggle for Windows location. URI-launched from Settings
    /// for the denied state.</summary>
    public const string SettingsUri = "ms-settings:privacy-location";

    private readonly object _lock = new();
    private Geolocator? _geo;
    private LocationAvailability _availability = LocationAvailability.NotDetermined;

    public LocationAvailability Availability
    {
        get { lock (_lock) return _availability; }
    }

    public bool IsRunning
    {
        get { lock (_lock) return _geo is not null; }
    }

    /// <summary>Most recent fix, for callers that want position on demand.</summary>
    public LocationFix? LastFix { get; private set; }

    /// <summary>
    /// Current location-capability status without prompting (peek pattern:
    /// <see cref="AppCapability.Create"/> does not request, CheckAccess only
    /// reads). Fail-soft: CheckAccess can throw outright where the manifest
    /// lacks the capability -- surfaces must degrade, not die.
    /// </summary>
    public static LocationAvailability CheckAccess()
    {
        try
        {
            // A capability not declared by the app is reported as Denied rather than Disabled, so
            // the UI shows the user-facing denied state.
            return AppCapability.Create("location").CheckAccess() switch
            {
                AppCapabilityAccessStatus.Allowed => LocationAvailability.Available,
                AppCapabilityAccessStatus.NotDeclaredByApp => LocationAvailability.Denied,
                AppCapabilityAccessStatus.DeniedBySystem => LocationAvailability.Disabled,
                AppCapabilityAccessStatus.DeniedByUser => LocationAvailability.Denied,
                _ => LocationAvailability.NotDetermined
            };
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return LocationAvailability.NotDetermined;
        }
    }

    /// <summary>
    /// Start (or restart) continuous position reports. Prompts for access
    /// first when the user has not been asked yet -- call this only from an
    /// explicit opt-in, per the privacy invariant. Returns the resulting
    /// availability.
    /// </summary>
    public async Task<LocationAvailability> StartAsync(
        TimeSpan           interval,
        double             minDistanceM,
        CancellationToken  cancellationToken = default)
    {
        // A restart first detaches any running geolocator, so two geolocators never feed events at
        // once.
        Stop();

        GeolocationAccessStatus access;
        try
        {
            // This call can show the OS consent prompt, which is why only an opt-in path may reach
            // it.
            access = await Geolocator.RequestAccessAsync().AsTask(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it; other failures become the
            // Unavailable status.
            throw;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return Publish(LocationAvailability.Unavailable);
        }

        if (access != GeolocationAccessStatus.Allowed)
        {
            // The capability is peeked again to tell a system-wide switch-off apart from a per-app
            // denial. NotDetermined is kept only when the OS reported Unspecified.
            return Publish(CheckAccess() switch
            {
                LocationAvailability.Disabled => LocationAvailability.Disabled,
                LocationAvailability.NotDetermined when access == GeolocationAccessStatus.Unspecified
                    => LocationAvailability.NotDetermined,
                _ => LocationAvailability.Denied
            });
        }

        // Checked after the access prompt, so a cancel during the prompt never creates a
        // geolocator.
        cancellationToken.ThrowIfCancellationRequested();

        var geo = new Geolocator
        {
            DesiredAccuracy = PositionAccuracy.High,
            ReportInterval = (uint)Math.Clamp(interval.TotalMilliseconds, 0, uint.MaxValue),
            MovementThreshold = Math.Max(0, minDistanceM)
        };
        geo.PositionChanged += OnPositionChanged;
        geo.StatusChanged += OnStatusChanged;

        lock (_lock)
            _geo = geo;

        var status = Map(geo.LocationStatus);
        // A fresh geolocator can report a status that maps to NotDetermined. Access is already
        // granted at this point, so it is published as Available.
        return Publish(status == LocationAvailability.NotDetermined ? LocationAvailability.Available : status);
    }

    /// <summary>The courier tracker's port over this source: each fix also goes out as the
    /// tracker's <see cref="TrackingFix"/>.</summary>
    public event Action<TrackingFix>? PositionChanged;

    async Task<LocationStartResult> ILocationSource.StartAsync(LocationRequest request, CancellationToken ct)
        => await StartAsync(request.Interval, request.MinDistanceM, ct).ConfigureAwait(false) switch
        {
            LocationAvailability.Available => LocationStartResult.Started,
            LocationAvailability.Denied or LocationAvailability.Disabled => LocationStartResult.Denied,
            _ => LocationStartResult.Unavailable,
        };

    Task ILocationSource.StopAsync()
    {
        Stop();
        return Task.CompletedTask;
    }

    public void Stop()
    {
        Geolocator? geo;
        lock (_lock)
        {
            geo = _geo;
            // The field is cleared under the lock first, so events already queued from the old
            // instance fail IsCurrent and are dropped.
            _geo = null;
        }

        if (geo is null)
            return;

        geo.PositionChanged -= OnPositionChanged;
        geo.StatusChanged -= OnStatusChanged;
    }

    /// <summary>Device-backed one-shot reading for a delivery-completed fix.
    /// Null on denial, no receiver, timeout or other failure -- callers
    /// fall back to the last foreground fix / null position.</summary>
    public async Task<LocationFix?> GetCurrentAsync(
        TimeSpan          maxAge,
        TimeSpan          timeout,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // This requests access on each call and may therefore prompt; it must follow the same
            // opt-in rule as StartAsync.
            if (await Geolocator.RequestAccessAsync().AsTask(cancellationToken) != GeolocationAccessStatus.Allowed)
            {
                Publish(CheckAccess() == LocationAvailability.Disabled
                    ? LocationAvailability.Disabled
                    : LocationAvailability.Denied);
                return null;
            }

            // This is a separate geolocator that is never stored in _geo, so a one-shot reading
            // does not start or stop continuous reports.
            var geo = new Geolocator { DesiredAccuracy = PositionAccuracy.High };
            var position = await geo.GetGeopositionAsync(maxAge, timeout).AsTask(cancellationToken);
            var fix = ToFix(position.Coordinate);
            LastFix = fix;
            return fix;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (System.UnauthorizedAccessException)
        {
            Publish(LocationAvailability.Denied);
            return null;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Timeout, no receiver, WinRT failure: degrade to null.
            return null;
        }
    }

    /// <summary>Opens Windows Settings at the location-privacy page (the
    /// denied-state affordance). Fail-soft: returns false if the URI launch
    /// could not start.</summary>
    public static bool OpenLocationSettings()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(SettingsUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    public void Dispose()
        => Stop();

    private void OnPositionChanged(Geolocator sender, PositionChangedEventArgs args)
    {
        if (!IsCurrent(sender))
            return; // a Stop() after this event was queued — superseded.

        LocationFix fix;
        try
        {
            fix = ToFix(args.Position.Coordinate);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return; // Drop a malformed fix rather than faulting the sensor thread.
        }

        LastFix = fix;
        // The first real fix proves that location works, even if a status event said otherwise.
        if (Availability != LocationAvailability.Available)
            Publish(LocationAvailability.Available);

        PositionReceived?.Invoke(fix);
        PositionChanged?.Invoke(new TrackingFix(new LatLng(fix.Lat, fix.Lng), fix.AccuracyM,
            (float?)fix.Heading, (float?)fix.SpeedMps, fix.At));
    }

    private void OnStatusChanged(Geolocator sender, StatusChangedEventArgs args)
    {
        if (!IsCurrent(sender))
            return;

        var status = Map(args.Status);
        // Unknown OS statuses are ignored rather than overwriting the last known availability.
        if (status == LocationAvailability.NotDetermined)
            return;

        if (status == LocationAvailability.Denied)
            status = CheckAccess() == LocationAvailability.Disabled ? LocationAvailability.Disabled : LocationAvailability.Denied;

        Publish(status);
    }

    private bool IsCurrent(Geolocator g)
    {
        // Reference equality ties each event to the instance that raised it, so callbacks from a
        // stopped geolocator are ignored.
        lock (_lock) return ReferenceEquals(_geo, g);
    }

    private LocationAvailability Publish(LocationAvailability status)
    {
        bool changed;
        lock (_lock)
        {
            changed = _availability != status;
            // StatusChanged fires only on a real transition and is raised outside the lock, so
            // handlers may read Availability.
            _availability = status;
        }

        if (changed)
            StatusChanged?.Invoke(status);

        return status;
    }

    private static LocationAvailability Map(PositionStatus status) => status switch
    {
        PositionStatus.Ready => LocationAvailability.Available,
        PositionStatus.Initializing => LocationAvailability.Available,
        PositionStatus.Disabled => LocationAvailability.Denied,
        PositionStatus.NotAvailable => LocationAvailability.Unavailable,
        PositionStatus.NoData => LocationAvailability.Unavailable,
        _ => LocationAvailability.NotDetermined
    };

    private static LocationFix ToFix(Geocoordinate c)
    {
        static double? Finite(double? v)
            => v is { } x && !double.IsNaN(x) && !double.IsInfinity(x) ? x : null;

        var p = c.Point.Position;
        return new LocationFix(
            p.Latitude,
            p.Longitude,
            Finite(c.Accuracy),
            Finite(c.Heading),
            Finite(c.Speed),
            c.Timestamp);
    }
}

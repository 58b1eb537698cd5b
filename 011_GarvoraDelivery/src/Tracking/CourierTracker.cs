using Garvora.Auth.Storage;
using Garvora.Delivery.Models;

namespace Garvora.Delivery.Tracking;

/// <summary>Un porteur de fusée normalisé, sans détails du SDK (AK-077.06-2).</summary>
/// <param name="AccuracyM">Précision horizontale en mètres ; <c>null</c> si inconnue.</param>
public sealed record LocationFix(
    LatLng Point, double? AccuracyM, float? Heading, float? Speed, DateTimeOffset Timestamp);

/// <summary>Paramètres de la demande de localisation : rythme souhaité et cadences mini.</summary>
public sealed record LocationRequest(
    TimeSpan Interval, TimeSpan MinInterval, double MinDistanceM, bool HighAccuracy = true);

/// <summary>
/// Présence légère (AK-077.07.4-8) : une tournée libre sans commande sortante
/// doit rester reconnue, en ligne, même pendant quelques minutes d'arrêt.
/// </summary>
public sealed record PresenceTick(TrackPoint Presence, PositionUpdate Position);

/// <summary>
/// Orchestration du tracking coursier (AK-077.06-2) : fusée(s) ×
/// <see cref="TrackingRepository"/>, contrôleur testable pur.
/// </summary>
public sealed partial class CourierTracker
{
    /// <summary>Rythme cible d'échantillonnage : 12 s (8–15 s, terrain intérieur).</summary>
    public const long IntervalMs = 12_000;

    /// <summary>Cadence mini d'upload R2 : ≤ 1 upload / 10 s (trace native dense inchangée).</summary>
    public const long MinIntervalMs = 10_000;

    /// <summary>Mouvement mini 15 m entre deux fusées exploitées.</summary>
    public const double MinDistanceM = 15;

    /// <summary>
    /// The source raises PositionChanged; each fix is forwarded to OnFixAsync only while _running
    /// is true.
    /// </summary>
    private readonly ILocationSource _source;
    private readonly TrackingRepository _tracking;
    private readonly CourierLocationBus _bus;
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards _running, _lastPublishMs and _inflight, which the source callback, Start/Stop and
    /// WhenIdleAsync touch from different threads.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly HashSet<Task> _inflight = [];
    /// <summary>
    /// Null means nothing has been published yet in this run, so the next fix goes through whatever
    /// its timestamp.
    /// </summary>
    private long? _lastPublishMs;
    private bool _running;

    public CourierTracker(
        ILocationSource source, TrackingRepository tracking, CourierLocationBus bus,
        TimeProvider? time = null)
    {
        _source = source;
        _tracking = tracking;
        _bus = bus;
        _time = time ?? TimeProvider.System;
    }

    public bool IsRunning { get { lock (_gate) return _running; } }

    /// <summary>Démarre l'abonnement natif ; retourne false si non autorisé ou indisponible.</summary>
    public async Task<bool> StartAsync(LocationRequest? request = null, CancellationToken ct = default)
    {
        // _running is set before awaiting the source, so a second StartAsync during startup
        // returns true at once and does not subscribe twice.
        lock (_gate)
        {
            if (_running) return true;
            _running = true;
            // Clearing the throttle lets the first fix of each new run publish straight away.
            _lastPublishMs = null;
        }
        // The handler is attached before the source starts so the first fix it raises is not lost.
        _source.PositionChanged += OnSourcePosition;
        LocationStartResult result;
        try
        {
            result = await _source.StartAsync(request ?? DefaultRequest, ct).ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            result = LocationStartResult.Unavailable;
        }
        catch (OperationCanceledException)
        {
            // On caller cancellation the handler is removed and _running is cleared before
            // rethrowing, so a later StartAsync can try again.
            Detach();
            throw;
        }
        if (result != LocationStartResult.Started)
        {
            Detach();
            // Tracking is marked blocked only when permission was denied; an unavailable source
            // clears the flag.
            _bus.SetTrackingBlocked(result == LocationStartResult.Denied);
            return false;
        }
        _bus.SetTrackingBlocked(false);
        return true;
    }

    public async Task StopAsync()
    {
        // A no-op when not running, so repeated stops never call the source twice.
        lock (_gate) if (!_running) return;
        Detach();
        // Stop errors are swallowed: the handler is already detached and the tracker is already
        // marked stopped.
        try { await _source.StopAsync().ConfigureAwait(false); } catch (Exception) { }
    }

    private void Detach()
    {
        _source.PositionChanged -= OnSourcePosition;
        lock (_gate) _running = false;
    }

    private void OnSourcePosition(LocationFix fix)
    {
        // Fixes that arrive after Detach are dropped.
        lock (_gate) if (!_running) return;
        var task = OnFixAsync(fix);
        // Work that finishes synchronously, for example one cut by the throttle, is never added to
        // the in-flight set.
        if (task.IsCompleted) return;
        lock (_gate) _inflight.Add(task);
        // ExecuteSynchronously removes a finished task right away, so WhenIdleAsync never waits on
        // work that is already done.
        _ = task.ContinueWith(
            t => { lock (_gate) _inflight.Remove(t); },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Attend la fin de toutes les publications coursier actuellement en vol.
    /// <para>
    /// Une fusée peut arriver pendant l'arrêt du suivi. Chaque traitement
    /// renseigne son propre dernier point avant d'écrire R2 : le livreur
    /// attend donc cette réconciliation explicitement pour ne pas pousser un
    /// jalon ancien comme position finale.
    /// </para>
    /// </summary>
    public Task WhenIdleAsync()
    {
        Task[] snapshot;
        // Copied under the lock; work that starts after the copy is not awaited.
        lock (_gate) snapshot = [.. _inflight];
        return snapshot.Length > 0 ? Task.WhenAll(snapshot) : Task.CompletedTask;
    }

    public async Task OnFixAsync(LocationFix fix, CancellationToken ct = default)
    {
        // The bus receives every fix, including those the throttle drops below.
        _bus.OnLocation(fix.Point);
        var now = _time.GetUtcNow();
        var nowMs = now.ToUnixTimeMilliseconds();
        lock (_gate)
        {
            // At most one publish per 10 s. Check and stamp happen in one lock, so of two fixes at
            // 0 s and 4 s only the first publishes; one at 10 s publishes again.
            if (_lastPublishMs is { } last && nowMs - last < MinIntervalMs) return;
            // The stamp is set before writing, so a publish that then fails still blocks the next
            // 10 s.
            _lastPublishMs = nowMs;
        }
        var at = Format.DeliveryFormat.IsoMillis(now);
        var targets = _bus.Targets;
        var tick = PresenceTickOf(
            fix.Point, fix.Heading, fix.Speed, at, _bus.CourierName, targets, _bus.ActiveOrders,
            _bus.Sos);
        // Sous-point vu par le client (AK-077.07.5-12) : itinéraire client réel,
        // et statut figé « delivering » (distinct du presence actif/absent).
        var orderPoint = tick.Presence with
        {
            Status = "delivering", Online = null, ActiveOrders = null
        };
        var sink = _bus.PositionSink;
        try
        {
            // Une seule trace pour tout le monde (AK-077.07.9) : la cible
            // active (jalon affiché) ET chaque commande embarquée reçoivent la
            // même position ; la présence porte la charge réelle.
            await _tracking.PublishPresenceAsync(_bus.OwnerId, _bus.CourierSub, tick.Presence, ct)
                .ConfigureAwait(false);
            // Targets are read a second time after the presence write, so FreshTargets can drop
            // orders that left the bus while it ran.
            foreach (var t in FreshTargets(targets, _bus.Targets))
            {
                // isCurrent checks the live bus at write time, not the list read earlier.
                await _tracking
                    .PublishAsync(t, orderPoint, isCurrent: x => _bus.Targets.Contains(x), ct)
                    .ConfigureAwait(false);
            }
            if (sink is not null)
                await sink(tick.Position, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { }
    }

    /// <summary>
    /// Charge affichée sur le relais : la proposition (livraisons ouvertes) et le
    /// travail réellement pris ne sont pas la même donnée (AK-077.47#1).
    /// </summary>
    public static int PresenceActiveOrders(
        int physicalLoad, IReadOnlyList<TrackTarget> targets) =>
        Math.Max(physicalLoad, targets.Count);

    public static PresenceTick PresenceTickOf(
        LatLng point, float? heading, float? speed, string at, string? courierName,
        IReadOnlyList<TrackTarget> targets, int physicalLoad,
        Models.SosInfo? sos)
    {
        var activeOrders = PresenceActiveOrders(physicalLoad, targets);
        // NaN or infinite heading and speed become null so they never reach the serialized point.
        var h = Finite(heading);
        var s = Finite(speed);
        var presence = new TrackPoint
        {
            Lat = point.Lat, Lng = point.Lng, At = at, Heading = h, Speed = s,
            CourierName = string.IsNullOrWhiteSpace(courierName) ? null : courierName,
            Online = true, ActiveOrders = activeOrders, Sos = sos
        };
        return new PresenceTick(
            presence, new(point, h, s, at, true, activeOrders));
    }

    private static float? Finite(float? v) => v is { } f && float.IsFinite(f) ? f : null;

    /// <summary>Rythme Android par défaut, partagé avec la fusée native.</summary>
    public static LocationRequest DefaultRequest { get; } = new(
        TimeSpan.FromMilliseconds(IntervalMs),
        TimeSpan.FromMilliseconds(MinIntervalMs),
        MinDistanceM,
        HighAccuracy: true);
}

/// <summary>
/// Décision pure de démarrage du tracking (AK-077.58) : deux permissions
/// distinctes, jamais confondues — localisation (fine ou coarse) et
/// localisation type FGS (Android 14+).
/// </summary>
public static class CourierTrackingGate
{
    /// <summary>FOREGROUND_SERVICE_TYPE_LOCATION : Android 14+ (API 34+, UPSIDE_DOWN_CAKE).</summary>
    public const int FgsLocationPermissionSdk = 34;

    /// <summary>Vrai si le refus vient d'une permission absente, pas d'une
    /// désactivation du tracking fond — seul cas où le livreur peut être invité à l'accorder.</summary>
    public static bool NeedsLocationHint(this TrackingStartDecision d) =>
        d is TrackingStartDecision.SkipNoLocationPermission
          or TrackingStartDecision.SkipNoFgsLocationPermission;

    public static TrackingStartDecision Decide(
        int sdkInt, bool fineGranted, bool coarseGranted,
        bool fgsLocationGranted, bool backgroundModeEnabled)
    {
        // Checked in order: background mode first, then location, then FGS. So with background
        // mode off the result is SkipBackgroundDisabled even when permissions are missing.
        if (!backgroundModeEnabled) return TrackingStartDecision.SkipBackgroundDisabled;
        // Either fine or coarse permission is enough.
        if (!fineGranted && !coarseGranted) return TrackingStartDecision.SkipNoLocationPermission;
        // The FGS permission is asked only on SDK 34 and later; older versions skip the check.
        if (sdkInt >= FgsLocationPermissionSdk && !fgsLocationGranted)
            return TrackingStartDecision.SkipNoFgsLocationPermission;
        return TrackingStartDecision.Start;
    }

    /// <summary>Variante simplifiée : une seule autorisation de localisation, sans contrainte FGS.</summary>
    public static TrackingStartDecision Decide(bool locationAllowed, bool backgroundModeEnabled) =>
        Decide(
            sdkInt: int.MaxValue,
            fineGranted: locationAllowed,
            coarseGranted: false,
            fgsLocationGranted: true,
            backgroundModeEnabled: backgroundModeEnabled);
}

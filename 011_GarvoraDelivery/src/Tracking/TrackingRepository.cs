using Garvora.Auth.Storage;
using Garvora.Delivery.Models;

namespace Garvora.Delivery.Tracking;

/// <summary>
/// Couche d'écriture R2 du tracking (AK-077.01 §7.2) : génération pure du JSON
/// de suivi, publication vers <c>orders/{domain}/{orderId}.track.json</c> et
/// finalisation « delivered » persistée sous clé d'idempotence (AK-077.06-2 :
/// 2e « Livrée » = aucune écriture R2).
/// </summary>
public sealed class TrackingRepository
{
    private readonly IStorageGateway _storage;
    /// <summary>
    /// Read on every write, so a bucket change takes effect without rebuilding the repository.
    /// </summary>
    private readonly Func<string> _ordersBucket;
    // AK-077.46 — chaque écriture R2 mesure son propre coût. [report] publie
    // aussitôt la lecture avant/après envoi : un GPS envoyé depuis 2 minutes
    // ne peut plus s'afficher comme mis à jour maintenant.
    private readonly Action<TrackPublishState> _report;
    private readonly Func<TrackPublishState> _stateNow;
    private readonly TimeProvider _time;
    private readonly Action<string>? _log;
    // AK-077.53-6 : clé d'écriture et région de verrouillage du tracking.
    private readonly TrackWriteCoordinator _trackWrites;

    // AK-077.64.2 — verrouillage des écritures concurrentes SUR UNE MÊME
    // commande (point intermédiaire et finale « Livrée » au retour réseau) :
    // sans lui, le dernier résultat R2 imprévisible écrasait l'autre. AUCUNE
    // interruption d'écriture (correction utilisateur : une livraison ne
    // doit pas s'effacer pour un retour de position stale) ; détail à
    // [TrackWriteCoordinator].

    public TrackingRepository(IStorageGateway storage, Func<string> ordersBucket,
                              Action<TrackPublishState> report, Func<TrackPublishState> stateNow,
                              TimeProvider? time = null, TrackWriteRegion? region = null,
                              Action<string>? log = null)
    {
        _storage = storage;
        _ordersBucket = ordersBucket;
        _report = report;
        _stateNow = stateNow;
        _time = time ?? TimeProvider.System;
        _log = log;
        // AK-077.53-6 : le point-seul utilise la même clé de projection et le
        // même coordinateur que le point de remise.
        _trackWrites = new TrackWriteCoordinator(
            (domain, orderId, point, ct) => ReportedAsync(
                $"track {domain}/{orderId}",
                () => _storage.PutTextAsync(
                    _ordersBucket(), TrackKey(domain, orderId),
                    TrackPointJson.Serialize(point), "application/json", ct),
                ct),
            region);
    }

    /// <summary>Commodité : rattache l'état d'un <see cref="CourierLocationBus"/> (AK-077.46).</summary>
    public TrackingRepository(IStorageGateway storage, Func<string> ordersBucket,
                              CourierLocationBus bus, TimeProvider? time = null,
                              TrackWriteRegion? region = null, Action<string>? log = null)
        : this(storage, ordersBucket, bus.ReportPublish, () => bus.PublishState, time, region, log)
    {
    }

    private long NowMs() => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// Porte commune des écritures best-effort : le succès publie
    /// <see cref="TrackPublishStatus.Ok"/> ; l'échec publie puis RELANCE pour
    /// que l'appelant puisse abandonner un rétablissement avorté (ex. OFF).
    /// </summary>
    private async Task ReportedAsync(string what, Func<Task> write, CancellationToken ct)
    {
        try
        {
            await write().ConfigureAwait(false);
            // On success LastOkAtMs becomes now, so "last updated" resets to zero.
            _report(PublishOutcome(null, NowMs(), _stateNow()));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // The previous state is read after the failure, so the last confirmed success time
            // carries over.
            var outcome = PublishOutcome(ex, NowMs(), _stateNow());
            _log?.Invoke(outcome.Status == TrackPublishStatus.Rejected
                ? $"live position {what}: server stopped it — {outcome.Detail}"
                : $"live position {what} failed: {ex.GetType().Name}: {ex.Message}");
            _report(outcome);
            // Rethrown after reporting so callers can abandon the step; PublishPresenceAsync
            // swallows it.
            throw;
        }
    }

    public Task PublishAsync(
        TrackTarget target, TrackPoint point, Func<TrackTarget, bool> isCurrent,
        CancellationToken ct = default)
        => _trackWrites.PublishAsync(target, point, isCurrent, ct);

    /// <summary>
    /// Présence permanente du livreur (<c>couriers/{ownerId}/{sub}.track.json</c>).
    /// N'importe quel échec est ignoré côté coursier car la livraison métier
    /// ne dépend pas du suivi en direct.
    /// </summary>
    public async Task PublishPresenceAsync(
        string ownerId, string courierSub, TrackPoint point, CancellationToken ct = default)
    {
        // With a blank owner or courier id there is no valid key, so nothing is written and
        // nothing is reported.
        if (string.IsNullOrWhiteSpace(ownerId) || string.IsNullOrWhiteSpace(courierSub)) return;
        try
        {
            await ReportedAsync(
                $"presence {courierSub}",
                () => _storage.PutTextAsync(
                    _ordersBucket(), PresenceKey(ownerId, courierSub),
                    TrackPointJson.Serialize(point), "application/json", ct),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { }
    }

    /// <summary>Présence finale « ne partage plus sa position » (AK-077.47#5).</summary>
    public Task ClearPresenceAsync(
        string ownerId, string courierSub, TrackPoint lastPoint, CancellationToken ct = default)
        => PublishPresenceAsync(
            ownerId, courierSub, lastPoint with { Online = false, ActiveOrders = 0 }, ct);

    /// <summary>
    /// Publie le point de remise puis la position finale jusqu'à ce que R2
    /// confirme la disparition définitive de l'état « livraison ouverte ».
    /// </summary>
    public Task<bool> FinishAsync(
        TrackTarget target, TrackPoint point,
        Func<TrackTarget, bool> mayFinish,
        CancellationToken ct = default)
        => _trackWrites.FinishAsync(target, point, mayFinish, ct);

    /// <summary>
    /// Photo POD hors <c>orders/</c> (AK-077.55) : plus de lien public — la
    /// lecture passe par l'URL signée jointe au message de fin exposé par l'API.
    /// Retourne la clé d'objet, ou <c>null</c> sans échec de commande.
    /// </summary>
    public async Task<string?> UploadProofPhotoAsync(
        string domain, string orderId, byte[] jpeg, CancellationToken ct = default)
    {
        // Same uppercased domain and order as TrackKey, but under "/pod/" with a .jpg extension.
        var key = ProofPhotoKey(domain, orderId);
        try
        {
            await _storage.PutBytesAsync(_ordersBucket(), key, jpeg, "image/jpeg", ct)
                .ConfigureAwait(false);
            return key;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log?.Invoke($"POD photo upload failed for {orderId}: {ex.GetType().Name}: {ex.Message}");
            // A failed upload returns null instead of throwing, so the delivery can still complete
            // without a photo.
            return null;
        }
    }

    /// <summary>
    /// Issue d'une écriture R2 coursier (AK-077.46, puis chocs serveur).
    /// Succès → <see cref="TrackPublishStatus.Ok"/> (« il y a … » passe à 0) ;
    /// <c>AK-RELAY-080</c> → <see cref="TrackPublishStatus.Rejected"/> avec le
    /// CODE STABLE, rien n'est vidé ; config = unsupported ; transport = failed.
    /// Le dernier instant confirmé est conservé sur tout échec.
    /// </summary>
    public static TrackPublishState PublishOutcome(
        Exception? error, long nowMs, TrackPublishState prev)
    {
        if (error is not null)
        {
            // A rejection only becomes Rejected when StopsPublication is true; otherwise it counts
            // as Failed but keeps its code.
            if (error is CourierPositionRejectedException rejected)
                return rejected.StopsPublication
                    ? new(TrackPublishStatus.Rejected, nowMs, prev.LastOkAtMs, rejected.Code)
                    : new(TrackPublishStatus.Failed, nowMs, prev.LastOkAtMs, rejected.Code);
            return error is StorageUnsupportedException cfg
                ? new(TrackPublishStatus.Unsupported, nowMs, prev.LastOkAtMs, cfg.Message)
                : new(TrackPublishStatus.Failed, nowMs, prev.LastOkAtMs, error.Message);
        }
        // The detail is left empty on success, so an earlier error message is cleared.
        return new(TrackPublishStatus.Ok, nowMs, nowMs);
    }

    /// <summary>Projection interne R2 (détaillée) du suivi d'une commande.</summary>
    public static string TrackKey(string domain, string orderId) =>
        domain.ToUpperInvariant() + "/" + orderId.ToUpperInvariant() + ".track.json";

    /// <summary>Clé de la présence coursier.</summary>
    public static string PresenceKey(string ownerId, string courierSub) =>
        $"couriers/{ownerId}/{courierSub}.track.json";

    /// <summary>Clé d'objet de la photo POD.</summary>
    public static string ProofPhotoKey(string domain, string orderId) =>
        domain.ToUpperInvariant() + "/pod/" + orderId.ToUpperInvariant() + ".jpg";
}

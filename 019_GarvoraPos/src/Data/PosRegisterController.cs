using System.Text.Json.Nodes;
using Garvora.Device;

namespace Garvora.Pos.Data;

/// <summary>
/// Состояние кассы на устройстве: снимок реестра читается и пишется через RMW хранилища,
/// кадр публикуется в <see cref="Screen"/> и <see cref="CashierScreenDiag"/>; задержку
/// повторной записи настроек даёт <see cref="SettingsRetryIn"/>.
/// </summary>
public sealed class PosRegisterController
{
    private readonly IPosRegistersStore _store;
    private readonly IPosRegisterCache _cache;
    private readonly string _deviceId;
    private readonly System.TimeProvider? _time;

    public PosRegisterController(
        IPosRegistersStore store,
        IPosRegisterCache cache,
        string deviceId,
        System.TimeProvider? time = null)
    {
        _store = store;
        _cache = cache;
        _deviceId = deviceId;
        _time = time;
        // Until Bind or RefreshAsync publishes, the frame is Active with no mark.
        Screen = new StateCell<PosRegisterScreen>(new PosRegisterScreen(PosRegisterState.Active, null));
        CashierScreenDiag = new StateCell<PosScreenDiagEntry?>(null);
    }

    public StateCell<PosRegisterScreen> Screen { get; }

    private DateTimeOffset Now() => (_time ?? System.TimeProvider.System).GetUtcNow();

    public StateCell<PosScreenDiagEntry?> CashierScreenDiag { get; }

    private void Publish(string locationId, JsonObject? doc)
    {
        // The cached ack is passed in so a locally acknowledged lock shows as acknowledged before
        // the store reflects the unlock.
        Screen.Value = PosRegisterControl.Screen(doc, _deviceId, _cache.Ack(locationId));
        CashierScreenDiag.Value = PosScreenDiag.Of(doc, _deviceId, "cashier");
    }

    private void Apply(string locationId, JsonObject doc)
    {
        // The cache is written before publishing so later Cached reads, such as in
        // SettingsRetryIn, see the same document.
        _cache.SetDoc(locationId, doc.ToJsonString());
        Publish(locationId, doc);
    }

    private JsonObject? Cached(string locationId)
    {
        var text = _cache.Doc(locationId);

        return text is null ? null : PosRegisterControl.Parse(text);
    }

    /// <summary>Мгновенный первый кадр из кэша.</summary>
    public void Bind(string locationId) => Publish(locationId, Cached(locationId));

    /// <summary>
    /// Синхронизация: читаем снимок, при необходимости освежаем отметку устройства; ранее
    /// подтверждённую блокировку снимаем тем же RMW.
    /// </summary>
    public async Task RefreshAsync(
        string locationId,
        PosRegisterSelf self,
        CancellationToken ct = default)
    {
        var doc = await _store.ReadAsync(locationId, ct).ConfigureAwait(false);
        Apply(locationId, doc);

        var ackId = _cache.Ack(locationId);
        // An ack is still pending only while the snapshot holds the same lock id for this device.
        // Otherwise the lock was lifted or replaced and the ack is stale.
        var needAckWrite = ackId is not null && PosRegisterControl.LockIdOf(doc, _deviceId) == ackId;

        // Apply already published with the stale ack, so it is dropped and the frame republished.
        if (ackId is not null && !needAckWrite)
        {
            _cache.SetAck(locationId, null);
            Publish(locationId, doc);
        }

        // One instant serves both the NeedsTouch check and the Touch stamp, so the decision and
        // the stamp agree.
        var now = Now();

        if (!needAckWrite && !PosRegisterControl.NeedsTouch(doc, self, now))
        {
            return;
        }

        JsonObject next;

        // On a failed write, the frame from the read stays and any pending ack remains cached, so
        // the next refresh tries the unlock again.
        try
        {
            // The lambda may run once per CAS attempt, each time on a fresh snapshot. Touch and
            // Unlock are reapplied to each.
            next = await _store.MutateAsync(locationId, current =>
            {
                var t = PosRegisterControl.Touch(current, self, now.ToString("O"));

                return needAckWrite ? PosRegisterControl.Unlock(t, _deviceId, ackId!) : t;
            }, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // запись не прошла — прежний кадр как есть
            return;
        }

        // The ack is cleared only after the unlock reached the store.
        if (needAckWrite)
        {
            _cache.SetAck(locationId, null);
        }

        Apply(locationId, next);
    }

    /// <summary>
    /// Задержка до следующей попытки записи настроек — по кэшированному снимку.
    /// </summary>
    public TimeSpan? SettingsRetryIn(string locationId, PosRegisterSelf self) =>
        PosRegisterControl.SettingsRetryIn(Cached(locationId), self, Now());

    /// <summary>
    /// Подтверждение блокировки: mark.id фиксируется локально — кадр обновляется сразу
    /// поверх кэша, затем блокировка снимается в снимке.
    /// </summary>
    public async Task<bool> AcknowledgeLockAsync(string locationId, CancellationToken ct = default)
    {
        // The lock id comes from the published frame, not from a fresh read.
        var lockId = Screen.Value.Mark?.Id;

        if (lockId is null)
        {
            return false;
        }

        // The ack is persisted before the write. If the write fails, RefreshAsync finishes the
        // unlock later.
        _cache.SetAck(locationId, lockId);
        // The cache may be empty here, in which case a null document is published.
        Publish(locationId, Cached(locationId));

        try
        {
            var next = await _store.MutateAsync(locationId, current =>
                PosRegisterControl.Unlock(current, _deviceId, lockId), ct).ConfigureAwait(false);

            _cache.SetAck(locationId, null);
            Apply(locationId, next);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // запись не прошла — остаётся локальное подтверждение
        }

        // Returns true whenever a mark existed, even if the store write failed.
        return true;
    }

    /// <summary>
    /// Диагональ экрана кассира с этой точки: значение и штампы (<c>at</c>/<c>via</c>/<c>bySub</c>/<c>byName</c>)
    /// пишутся в снимок; если записи устройства ещё нет, она создаётся отметкой. Провал записи — <c>false</c>.
    /// </summary>
    public async Task<bool> SetScreenDiagAsync(
        string locationId,
        PosRegisterSelf self,
        double? inches,
        string? bySub,
        string? byName,
        CancellationToken ct = default)
    {
        // Out-of-range sizes are rejected before touching the store. Null inches means clearing
        // the entry.
        if (inches.HasValue && PosScreenDiag.Clean(inches.Value) is null)
        {
            return false;
        }

        try
        {
            // One timestamp serves both the device touch and the diagonal stamp.
            var now = Now().ToString("O");

            // Set leaves the snapshot unchanged when the device has no register entry. A missing
            // entry is therefore created by Touch first.
            var next = await _store.MutateAsync(
                locationId,
                current =>
                    PosScreenDiag.Set(
                        (current["registers"] as JsonObject)?[_deviceId] is JsonObject ? current : PosRegisterControl.Touch(current, self, now),
                        _deviceId,
                        "cashier",
                        inches,
                        now,
                        PosScreenDiag.ViaPos,
                        bySub,
                        byName),
                ct).ConfigureAwait(false);

            // An unchanged result skips the store write but is still applied and reported as
            // success.
            Apply(locationId, next);

            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Возврат кассы в работу через RMW снимка.</summary>
    public async Task<bool> ReturnToServiceAsync(string locationId, CancellationToken ct = default)
    {
        try
        {
            var next = await _store.MutateAsync(
                locationId,
                current => PosRegisterControl.Return(current, _deviceId),
                ct).ConfigureAwait(false);

            Apply(locationId, next);

            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return false;
        }
    }
}

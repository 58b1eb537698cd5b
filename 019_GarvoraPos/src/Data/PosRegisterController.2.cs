using System.Text.Json.Nodes;
using Garvora.Device;

namespace Garvora.Pos.Data;

/// <summary>Состояние точки и действия над ним.</summary>
public sealed class PosRegisterController
{
    private readonly IPosRegistersStore _store;
    private readonly IPosRegisterCache _cache;
    private readonly string _deviceId;
    private readonly TimeProvider _time;

    public PosRegisterController(
        IPosRegistersStore store,
        IPosRegisterCache cache,
        string deviceId,
        TimeProvider? time = null)
    {
        _store = store;
        _cache = cache;
        _deviceId = deviceId;
        _time = time ?? TimeProvider.System;
        Screen = new StateCell<PosRegisterScreen>(new PosRegisterScreen(PosRegisterState.Active));
    }

    /// <summary>Что показывать сейчас; страница подписывается на эту ячейку.</summary>
    public StateCell<PosRegisterScreen> Screen { get; }

    private DateTimeOffset Now() => _time.GetUtcNow();

    /// <summary>
    /// The acknowledgement is read from disk each time, so a lock already dismissed stays hidden
    /// across restarts.
    /// </summary>
    private void Publish(string locationId, JsonObject? doc) =>
        Screen.Value = PosRegisterControl.Screen(doc, _deviceId, _cache.Ack(locationId));

    private void Apply(string locationId, JsonObject doc)
    {
        _cache.SetDoc(locationId, doc.ToJsonString());
        Publish(locationId, doc);
    }

    private JsonObject? Cached(string locationId)
    {
        var text = _cache.Doc(locationId);
        return text is null ? null : PosRegisterControl.Parse(text);
    }

    /// <summary>При входе показ берётся из кэша, до запроса к серверу.</summary>
    public void Bind(string locationId) => Publish(locationId, Cached(locationId));

    /// <summary>
    /// Свежий документ с сервера; при необходимости обновить присутствие этой точки
    /// и снять уже подтверждённую блокировку.
    /// </summary>
    public async Task RefreshAsync(string locationId, PosRegisterSelf self, CancellationToken ct = default)
    {
        var doc = await _store.ReadAsync(locationId, ct).ConfigureAwait(false);
        Apply(locationId, doc);

        // Подтверждённую блокировку снимаем, если она всё ещё та же; иначе знак больше не нужен.
        var ackId = _cache.Ack(locationId);
        // The acknowledgement is still due on the server only while the stored lock carries the
        // same id.
        var needAckWrite = ackId is not null && PosRegisterControl.LockIdOf(doc, _deviceId) == ackId;
        if (ackId is not null && !needAckWrite)
        {
            _cache.SetAck(locationId, null);
            // Republished because clearing the acknowledgement can reveal a different lock that
            // was hidden until now.
            Publish(locationId, doc);
        }

        var now = Now();
        // When nothing is due, no write is made and the read above is the only server call.
        if (!needAckWrite && !PosRegisterControl.NeedsTouch(doc, self, now)) return;

        JsonObject next;
        try
        {
            next = await _store.MutateAsync(locationId,
                d =>
                {
                    var touched = PosRegisterControl.Touch(d, self, now.ToString("O"));
                    // Presence and unlock go into one mutation, so they share one conditional
                    // write and its retries.
                    return needAckWrite ? PosRegisterControl.Unlock(touched, _deviceId, ackId!) : touched;
                }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return; // Без сети: запись повторится при следующем обновлении.
        }
        // The acknowledgement is cleared only after the unlock is stored; on failure it stays for
        // the next refresh.
        if (needAckWrite) _cache.SetAck(locationId, null);
        Apply(locationId, next);
    }

    /// <summary>Кассир закрыл показ блокировки: сразу скрыть её и снять на сервере.</summary>
    public async Task<bool> AcknowledgeLockAsync(string locationId, CancellationToken ct = default)
    {
        // The id comes from what is on screen, so nothing happens when no lock is shown.
        var lockId = Screen.Value.Mark?.Id;
        if (lockId is null) return false;

        _cache.SetAck(locationId, lockId);
        // Republishing with the acknowledgement saved hides the lock at once, before the server
        // answers.
        Publish(locationId, Cached(locationId));

        try
        {
            var next = await _store.MutateAsync(locationId,
                d => PosRegisterControl.Unlock(d, _deviceId, lockId), ct).ConfigureAwait(false);
            _cache.SetAck(locationId, null);
            Apply(locationId, next);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Знак остаётся в кэше; блокировку снимет следующий RefreshAsync.
        }
        // True means the lock was hidden locally, whether or not the server write succeeded.
        return true;
    }

    /// <summary>Вернуть точку в строй; при ошибке записи — false.</summary>
    public async Task<bool> ReturnToServiceAsync(string locationId, CancellationToken ct = default)
    {
        try
        {
            var next = await _store.MutateAsync(locationId,
                d => PosRegisterControl.Return(d, _deviceId), ct).ConfigureAwait(false);
            Apply(locationId, next);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }
}

using System.Runtime.CompilerServices;

namespace Garvora.Pos.Remote.Identify;

/// <summary>
/// Settings and callbacks for <see cref="PosIdentify"/>. The caller
/// supplies the wire sink and a connectivity probe; nothing here touches
/// a transport directly.
/// </summary>
public sealed class PosIdentifyOptions
{
    /// <summary>The till's own device id.</summary>
    public required string DeviceId { get; init; }

    /// <summary>The platform name carried in the presence frame.</summary>
    public required string Platform { get; init; }

    /// <summary>Application version carried in the presence frame.</summary>
    public string AppVersion { get; init; }

    /// <summary>The till's active location id. May be null while no
    /// location is chosen; the presence frame is then not built.</summary>
    public required Func<string> LocationId { get; init; }

    /// <summary>True only when the layer above says the wire is up. A
    /// false (or a throw) forgets the announced state, it never
    /// writes.</summary>
    public required Func<bool> Connected { get; init; }

    /// <summary>The wire sink. Returns false when the frame was not
    /// delivered. Without it nothing is sent.</summary>
    public Func<string, CancellationToken, Task<bool>> Send { get; init; }

    /// <summary>The device form carried in the presence frame.</summary>
    public Func<string> Form { get; init; } = () => null;

    /// <summary>A display name that is part of the presence state, so a
    /// change to it is announced.</summary>
    public Func<string> Name { get; init; } = () => null;

    /// <summary>Wire facts for the on-device log. Defaults to nop.</summary>
    public Action<string> Log { get; init; } = _ => { };

    /// <summary>
    /// Every deadline and presence gap reads this clock, so a substituted provider drives all
    /// timing.
    /// </summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;
}

/// <summary>
/// Till half of "pos identify": answers a Server <c>pos.identify</c> by
/// showing a badge when the current screen allows it, acknowledges the
/// request, and keeps the till's presence claim up to date.
/// </summary>
public sealed class PosIdentify
{
    private readonly PosIdentifyOptions _o;

    /// <summary>At least this long between two claims whose state
    /// changed, so frequent ticks do not send a frame for every small
    /// change.</summary>
    public static readonly TimeSpan PresenceMinGap = TimeSpan.FromSeconds(20);

    /// <summary>Longest silence allowed while nothing changed.</summary>
    public static readonly TimeSpan PresenceHeartbeat = TimeSpan.FromMinutes(10);

    /// <summary>
    /// One lock guards the presence fields and the request fields. Events and sends always run
    /// after it is released.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>Whether presence was announced on the current
    /// connection; cleared when the socket goes away or comes back, so
    /// the next tick sends one immediately.</summary>
    private bool _announced;

    /// <summary>The (location, form, state, name) the last claim
    /// asserted, so a change is sent after the minimum gap and everything
    /// else waits for the heartbeat.</summary>
    private string _lastKey;
    /// <summary>
    /// Null until the first frame is handed to the sink. TickPresence then treats the gap as
    /// unbounded, so both gap checks pass.
    /// </summary>
    private long? _lastSentAt;

    /// <summary>The one IDENTIFY this till is answering, or null. A
    /// second request replaces it.</summary>
    private PosIdentifyRequest _req;
    private PosIdentifyPhase _phase;
    /// <summary>
    /// The block named in the deferred ack. It is reused as the reason if the deferred request
    /// expires and is skipped.
    /// </summary>
    private string _deferReason;

    public PosIdentify(PosIdentifyOptions options) => _o = options;

    /// <summary>Fires when <see cref="Visible"/> changes. Raised on the
    /// calling thread; subscribers marshal.</summary>
    public event Action Changed;

    /// <summary>Fires when there is something to do now that was not a
    /// moment ago: an identify arrived, or the socket came back.</summary>
    public event Action Wake;

    /// <summary>The request whose badge is on screen, or null.</summary>
    public PosIdentifyRequest Visible
    {
        get
        {
            // A Suspended request keeps _req but reports null here, because nothing is drawn.
            lock (_lock) return _phase == PosIdentifyPhase.Shown ? _req : null;
        }
    }

    public PosIdentifyPhase Phase
    {
        get
        {
            lock (_lock) return _phase;
        }
    }

    /// <summary>When the last presence frame was handed to the sink, in
    /// Unix milliseconds.</summary>
    public long? LastPresenceAt
    {
        get
        {
            lock (_lock) return _lastSentAt;
        }
    }

    /// <summary>
    /// Unix milliseconds, the same unit as Until and ReceivedAt.
    /// </summary>
    private long Now => _o.Time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>Feed one inbound frame. Unknown types are ignored.</summary>
    public void OnMessage(string type, System.Text.Json.Nodes.JsonNode data)
    {
        if (type == PosIdentifyWire.IdentifyType)
        {
            // Read once, so the stored deadline and the logged leftMs come from the same instant.
            var received = Now;
            var parsed = PosIdentifyWire.ParseIdentify(data, received);
            if (parsed == null)
            {
                _o.Log($"pos.identify.frame skip reason=bad_frame");
                return;
            }
            bool wasVisible;
            lock (_lock)
            {
                wasVisible = _phase == PosIdentifyPhase.Shown;
                // A new request replaces the current one whatever its phase. It restarts at
                // Pending, so the next tick acknowledges it afresh.
                _req = parsed;
                _phase = PosIdentifyPhase.Pending;
                _deferReason = null;
            }
            _o.Log($"pos.identify.frame req={parsed.RequestId} n={parsed.N} leftMs={parsed.Until - received}");
            // A shown badge just vanished from Visible because the new request is only Pending.
            if (wasVisible) Changed?.Invoke();
            Wake?.Invoke();
        }
        else if (type == PosIdentifyWire.DoneType)
        {
            var id = PosIdentifyWire.ParseDone(data);
            if (id == null) return;
            bool wasVisible;
            lock (_lock)
            {
                // A DONE for another id, or for a request already in None, is ignored. A matching
                // DONE ends Pending and Deferred too, and no ack is sent.
                if (_req?.RequestId != id || _phase == PosIdentifyPhase.None) return;
                wasVisible = _phase == PosIdentifyPhase.Shown;
                _phase = PosIdentifyPhase.None;
            }
            _o.Log("pos.identify.done req=" + id);
            if (wasVisible) Changed?.Invoke();
        }
    }

    /// <summary>The layer above opened a socket, so the next
    /// <see cref="Tick"/> must not trust remembered state from before the
    /// drop.</summary>
    public void OnSocketOpened()
    {
        // Forces the next connected tick to announce, whatever the gaps say.
        lock (_lock) _announced = false;
        Wake?.Invoke();
    }

    /// <summary>Drop the badge this instance was showing or holding
    /// back.</summary>
    public void Dismiss()
    {
        bool visible;
        lock (_lock)
        {
            // Pending and Deferred are left alone, so the next tick still acknowledges them.
            // Dismiss itself sends no ack.
            if (_phase is not (PosIdentifyPhase.Shown or PosIdentifyPhase.Suspended)) return;
            visible = _phase == PosIdentifyPhase.Shown;
            _phase = PosIdentifyPhase.None;
        }
        _o.Log("pos.identify.dismiss");
        if (visible) Changed?.Invoke();
    }

    /// <summary>Advance both obligations. <paramref name="block"/> is the
    /// reason the badge may not show right now, or null.</summary>
    public void Tick(string block, string presenceState = "sale")
    {
        TickBadge(block);
        TickPresence(presenceState);
    }

    private void TickBadge(string block)
    {
        var now = Now;
        string ackState = null;
        string ackReason = null;
        var changed = false;
        PosIdentifyRequest req;
        lock (_lock)
        {
            req = _req;
            // _req is never cleared. In None the switch matches no case and nothing happens.
            if (req == null) return;
            // A request whose window was zero has Until equal to ReceivedAt. It expires on its
            // first tick and is acknowledged as skipped, never shown.
            var expired = now >= req.Until;
            switch (_phase)
            {
                case PosIdentifyPhase.Pending:
                    if (expired)
                    {
                        _phase = PosIdentifyPhase.None;
                        ackState = "skipped";
                        // The reason is whatever blocks right now. A null reason is simply left
                        // out of the ack.
                        ackReason = block;
                    }
                    else if (block != null)
                    {
                        _phase = PosIdentifyPhase.Deferred;
                        _deferReason = block;
                        ackState = "deferred";
                        ackReason = block;
                    }
                    else
                    {
                        _phase = PosIdentifyPhase.Shown;
                        ackState = "shown";
                        changed = true;
                    }
                    break;
                // A Deferred request was already acknowledged, so a tick that is still blocked
                // sends nothing.
                case PosIdentifyPhase.Deferred:
                    if (expired)
                    {
                        ackReason = _deferReason;
                        _phase = PosIdentifyPhase.None;
                        ackState = "skipped";
                    }
                    else if (block == null)
                    {
                        _phase = PosIdentifyPhase.Shown;
                        ackState = "shown";
                        changed = true;
                    }
                    break;
                // Hiding and re-showing send no ack. The Server only hears about the first show.
                case PosIdentifyPhase.Shown:
                    if (expired || block != null)
                    {
                        _phase = expired ? PosIdentifyPhase.None : PosIdentifyPhase.Suspended;
                        changed = true;
                    }
                    break;
                case PosIdentifyPhase.Suspended:
                    if (expired)
                    {
                        _phase = PosIdentifyPhase.None;
                    }
                    else if (block == null)
                    {
                        _phase = PosIdentifyPhase.Shown;
                        changed = true;
                    }
                    break;
            }
        }

        // req was captured under the lock, so the ack names the request decided on, even if a
        // newer one arrived since.
        if (ackState != null)
        {
            _o.Log($"pos.identify.ack req={req.RequestId} state={ackState} reason={ackReason ?? "-"}");
            SendFrame(PosIdentifyWire.Ack(req.RequestId, ackState, ackReason), "ack");
        }
        if (changed) Changed?.Invoke();
    }

    private void TickPresence(string state)
    {
        // Without a sink, presence state is left untouched, so a sink added later still gets an
        // immediate announce.
        if (_o.Send == null) return;

        bool connected;
        try
        {
            // A probe that throws counts as disconnected.
            connected = _o.Connected();
        }
        catch (Exception)
        {
            connected = false;
        }

        var now = Now;
        string frame;
        lock (_lock)
        {
            if (!connected)
            {
                _announced = false;
                return;
            }

            var locationId = _o.LocationId();
            var form = _o.Form();
            // The name is part of the key but not of the frame, so a rename only triggers a
            // resend. A null part becomes empty, e.g. "L1|touch|sale|".
            var key = $"{locationId}|{form}|{state}|{_o.Name()}";
            var since = _lastSentAt is { } last ? now - last : long.MaxValue;

            // Example: sent at 0 s. A key change at 5 s waits until 20 s. An unchanged key is sent
            // again at 600 s.
            var due = !_announced
                || (key != _lastKey && since >= (long)PresenceMinGap.TotalMilliseconds)
                || since >= (long)PresenceHeartbeat.TotalMilliseconds;
            if (!due) return;

            frame = PosIdentifyWire.Presence(locationId, _o.DeviceId, _o.Platform, form, _o.AppVersion, state);
            // Null when the location id is null or malformed, or the device id is malformed.
            // Nothing is recorded, so every tick retries.
            if (frame == null) return;

            // Recorded before delivery is known. A failed send clears only _lastKey, in SendAsync.
            _announced = true;
            _lastKey = key;
            _lastSentAt = now;
        }

        _o.Log("pos.presence sent state=" + state);
        SendFrame(frame, "presence");
    }

    private void SendFrame(string frame, string what)
    {
        var send = _o.Send;
        if (frame == null || send == null) return;
        // Fire and forget: Tick never waits for the wire.
        _ = SendAsync(send, frame, what);
    }

    /// <summary>A presence frame that was not delivered forgets its key,
    /// so the next tick after the minimum gap sends it again.</summary>
    private async Task SendAsync(Func<string, CancellationToken, Task<bool>> send, string frame, string what)
    {
        bool ok;
        try
        {
            ok = await send(frame, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _o.Log("pos.identify.send " + what + " error=" + ex.GetType().Name);
            ok = false;
        }

        // A failed ack is not retried. Only presence is resent.
        if (ok || what != "presence") return;
        // _lastSentAt is kept, so the resend still waits PresenceMinGap from the failed attempt.
        // Any real key differs from null.
        lock (_lock) _lastKey = null;
    }
}

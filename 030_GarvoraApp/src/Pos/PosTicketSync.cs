using Garvora.Pos.Controller;
using Garvora.Sync;

namespace Garvora.App.Pos;

/// <summary>
/// The till's ticket sync (<see cref="ITicketSyncChannel"/>) over the LAN runtime of the <c>pos</c> surface: a local
/// delta goes out as a <c>ticket.delta</c> frame from this installation, and a peer's delta for the order this till
/// holds comes back as <see cref="Delta"/>.
/// </summary>
internal sealed class PosTicketSync : ITicketSyncChannel
{
    private readonly LanRuntime _lan;
    private long _seq = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private (string LocationId, string OrderId)? _held;

    public PosTicketSync(LanRuntime lan)
    {
        _lan = lan;
        lan.TicketDeltaReceived += d =>
        {
            if (_held is { } h && d.Loc == h.LocationId && d.OrderId == h.OrderId && d.Origin != lan.SelfOrigin)
                Delta?.Invoke(new TicketSyncDelta(d.Loc, d.OrderId, d.DeltaType, d.Payload ?? new System.Text.Json.Nodes.JsonObject()));
        };
    }

    public event Action<TicketSyncDelta>? Delta;

    public void Start(string locationId, string interestedOrderId) => _held = (locationId, interestedOrderId);

    public void Stop() => _held = null;

    public void Send(TicketSyncDelta delta) => _lan.PublishTicketDelta(new LanWaiterFrames.TicketDelta(delta.LocationId,
        delta.OrderId, delta.DeltaType, delta.Payload, _lan.SelfOrigin, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        _lan.SelfOrigin, Interlocked.Increment(ref _seq)));
}

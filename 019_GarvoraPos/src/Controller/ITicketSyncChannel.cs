using Garvora.Core.Models;

namespace Garvora.Pos.Controller;

/// <summary>
/// The live ticket-sync channel the orders controller drives, behind the seam
/// the shell owns. Carries both directions the channel does: the local deltas
/// the controller sends and the remote ones it applies.
/// </summary>
public interface ITicketSyncChannel {
    /// <summary>Bind the channel to a location and the order it is working on.</summary>
    void Start(string locationId, string interestedOrderId);

    /// <summary>Drop the connection when the order closes.</summary>
    void Stop();

    /// <summary>Send one local delta.</summary>
    void Send(TicketSyncDelta delta);

    /// <summary>A remote delta arrived for this station's held order.</summary>
    event Action<TicketSyncDelta> Delta;
}

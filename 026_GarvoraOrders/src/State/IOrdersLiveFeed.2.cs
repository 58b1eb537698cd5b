using Garvora.Core.Net;

namespace Garvora.Orders.State;

/// <summary>
/// Live order feed over a WebSocket connection.
/// </summary>
public interface IOrdersLiveFeed
{
    /// <summary>
    /// Read State for the current value; StateChanged only reports later changes.
    /// </summary>
    WsState State { get; }

    event Action<WsMessage> MessageReceived;
    event Action<WsState> StateChanged;

    void Connect();

    /// <summary> Graceful disconnection from the server.
    /// </summary>
    Task DisconnectAsync();
}

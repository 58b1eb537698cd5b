/*
 * Live socket with Connect, async disconnect, a readable WsState, and events for state changes and
 * messages.
 */
using Garvora.Core.Net;

namespace Garvora.Courier.Core;

public interface ICourierLiveSocket
{
    event Action<WsState> StateChanged;

    event Action<WsMessage> MessageReceived;

    WsState State { get; }

    void Connect();

    Task DisconnectAsync();
}

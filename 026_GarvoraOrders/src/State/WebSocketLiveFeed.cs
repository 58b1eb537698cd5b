// WebSocketLiveFeed.cs — `IOrdersLiveFeed` over the Core WebSocket client.
using Garvora.Core.Net;

namespace Garvora.Orders.State;

/// <summary>
/// Adds no state of its own. Subscriptions and connection calls go straight to the shared client.
/// </summary>
public sealed class WebSocketLiveFeed(GarvoraWebSocketClient ws) : IOrdersLiveFeed
{
    public event Action<WsMessage>? MessageReceived
    {
        // The handler is attached to the client itself, so unsubscribing must pass the same
        // delegate.
        add    => ws.MessageReceived += value;
        remove => ws.MessageReceived -= value;
    }

    public event Action<WsState>? StateChanged
    {
        add    => ws.StateChanged += value;
        remove => ws.StateChanged -= value;
    }

    public WsState State => ws.State;

    public void Connect() => ws.Connect();

    public Task DisconnectAsync() => ws.DisconnectAsync();
}

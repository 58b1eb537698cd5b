using Garvora.Core.Net;

namespace Garvora.Chat;

/// <summary>
/// The guest live-chat signal socket — a narrowing facade over
/// <see cref="GarvoraWebSocketClient"/>. Consumers subscribe to
/// <see cref="StateChanged"/>; the socket feeds refresh pulses only
/// (`chat:message` / `chat:update` / `chat:status`), never content.
/// </summary>
public interface IGuestChatSocket : IAsyncDisposable
{
    /// <summary>
    /// Exposes only lifecycle and state; incoming events go out on the implementation's Signal
    /// event, which this interface does not declare.
    /// </summary>
    WsState State { get; }
    event Action<WsState>? StateChanged;
    void Start();
    Task StopAsync();
}

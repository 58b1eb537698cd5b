namespace Garvora.Core.Net;

/// <summary>
/// Lifecycle state of the live tail, consumed by the UI to drive the header badge.
/// </summary>
public enum WsState
{
    /// Not connected; no operation in flight. UI hides the live indicator.
    Disconnected,

    /// Transport handshake in flight (toolbar spinner, hidden live dot).
    Connecting,

    /// Socket open and the application handshake completed; live dot shown.
    Connected,

    /// Handshake failure (absent/expired JWT, close code 4001). Distinct from transport
    /// failures: polling keeps working. The session does not reconnect (that would be a
    /// form of polling), and the dot shows no failure color — only data degrades
    /// explicitly per-device.
    AuthFailed,
}

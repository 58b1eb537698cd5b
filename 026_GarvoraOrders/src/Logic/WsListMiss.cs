namespace Garvora.Orders.Logic;

/// <summary>WS target state in list.</summary>
public enum WsListMiss
{
    /// <summary>
    /// Three outcomes when a WebSocket message targets an item in the list.
    /// </summary>
    Present,
    RetryLater,
    OutOfScope,
}

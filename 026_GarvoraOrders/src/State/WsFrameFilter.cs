namespace Garvora.Orders.State;

using System.Collections.Generic;

// WebSocket frame filter: any frame that may touch an order triggers a refetch. Untyped
// frames count as order-touching; this deny-list names the known frames that don't.
public static class WsFrameFilter
{
    /// <summary>
    /// Matching is exact and case-sensitive, so any other spelling counts as order-touching and
    /// triggers a refetch.
    /// </summary>
    public static readonly IReadOnlySet<string> NonOrderTypes =
        new HashSet<string>(["pos.settings.changed", "chat:typing"]);

    public static bool TouchesOrders(string? type)
    {
        // A frame with no type always triggers a refetch.
        return type is null || !NonOrderTypes.Contains(type);
    }
}

namespace Garvora.Orders.Logic;

/// <summary>The order's customer service call (WAITER_APP.md §9): the reason and when it was
/// made.</summary>
public sealed record WaiterCallInfo(string? Reason = null, string? Timestamp = null);

/// <summary>Alert decision for one dashboard socket: whether to vibrate, and whether a new
/// order or a new service call should be signalled.</summary>
public sealed record WsAlertDecision(bool Vibrate, bool NewOrder, bool Call);

/// <summary>
/// Info can be null while a call is active; readers should not assume it is set.
/// </summary>
public sealed record WsWaiterCall(bool Active, WaiterCallInfo? Info);

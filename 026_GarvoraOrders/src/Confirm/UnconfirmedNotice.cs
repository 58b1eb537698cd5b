namespace Garvora.Orders.Confirm;

/// <summary>A rejected lifecycle action left the order unconfirmed, with this retryable reason. The flag is per order, never a global one.</summary>
public sealed record UnconfirmedNotice(string Id, string OrderId, int OrderNumber, string Message, System.Action Retry);

/*
 * Immutable alert for either a new order or a waiter call; Reason defaults to null.
 */
namespace Garvora.Orders.State;

public sealed record OrderAlert(OrderAlert.AlertKind Kind, string OrderId, int OrderNumber, string? QrCode, string? QrCodeName, string? WaiterSub, string? Reason = null)
{
    public enum AlertKind { NewOrder, WaiterCall }
}

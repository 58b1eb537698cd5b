/*
 * Immutable data for one order line event; only OrderId, OrderNumber and LocationId are
 * non-nullable.
 */
namespace Garvora.Orders.State;

public sealed record ItemEvent(
    string OrderId,
    int OrderNumber,
    string LocationId,
    string? QrCode,
    string? QrCodeName,
    string? LineId,
    string? ItemId,
    string? ItemName,
    string? WorkflowStatus,
    string? WaiterSub);

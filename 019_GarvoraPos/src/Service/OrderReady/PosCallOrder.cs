namespace Garvora.Pos.Service.OrderReady;

/// <summary>A call-list row: the order plus a normalised customer number. Immutable.</summary>
public sealed record PosCallOrder(Core.Models.OrderSummary Order, string Number, PosCallState State);

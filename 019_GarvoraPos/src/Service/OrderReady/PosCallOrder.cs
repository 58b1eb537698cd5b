namespace Garvora.Pos.Service.OrderReady;

/// <summary>A call-list row: the order plus a normalised customer number. Immutable.</summary>
public sealed record PosCallOrder(Garvora.Core.Models.OrderSummary Order, string Number, PosCallState State);

/// <summary>Where a called order stands: still being prepared, or ready for pickup.</summary>
public enum PosCallState { Preparing, Ready }

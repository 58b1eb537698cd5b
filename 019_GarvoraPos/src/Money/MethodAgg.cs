namespace Garvora.Pos.Money;

/// <summary>
/// Per-payment-method breakdown row (`PosCloseBreakdown`).
/// </summary>
public sealed record MethodAgg(int Count = 0, double Total = 0.0);

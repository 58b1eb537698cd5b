namespace Garvora.Pos.Host;

/// <summary>
/// What the cart's pay button hands to the sheet: enough to settle the order.
/// </summary>
public sealed record PayingState(
    Garvora.Core.Models.OrderSummary Order,
    string Currency,
    bool Offline = false,
    double CashDiscountPercent = 0,
    long? DebtLimitMinor = null);

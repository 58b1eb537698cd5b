namespace Garvora.Pos.Host;

using Garvora.Core.Models;
using Garvora.Pos.Money;

/// <summary>
/// What the pay sheet takes money for: the just-placed order and the card. The shape fuses the
/// screen's tag-union case and the payload the sheet holds.
/// </summary>
public sealed record PayingState(
    OrderSummary Order,
    string Currency,
    bool Offline = false,
    double CashDiscountPercent = 0,
    long? DebtLimitMinor = null);

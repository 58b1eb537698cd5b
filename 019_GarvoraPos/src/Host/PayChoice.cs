using Garvora.Pos.Money;

namespace Garvora.Pos.Host;

/// <summary>
/// What the cashier picked on the sheet: the tip, the method and, for cash, what
/// was tendered.
/// </summary>
public sealed record PayChoice(
    double Tip,
    string Method,
    string? ShiftId = null,
    string? CashierSub = null,
    double? CashReceived = null,
    PosPayExtras? Extras = null);

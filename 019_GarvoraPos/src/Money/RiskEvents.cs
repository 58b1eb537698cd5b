using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>Who caused a risk event.</summary>
public sealed record RiskEventCashier(string Sub, string? Name = null, string? Role = null);

/// <summary>Input for building a risk event.</summary>
public sealed record RiskEventInput(
    string Type,
    string LocationId,
    RiskEventCashier Cashier,
    double Amount = 0,
    double TipAmount = 0,
    string? Currency = null,
    string? Detail = null,
    string? OrderId = null,
    string? OrderNumber = null,
    string? ReceiptId = null,
    string? ApprovedBySub = null,
    string? ApprovedByName = null,
    PosRegister? Register = null,
    string? Reason = null,
    string? ReasonCode = null);

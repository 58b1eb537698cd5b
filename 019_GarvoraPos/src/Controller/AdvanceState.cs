using Garvora.Core.Models;
using Garvora.Orders.Pay;
using Garvora.Pos.Money.Advance;

namespace Garvora.Pos.Controller;

/// <summary>
/// Whether an advance can be taken on an order. A <see cref="Block"/> other than
/// <see cref="AdvanceBlock.None"/> refuses it and leaves <see cref="Quote"/> null.
/// </summary>
public sealed record AdvancePrepare(AdvanceBlock Block, AdvanceQuote? Quote);

/// <summary>
/// The order as read for an advance: the bill total, what earlier advances already took, what
/// remains due, and the fiscal payment capabilities the receipt is shaped by.
/// </summary>
public sealed record AdvanceQuote(
    OrderSummary Order,
    OrderFile File,
    string LocationId,
    string Currency,
    double BillTotal,
    double Taken,
    double Remaining,
    Garvora.Pos.Money.FiscalPayCaps? Caps);

/// <summary>
/// The outcome of taking an advance: a refused receipt, or an issued one and whether the order's
/// advance ledger recorded it.
/// </summary>
public sealed record AdvanceResult(
    bool Refused,
    bool Recorded,
    PosReceiptResult Receipt,
    string Sign,
    string OpId,
    string? Error);

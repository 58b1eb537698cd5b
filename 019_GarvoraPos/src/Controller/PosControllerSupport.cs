using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

/// <summary>
/// Everything the sale flow needs when carrying a bill offline: the order and
/// its offline reference, the cart and the venue's standing fee.
/// </summary>

public sealed record OfflineSaleContext(
    string OrderId,
    string OfflineRef,
    string DomainFolder,
    string LocationId,
    IReadOnlyList<TicketLine> Lines,
    ServiceFee Fee,
    string? TableLabel = null,
    double CheckDiscount = 0);

/// <summary>
/// A refund's outcome: the refund receipt, the fiscal result and, when present,
/// the refund saga. <see cref="Incomplete"/> means the saga has not completed.
/// </summary>
public sealed record RefundOutcome(Receipt Refund, FiscalOutcome Fiscal, Garvora.Pos.Sync.RefundSaga? Saga = null)
{
    /// <summary>
    /// A null saga counts as complete, so a refund without a saga is never reported as incomplete.
    /// </summary>
    public bool Incomplete => Saga is { Complete: false };
}

/// <summary>
/// A null order id with Offline false means nothing was submitted; None is the shared value for
/// that case.
/// </summary>
public sealed record SubmitResult(string? OrderId, bool Offline)
{
    public static SubmitResult None { get; } = new(null, false);
}

/// <summary>
/// The optional fields default to null so a caller can leave out shift, cashier, audit, cash,
/// terminal and debtor details that do not apply.
/// </summary>
public sealed record PosPayRequest(
    OrderSummary Order,
    double Tip,
    string Method,
    string? ShiftId = null,
    string? CashierSub = null,
    ReceiptAudit? Audit = null,
    double? CashDiscountPercent = null,
    double? CashReceived = null,
    JsonObject? Terminal = null,
    DebtorRef? Debtor = null,
    PosMixedTender? Mixed = null,
    PosPayExtras? Extras = null,
    CashRoundingRule? Rounding = null);

using Garvora.Orders.Pay;
using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

/// <summary>
/// Outcome of <see cref="PosController.IssueStandaloneReceiptAsync"/> — deliberately the same shape as
/// <see cref="PosIssueOutcome"/>: fiscal-OK carries the <see cref="Money.Receipt"/>; EVERY non-OK value —
/// a fiscally-failed receipt, cashier-server's synchronous budget-refusal shape, OR the role-truthful
/// receipt-pending non-failure collapse — carries NO receipt (null) and returns normally instead of
/// throwing, so cash-side callers keep their fail-only-on-receipt behaviour. On the pending shape
/// (<see cref="ReceiptPending"/> = <c>true</c>) the close/credit is committed and the cashier is told
/// so; <see cref="Receipt"/> is null and
/// <see cref="ReceiptOpId"/> carries the gateway echo of the sent id (null on every other outcome).
/// <see cref="ReceiptCode"/> carries the gateway's stable cashier-facing code (e.g.
/// <c>"sale.cooldown_active"</c>) exactly as <see cref="PosIssueOutcome"/>.
/// </summary>
public sealed record PosReceiptResult(Receipt? Receipt, FiscalOutcome Fiscal, bool ReceiptPending = false, string? ReceiptOpId = null, string? ReceiptCode = null, bool Refused = false);

/*
 * Refund result: minor-unit amount, status, and two flags defaulting to false.
 */
namespace Garvora.Business.Orders;

public sealed record RefundOutcome(
    long AmountMinor,
    string Status,
    bool Duplicate = false,
    bool ReceiptFailed = false);

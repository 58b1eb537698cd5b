/*
 * Refund request for an order by user, location, domain and op id; Mode defaults to Full.
 */
namespace Garvora.Business.Orders;

public sealed record RefundRequest(
    string UserId,
    string LocationId,
    string Domain,
    string OrderId,
    string OpId,
    long AmountMinor,
    string? Reason = null,
    RefundMode Mode = RefundMode.Full,
    long RemainingBefore = 0,
    string? Currency = null);

/*
 * Holds a refund's pending, finished and failed requests with their results, limit and retry.
 */
namespace Garvora.Business.Orders;

/// <summary>
/// All members default to null or zero.
/// </summary>
public sealed record RefundOrderState(
    RefundRequest? Pending = null,
    RefundOutcome? Done = null,
    RefundRequest? DoneRequest = null,
    long DoneAtMs = 0,
    RefundFailure? Failure = null,
    RefundRequest? FailedRequest = null,
    string? FailureDetail = null,
    long? LimitMinor = null,
    RefundRequest? Retry = null);

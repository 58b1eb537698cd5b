/*
 * Immutable record of an aggregator action's progress: pending and applied actions, status before
 * and after, applied time in milliseconds (default 0), and failure details with a retry request.
 */
namespace Garvora.Business.Orders;

public sealed record AggregatorOrderState(
    AggregatorAction? Pending = null,
    AggregatorAction? Applied = null,
    string? AppliedStatus = null,
    string? StatusBefore = null,
    long AppliedAtMs = 0,
    bool PreOrderConfirmed = false,
    AggregatorFailure? Failure = null,
    AggregatorAction? FailedAction = null,
    string? FailureDetail = null,
    AggregatorRequest? Retry = null,
    string? FailedFrom = null);

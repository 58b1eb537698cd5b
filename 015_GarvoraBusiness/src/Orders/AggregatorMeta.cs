/*
 * Immutable record of aggregator order details (pre-order flags and time, accepted prep minutes,
 * reject reason, type, comment, mock flag), all with defaults.
 */
namespace Garvora.Business.Orders;

public sealed record AggregatorMeta(
    bool PreOrder = false,
    bool PreOrderConfirmed = false,
    string? PreOrderTime = null,
    int? AcceptedPrepTimeMinutes = null,
    string? RejectReason = null,
    string? Type = null,
    string? ConsumerComment = null,
    bool IsMock = false);

using Garvora.Orders;

namespace Garvora.Business.Orders;

/// <summary>
/// An order action for an aggregator channel at one location, with an optional prep time
/// in minutes and an optional reason.
/// </summary>
public sealed record class AggregatorRequest(
    AggregatorChannel Channel,
    string LocationId,
    string OrderId,
    AggregatorAction Action,
    int? PrepTimeMinutes = null,
    string? Reason = null);

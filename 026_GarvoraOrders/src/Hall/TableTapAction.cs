using Garvora.Core.Models;

namespace Garvora.Orders.Hall;

/// <summary>What a tap on a table tile should do.</summary>
public abstract record TableTapAction
{
    public sealed record NewOrder : TableTapAction;

    public sealed record Open(OrderSummary Order) : TableTapAction;

    /// <summary>
    /// Used when the tile holds several orders and one must be picked.
    /// </summary>
    public sealed record Choose(IReadOnlyList<OrderSummary> Orders) : TableTapAction;
}

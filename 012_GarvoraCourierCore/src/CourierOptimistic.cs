using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>
/// One courier order's pre-mutation state, for one-step Undo: the original server row plus
/// whether the UI had already flipped to the "in route" section before the action ran.
/// </summary>
public sealed record OptimisticSnapshot(string OrderId, CourierOrder Order, bool InRoute);

/// <summary>
/// Pure list surgery behind each order action's rollback: the row with the given id is
/// replaced by `before`, every other row stays.
///
/// A surgical restore, NOT a whole-list refetch: the user has moved on, and a refetch would
/// silently clobber whatever else they did in between.
/// </summary>
public static class CourierOptimistic
{
    /// <summary>
    /// Returns a new list of the same length and order; every row whose id matches is replaced, not
    /// just the first.
    /// </summary>
    public static IReadOnlyList<CourierOrder> Restore(
        IReadOnlyList<CourierOrder> orders, string orderId, CourierOrder? before)
    {
        // No snapshot to restore: the list is handed back unchanged, the same instance.
        if (before == null) return orders;
        return orders.Select(o => o.OrderId == orderId ? before : o).ToList();
    }
}

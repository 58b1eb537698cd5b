using Garvora.Core.Models;
using Garvora.Orders.Logic;

namespace Garvora.Orders.Hall;

/// <summary>Pure order rules — framework-free.</summary>
public static class OrderRules
{
    /// <summary>Item statuses at which no work has started on the item.</summary>
    private static readonly HashSet<string> NotStarted = new() { "new", "cancelled", "rejected" };

    /// <summary>Owner/manager cancel always allowed; waiters only until work has started.</summary>
    public static OrderCancelPermission CancelPermission(bool isManager, IEnumerable<string> itemStatuses) =>
        isManager || itemStatuses.All(NotStarted.Contains)
            ? OrderCancelPermission.Allowed
            : OrderCancelPermission.AskManager;

    /// <summary>Item statuses for cancel rules. The detail feed is authoritative for a status the
    /// summary can't yet reflect; when it's missing or for a different order, fall back to the
    /// summary ID refs.</summary>
    public static IReadOnlyList<string> ItemStatuses(OrderSummary summary, OrderFile? detail)
    {
        // A detail without an order id is still accepted as belonging to this summary; only a
        // different id makes it fall back.
        if (detail is not null && (detail.OrderId is null || detail.OrderId == summary.OrderId))
            return detail.Items.Select(i => OrderAcceptance.EffectiveWorkflowStatus(i)).ToList();
        // Blank summary statuses count as "new", so they never require a manager on their own.
        return summary.ItemIds.Select(r => string.IsNullOrWhiteSpace(r.S) ? "new" : r.S!).ToList();
    }

    /// <summary>Owner/manager-class roles skip manager confirmation.</summary>
    public static bool IsManagerRole(string? role) => role?.Trim().ToLowerInvariant() switch
    {
        "owner" or "manager" or "admin" or "administrator" => true,
        _ => false,
    };
}

using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>
/// Transition rules of the serve flow — mirrors the web's lib/serve.ts helpers so a card action
/// behaves like the same click on the board (WAITER_APP.md §11): workflow-icon taps, lifecycle
/// rollback targets, the waiter's per-line cancel rule, the take-order rule, ready-line ordering,
/// and the wire bodies the server endpoints validate.
/// </summary>
public static class ServeFlow
{
    /// <summary>The 4-icon workflow track position (web's workflowStep): -1 cancelled/rejected,
    /// 0 new, 1 accepted, 2 preparing or ready (fused), 3 served or paid. Any other status
    /// counts as 0.</summary>
    public static int WorkflowStep(string? status)
    {
        // A null status counts as new (0), the same as any unknown status.
        return (status ?? "") switch
        {
            "cancelled" or "rejected" => -1,
            "served" or "paid" => 3,
            "preparing" or "ready" => 2,
            "accepted" => 1,
            _ => 0
        };
    }

    /// <summary>The forced-lifecycle target status a tap on the 4-icon track asks for, or null
    /// when nothing must change. Without rollback, only taps on an icon ahead of the current
    /// (non-cancelled) step count, and they move the order to that icon's status (accepted,
    /// preparing, served). With allowRollback=true, a tap on an icon at or before the current
    /// step moves the order to the status before that icon (icon 3 → preparing, icon 2 →
    /// accepted, icon 1 → new); icon 0 is never a target.</summary>
    public static string? WorkflowTapTarget(int step, int icon, bool allowRollback)
    {
        if (!allowRollback)
        {
            // Without rollback, taps on the current step, on earlier ones, or on any icon while
            // the order is cancelled or rejected do nothing.
            if (step >= icon || step < 0)
            {
                return null;
            }
        }

        // With rollback the step check is skipped, so a tap at or behind the current step returns
        // the status before the icon. A cancelled order (-1) gets the forward status.
        return icon switch
        {
            1 => step >= 1 ? "new" : "accepted",
            2 => step >= 2 ? "accepted" : "preparing",
            3 => step >= 3 ? "preparing" : "served",
            _ => null
        };
    }

    /// <summary>The single previous order step for lifecycle rollback (served→ready,
    /// ready→preparing, preparing→accepted, accepted→new) — one step per tap. Null for steps
    /// with nothing behind them.</summary>
    public static string? PreviousWorkflowStatus(string status)
    {
        return status switch
        {
            "served" => "ready",
            "ready" => "preparing",
            "preparing" => "accepted",
            "accepted" => "new",
            _ => null
        };
    }

    /// <summary>How a waiter may remove an item from the order on the serve board (mirrors the
    /// web's waiterItemCancelMode). A line at <c>new</c> (or without a status) is undone
    /// instantly; an accepted / preparing / ready line needs a confirmation; nothing more to
    /// remove once the line is cancelled or rejected; any other status is not cancellable from
    /// the board at all.</summary>
    public static ItemCancelMode WaiterItemCancelMode(string? status)
    {
        // A missing status is treated as new and can be undone at once.
        return (status ?? "new") switch
        {
            "new" => ItemCancelMode.Undo,
            "accepted" or "preparing" or "ready" => ItemCancelMode.Confirm,
            "cancelled" or "rejected" => ItemCancelMode.None,
            _ => ItemCancelMode.Forbidden
        };
    }

    /// <summary>
    /// The served-candidate lines — effectively ready — in board order: lines with a known
    /// ready-to-serve time first, sorted by that time, ties keeping array order.
    /// </summary>
    public static IReadOnlyList<OrderItem> ReadyToServe(IReadOnlyList<OrderItem> items)
    {
        return items
            .Select((it, i) => (it, i))
            .Where(x => OrderAcceptance.EffectiveWorkflowStatus(x.it) == "ready")
            .OrderBy(x => string.IsNullOrWhiteSpace(x.it.ReadyAt))
            .ThenBy(x => x.it.ReadyAt ?? "", StringComparer.Ordinal)
            .ThenBy(x => x.i)
            .Select(x => x.it)
            .ToList();
    }

    /// <summary>
    /// Body of POST /api/admin/_queries/order/item-status/client: one change per distinct line
    /// to the given workflow status, plus the in_progress order status when requested.
    /// </summary>
    public static JsonObject ItemStatusChangesPayload(
        IEnumerable<string> lineIds, string workflowStatus, bool alsoSetInProgress)
    {
        var body = new JsonObject
        {
            ["itemChanges"] = new JsonArray(lineIds.Distinct().Select(id => (JsonNode)new JsonObject
            {
                ["lineId"] = id,
                ["workflowStatus"] = workflowStatus,
                ["locked"] = workflowStatus is not ("new" or "rejected" or "cancelled"),
                ["completed"] = workflowStatus is "served" or "paid"
            }).ToArray())
        };
        if (alsoSetInProgress)
        {
            body["status"] = "in_progress";
        }

        return body;
    }

    /// <summary>
    /// Body of POST /api/admin/_queries/order/meta/client for claiming / transferring an order
    /// (mirrors the web's TakeOrderDialog + WaiterPicker): the waiter's sub, name and
    /// assignment time.
    /// </summary>
    public static JsonObject TakeOrderPayload(string sub, string name, string assignedAt) =>
        new()
        {
            ["waiter"] = new JsonObject
            {
                ["sub"] = sub,
                ["name"] = name,
                ["assignedAt"] = assignedAt,
                ["source"] = "orders"
            }
        };

    /// <summary>
    /// Whether the local user may take/transfer the order — the web's take() rule:
    /// unassigned → any named user (initial assign); assigned to someone else → only a
    /// manager/owner (transfer).
    /// </summary>
    public static bool CanTakeOrder(string mySub, string? orderWaiterSub, bool isManager)
    {
        // Without a sub of one's own, nobody can take an order, even if it is unassigned.
        if (string.IsNullOrWhiteSpace(mySub))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(orderWaiterSub))
        {
            return true;
        }

        // Taking an order already assigned to oneself returns false; only managers can move it
        // from someone else.
        return orderWaiterSub != mySub && isManager;
    }
}

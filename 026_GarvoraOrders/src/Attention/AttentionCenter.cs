using Garvora.Core.Models;
using Garvora.Orders.Logic;
using Garvora.Orders.State;

namespace Garvora.Orders.Attention;

/// <summary>Builds the waiter's attention list from host state. Pure: the host supplies the
/// predicates and label resolvers (it has the state, the viewer's identity and the scope
/// judgment); this only filters and ranks.</summary>
public static class AttentionCenter
{
    /// <summary>The rows, most urgent first: unacknowledged waiter calls (oldest first — longest
    /// waiting; calls without a start time last), then orders with ready items, then new orders
    /// the viewer has not seen yet. Closed orders are excluded.</summary>
    public static IReadOnlyList<AttentionItem> Build(
        OrdersUi                     ui,
        IReadOnlySet<string>         unseenNewOrders,
        Func<OrderSummary, AttentionKind, bool> inScope,
        Func<OrderSummary, string>   tableLabel)
    {
        // A blank status is treated as "new", so orders without a status stay open rather than
        // vanishing.
        var open = ui.Orders.Where(o => !OrderStatuses.Closed.Contains(string.IsNullOrWhiteSpace(o.Status) ? "new" : o.Status)).ToList();

        var calls = open
            .Where(o => o.WaiterCallActive
                        && !ui.AcknowledgedWaiterCalls.Contains(o.OrderId)
                        && inScope(o, AttentionKind.WaiterCall))
            .Select(o =>
            {
                // The call record may be missing; the row still appears, with a null reason, and
                // SinceMs gets a null info.
                var info = ui.WaiterCalls.GetValueOrDefault(o.OrderId);
                // Scope is checked per kind, so the same order can show as a call while its ready
                // or new row is filtered out.
                return new AttentionItem(AttentionKind.WaiterCall, o.OrderId, o.OrderNumber,
                    tableLabel(o), info?.Reason, WaiterCalls.SinceMs(o, info));
            })
            .OrderBy(i => i.SinceMs.GetValueOrDefault(long.MaxValue));

        // Persistent: a ready row stays until its items are cleared.
        var ready = open
            .Select(o => (o, n: o.ItemIds.Count(r => r.S == "ready")))
            .Where(x => x.n > 0 && inScope(x.o, AttentionKind.ItemReady))
            .Select(x => new AttentionItem(AttentionKind.ItemReady, x.o.OrderId, x.o.OrderNumber,
                tableLabel(x.o), ReadyCount: x.n));

        // Seen-ness is the host's set; an order may appear here and in the earlier groups at once,
        // one row per kind.
        var fresh = open
            .Where(o => unseenNewOrders.Contains(o.OrderId) && inScope(o, AttentionKind.NewOrder))
            .Select(o => new AttentionItem(AttentionKind.NewOrder, o.OrderId, o.OrderNumber, tableLabel(o)));

        // Group order is the urgency order: only calls are sorted inside their group; ready and
        // new rows keep the order of ui.Orders.
        return calls.Concat(ready).Concat(fresh).ToList();
    }
}

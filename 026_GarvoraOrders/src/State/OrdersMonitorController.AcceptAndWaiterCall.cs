/*
 * Accepts and cancels orders and keeps the monitor's local waiter-call state in step. Cancel and
 * accept call Actions with the order's location folder and return the result paired with a
 * localized flash text. Accept first resolves which line ids to accept, and it can fetch the order
 * details, with a 15-second timeout, to do so. The other helpers change UI state only by building
 * new records with `with` inside SetOrders or SetDetail. Acknowledged waiter calls are tracked by
 * order id.
 */
using Garvora.Core.Platform;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Logic;
using Garvora.Orders.Confirm;
using Garvora.Orders.Signals;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Orders.State;

/// <summary>Презентер приложения заказов.</summary>
public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    private async Task<(SignalResult, string)> CancelOrderActionAsync(
        OrderSummary o, string reason, CancelledBy by, string? expectStatus)
    {
        var res = await Actions.CancelOrderAsync(
            OrderFolder(o.LocationId), o.OrderId, reason, by, default, null, expectStatus);
        // The flash text is returned whatever the result says, so the caller must check res before
        // showing it.
        return (res, Strings["FlashOrderCancelled"]);
    }

    private async Task<(SignalResult, string)> AcceptOrderActionAsync(OrderSummary o, OrderFile? open)
    {
        var lines = await OrderAcceptance.ResolveAcceptLineIdsAsync(o.OrderId, open, async () =>
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            return await _orders.FetchOrderDetailsAsync(OrderFolder(o.LocationId), o.OrderId, cts.Token);
        });
        // A failed read does not stop acceptance: the warning is logged and the accept call still
        // goes ahead with lines.LineIds.
        if (lines.Failure != null)
            _log.Warn("orders", $"acceptOrder: канон {o.OrderId} не прочитан — приём без позиций", lines.Failure);
        // With an AcceptedBy from the policy, the attempt is noted and an expected status from the
        // order is sent; without one, both are null.
        var by = AcceptancePolicy?.AcceptedBy;
        if (by is not null) NoteAcceptAttempt(o.OrderId);
        var res = await Actions.AcceptOrderAsync(
            OrderFolder(o.LocationId), o.OrderId, lines.LineIds, default, by,
            by is null ? null : OrderAcceptanceInputs.ExpectStatusFor(o));
        return (res, Strings["FlashSentToKitchen"]);
    }

    private void ApplyAcceptedLines(OrderFile open, HashSet<string> lineIds)
    {
        // Only items whose LineId is in lineIds become accepted, locked and not completed. All
        // other items are kept unchanged, while the whole order moves to "in_progress".
        SetDetail(d => d with
        {
            Order = open with
            {
                Status = "in_progress",
                Items = open.Items.Select(i => lineIds.Contains(i.LineId)
                    ? i with { WorkflowStatus = "accepted", Locked = true, Completed = false }
                    : i).ToList(),
            },
        });
    }

    private static OrdersUi WithWaiterAcknowledged(OrdersUi u, string orderId)
        => u with { AcknowledgedWaiterCalls = Plus(u.AcknowledgedWaiterCalls, orderId) };

    private static OrdersUi WithoutWaiterAcknowledged(OrdersUi u, string orderId)
        => u with { AcknowledgedWaiterCalls = Minus(u.AcknowledgedWaiterCalls, orderId) };

    /// <summary>
    /// Undoes an acknowledgement by removing the order from the acknowledged set and marking its
    /// call active again. A non-null callInfo is written into a copy of WaiterCalls, so the old map
    /// is never changed.
    /// </summary>
    private void RestoreWaiterCall(OrderSummary o, WaiterCallInfo? callInfo)
    {
        SetOrders(u => u with
        {
            AcknowledgedWaiterCalls = Minus(u.AcknowledgedWaiterCalls, o.OrderId),
            Orders = u.Orders.Select(x => x.OrderId == o.OrderId ? x with { WaiterCallActive = true } : x).ToList(),
            WaiterCalls = callInfo is not null
                ? new Dictionary<string, WaiterCallInfo>(u.WaiterCalls) { [o.OrderId] = callInfo }
                : u.WaiterCalls,
        });
    }

    private async Task ClearWaiterCallLaterAsync(OrderSummary o, CancellationToken ct)
    {
        // After a 20000 ms delay that ct can cancel, the call is fully cleared: it is
        // unacknowledged, made inactive and removed from WaiterCalls.
        await _delay(20000, ct);
        SetOrders(u => u with
        {
            AcknowledgedWaiterCalls = Minus(u.AcknowledgedWaiterCalls, o.OrderId),
            Orders = u.Orders.Select(x => x.OrderId == o.OrderId ? x with { WaiterCallActive = false } : x).ToList(),
            WaiterCalls = u.WaiterCalls.Where(kv => kv.Key != o.OrderId).ToDictionary(kv => kv.Key, kv => kv.Value),
        });
    }
}

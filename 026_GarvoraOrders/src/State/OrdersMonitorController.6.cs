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
    // Заказ, раскрытый в карточке на экране.
    private OrderFile? _open;

    public void ChangeItemStatus(OrderSummary o, string lineId, string workflowStatus)
    {
        // A delivery role marking a line delivered gets no optimistic update. The request goes
        // straight out and the card changes only when the server answers.
        if (_role.Kind == RoleKind.Delivery && workflowStatus == "delivered")
        {
            ChangeItemStatusAsync(o, lineId, workflowStatus);
            return;
        }
        // Reads _open once, so the optimistic edit and the served handling both work on the same
        // snapshot.
        var open = _open;
        var (locked, completed) = StatusFlagsOf(workflowStatus);
        bool becameServed = workflowStatus == "served";
        // The order moves to in_progress only for "served", and only when a card is open.
        var shouldTransitionOrder = becameServed && open is not null;
        if (becameServed && _role.Kind != RoleKind.Delivery) ApplyUserServed(o, open);
        var ov = new ItemStatusOverride(workflowStatus, locked, completed, NowMs() + OverrideTtlMs);
        // With no card open, Order stays as it was, but the override and the pending mark are
        // still recorded under lineId.
        SetDetail(d => d with
        {
            Order = open is not null ? open with
            {
                Items = open.Items.Select(i => i.LineId == lineId
                    ? i with { WorkflowStatus = workflowStatus, Locked = locked, Completed = completed }
                    : i).ToList(),
                Status = shouldTransitionOrder ? "in_progress" : open.Status,
            } : d.Order,
            ItemOverrides = With(d.ItemOverrides, lineId, ov),
            PendingItemActions = Plus(d.PendingItemActions, lineId),
        });
        // Emits before the request, so the screen shows the new status at once.
        Emit();
        ChangeItemStatusAsync(o, lineId, workflowStatus);
    }

    public void ChangeItemsStatus(OrderSummary o, IReadOnlyList<string> ids, string workflowStatus)
    {
        if (_role.Kind == RoleKind.Delivery && workflowStatus == "delivered")
        {
            ChangeItemsStatusAsync(o, ids, workflowStatus);
            return;
        }
        var open = _open;
        var (locked, completed) = StatusFlagsOf(workflowStatus);
        // Used for lookup only. Duplicate ids collapse here and in PendingItemActions, and the
        // last one wins in ItemOverrides.
        var set = new HashSet<string>(ids);
        var expires = NowMs() + OverrideTtlMs;
        // Unlike the single-line path, a batch "served" neither changes the order status nor calls
        // ApplyUserServed.
        SetDetail(d => d with
        {
            Order = open is not null ? open with
            {
                Items = open.Items.Select(i => set.Contains(i.LineId)
                    ? i with { WorkflowStatus = workflowStatus, Locked = locked, Completed = completed }
                    : i).ToList(),
            } : d.Order,
            ItemOverrides = ids.Aggregate(d.ItemOverrides,
                (acc, id) => With(acc, id, new ItemStatusOverride(workflowStatus, locked, completed, expires))),
            PendingItemActions = new HashSet<string>(d.PendingItemActions.Concat(ids)),
        });
        Emit();
        ChangeItemsStatusAsync(o, ids, workflowStatus);
    }

    /// <summary>
    /// Отправляет смену статуса позиции и сводит карточку с ответом сервера:
    /// при подтверждении берёт позицию из свежего заказа, при отказе возвращает прежнюю.
    /// </summary>
    public async Task ChangeItemStatusAsyncCore(
        OrderSummary o, string lineId, string workflowStatus, Func<Task<OrderFile>>? post)
    {
        var open = _open;
        // Taken before the await, so a rejection restores the line as it was. It is null when no
        // card is open or the line is absent.
        var previousItem = open?.Items.FirstOrDefault(i => i.LineId == lineId);
        var res = await Actions.ChangeItemStatusAsync(
            OrderFolder(o.LocationId), o.OrderId, lineId, workflowStatus,
            CancellationToken.None, _edit(), ExpectStatusFor(o), ExpectUpdatedAtFromOrder(o));
        var label = $"{o.TableTitle}: «{previousItem?.Title ?? lineId}» — {StatusLabel(workflowStatus)}";
        var shouldTransitionOrder = workflowStatus == "served"
            && open is not null;
        if (post is not null)
            await RunOptimisticTailAsync(o, lineId, pendingWorkflowStatus: workflowStatus, post,
                onConfirmed: fresh =>
                {
                    if (workflowStatus == "served") UnnoteServed(o.OrderId, previousItem?.ItemId);
                    // Falls back to the pre-request line when the fresh order lacks it or is null.
                    var canonItem = fresh?.Items.FirstOrDefault(i => i.LineId == lineId) ?? previousItem;
                    SetDetail(d => d with
                    {
                        ItemOverrides = Without(d.ItemOverrides, [lineId]),
                        Order = d.Order is { } current && canonItem is not null
                            ? current with { Items = current.Items.Select(i => i.LineId == lineId ? canonItem : i).ToList() }
                            : d.Order,
                    });
                },
                onFailed: rejected => SetDetail(d => d with
                {
                    PendingItemActions = Minus(d.PendingItemActions, lineId),
                    ItemOverrides = Without(d.ItemOverrides, [lineId]),
                    Flash = rejected is not null ? null : HandleResult(res, label),
                    Order = d.Order is { } canon && previousItem is not null
                        ? canon with { Items = canon.Items.Select(i => i.LineId == lineId ? previousItem : i).ToList() }
                        : d.Order,
                }));
        // Runs after the optimistic tail, using the snapshot taken before the request.
        if (shouldTransitionOrder && open is not null) ApplyServedTransitionOrder(o, open);
        // Runs whether or not post was given, so the pending mark is always dropped once the
        // request returns.
        SetDetail(d => d with
        {
            PendingItemActions = Minus(d.PendingItemActions, lineId),
            Flash = HandleResult(res, label),
        });
    }

    private async Task<(SignalResult, string)> CancelOrderActionAsync(
        OrderSummary o, string reason, CancelledBy by, string? expectStatus)
    {
        var res = await Actions.CancelOrderAsync(
            OrderFolder(o.LocationId), o.OrderId, reason, by, default, null, expectStatus);
        return (res, Strings["FlashOrderCancelled"]);
    }

    private async Task<(SignalResult, string)> AcceptOrderActionAsync(OrderSummary o, OrderFile? open)
    {
        var lines = await OrderAcceptance.ResolveAcceptLineIdsAsync(o.OrderId, open, async () =>
        {
            // The canonical read is cut off after 15 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            return await _orders.FetchOrderDetailsAsync(OrderFolder(o.LocationId), o.OrderId, cts.Token);
        });
        // A failed read is only logged, and acceptance still goes ahead with whatever LineIds came
        // back.
        if (lines.Failure != null)
            _log.Warn("orders", $"acceptOrder: канон {o.OrderId} не прочитан — приём без позиций", lines.Failure);
        var by = AcceptancePolicy?.AcceptedBy;
        // The attempt is noted, and an expected status is sent, only when the policy names who
        // accepts.
        if (by is not null) NoteAcceptAttempt(o.OrderId);
        var res = await Actions.AcceptOrderAsync(
            OrderFolder(o.LocationId), o.OrderId, lines.LineIds, default, by,
            by is null ? null : OrderAcceptanceInputs.ExpectStatusFor(o));
        return (res, Strings["FlashSentToKitchen"]);
    }

    private void ApplyAcceptedLines(OrderFile open, HashSet<string> lineIds)
    {
        // Built from the given open snapshot rather than d.Order. The status becomes in_progress
        // even if lineIds is empty.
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

    private void RestoreWaiterCall(OrderSummary o, WaiterCallInfo? callInfo)
    {
        // With a null callInfo, the existing WaiterCalls entry is kept as it is.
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
        // 20000 ms, so the call is cleared 20 seconds after acknowledgement.
        await _delay(20000, ct);
        SetOrders(u => u with
        {
            AcknowledgedWaiterCalls = Minus(u.AcknowledgedWaiterCalls, o.OrderId),
            Orders = u.Orders.Select(x => x.OrderId == o.OrderId ? x with { WaiterCallActive = false } : x).ToList(),
            WaiterCalls = u.WaiterCalls.Where(kv => kv.Key != o.OrderId).ToDictionary(kv => kv.Key, kv => kv.Value),
        });
    }
}

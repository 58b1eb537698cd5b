/*
 * Applies status changes for order lines, whole orders and waiter calls optimistically in the
 * waiter monitor. Each action first writes the expected state through SetDetail or SetOrders, then
 * sends the command through Actions. A result code other than Ok or Received undoes the local
 * change and hands a retry delegate to ShowUnconfirmed; an accepted result is passed to
 * WatchConfirmation or settled at once. Item overrides carry a 30-second expiry, and line ids stay
 * in PendingItemActions while their command is in flight.
 */
using Garvora.Core;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Logic;

namespace Garvora.Orders.State;

/// <summary>Controller for the waiter orders monitor.</summary>
public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    /// <summary>Changes the status of an item (takes it over locally for the optimistic-UI window).</summary>
    public async Task ChangeItemStatusAsync(OrderSummary o, string lineId, string workflowStatus)
    {
        // EnsureOpenAsync may return null; the order in the detail is then left untouched, but the
        // override and the pending marker are still recorded.
        var open = await EnsureOpenAsync(o);
        // The whole order moves to in_progress only when a line is started while the order is
        // still new, synced or accepted.
        var shouldTransitionOrder = workflowStatus == "in_progress" &&
                                    o.Status is "new" or "synced" or "accepted";
        // Snapshot of the line before the change, used to restore it on rejection and as the
        // fallback when confirmation brings no fresh copy.
        var previousItem = open?.Items.FirstOrDefault(i => i.LineId == lineId);
        var locked = false;

        // A served item is complete.
        var completed = workflowStatus == "served";
        // The override expires 30 seconds from now, in Unix seconds: at 1000 it expires at 1030.
        var ov = new ItemStatusOverride(workflowStatus, locked, completed,
            DateTimeOffset.UtcNow.AddSeconds(30).ToUnixTimeSeconds());
        // Written before the command is sent, so the card shows the new status at once and the
        // line is marked pending.
        SetDetail(d => d with
        {
            Order = open == null ? d.Order : open with
            {
                Items = open.Items.Select(i => i.LineId == lineId
                    ? i with { WorkflowStatus = workflowStatus, Locked = locked, Completed = completed }
                    : i).ToList(),
                Status = shouldTransitionOrder ? "in_progress" : open.Status
            },
            ItemOverrides = With(d.ItemOverrides, lineId, ov),
            PendingItemActions = Plus(d.PendingItemActions, lineId)
        });
        var res = await Actions.ChangeItemStatusAsync(OrderFolder(o.LocationId), o.OrderId, lineId,
            workflowStatus);
        // Sending a line to accepted reports it as sent to the kitchen; any other status reports a
        // plain update.
        var label = Strings[workflowStatus == "accepted" ? "FlashSentToKitchen" : "FlashItemUpdated"];
        if (res.Code is not (ResultCode.Ok or ResultCode.Received))
        {
            // When ShowUnconfirmed returns non-null, the flash is set to null. The previous line
            // is put back into the current d.Order, not into open, so other changes made meanwhile
            // are kept.
            var rejected = ShowUnconfirmed(o, res, () => ChangeItemStatusAsync(o, lineId, workflowStatus));
            SetDetail(d => d with
            {
                PendingItemActions = Minus(d.PendingItemActions, lineId),
                ItemOverrides = Without(d.ItemOverrides, [lineId]),
                Flash = rejected != null ? null : HandleResult(res, label),
                Order = d.Order == null || previousItem == null ? d.Order : d.Order with
                {
                    Items = d.Order.Items.Select(i => i.LineId == lineId ? previousItem : i).ToList()
                }
            });
            return;
        }

        // On success only the pending marker is cleared; the override stays until the confirmation
        // callback removes it.
        SetDetail(d => d with
        {
            PendingItemActions = Minus(d.PendingItemActions, lineId),
            Flash = HandleResult(res, label)
        });
        WatchConfirmation(o, res, fresh =>
        {
            if (workflowStatus == "served")
            {
                // Called with the ItemId of the line as it was before the change, which is null if
                // the line was not found.
                UnnoteServed(o.OrderId, previousItem?.ItemId);
            }

            // Prefers the server's copy of the line; if fresh is null or lacks the line, the
            // pre-change snapshot is restored instead.
            var canonItem = fresh?.Items.FirstOrDefault(i => i.LineId == lineId) ?? previousItem;
            SetDetail(d => d with
            {
                ItemOverrides = Without(d.ItemOverrides, [lineId]),
                Order = d.Order == null || canonItem == null ? d.Order : d.Order with
                {
                    Items = d.Order.Items.Select(i => i.LineId == lineId ? canonItem : i).ToList()
                }
            });
        }, () => ChangeItemStatusAsync(o, lineId, workflowStatus));
    }

    /// <summary>
    /// Accepts the whole order with the canonical line ids and moves it to in_progress; when the order file
    /// cannot be read, the order is accepted without lines.
    /// </summary>
    public async Task<(SignalResult Result, string Flash)> AcceptOrderAsync(OrderSummary o)
    {
        var open = await EnsureOpenAsync(o);
        if (open != null)
        {
            // The ids come from the open order itself, so every line of that order is shown as
            // accepted, locked and not completed.
            var lineIds = open.Items.Select(i => i.LineId).ToHashSet();
            SetDetail(d => d with
            {
                Order = open with
                {
                    Status = "in_progress",
                    Items = open.Items.Select(i => lineIds.Contains(i.LineId)
                        ? i with { WorkflowStatus = "accepted", Locked = true, Completed = false }
                        : i).ToList()
                }
            });
        }

        // The fetch delegate gets its own 15-second cancellation, so a slow read of the order file
        // cannot stall acceptance indefinitely.
        var accept = await OrderAcceptance.ResolveAcceptLineIdsAsync(o.OrderId, open, async () =>
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            return await _orders.FetchOrderDetailsAsync(OrderFolder(o.LocationId), o.OrderId, cts.Token);
        });
        // A failed read is only logged; the command below is still sent with whatever LineIds the
        // resolver returned.
        if (accept.Failure != null)
        {
            _log.Warn("orders", $"acceptOrder: канон {o.OrderId} не прочитан — приём без позиций", accept.Failure);
        }

        var result = await Actions.AcceptOrderAsync(OrderFolder(o.LocationId), o.OrderId, accept.LineIds);
        // Unlike the other actions, this one sets no flash itself and returns the result and label
        // to the caller.
        return (result, Strings["FlashSentToKitchen"]);
    }

    /// <summary>
    /// Hides the waiter call locally, asks the server side to clear it and drops it from the list once the
    /// remote read has had time to catch up.
    /// </summary>
    public async Task DismissWaiterAsync(OrderSummary o)
    {
        // The call is hidden locally before the server is asked to clear it.
        SetOrders(u => u with { AcknowledgedWaiterCalls = Plus(u.AcknowledgedWaiterCalls, o.OrderId) });
        var res = await Actions.AckWaiterCallAsync(OrderFolder(o.LocationId), o.OrderId);
        if (res.Code is not (ResultCode.Ok or ResultCode.Received))
        {
            // A rejected request makes the call visible again.
            SetOrders(u => u with { AcknowledgedWaiterCalls = Minus(u.AcknowledgedWaiterCalls, o.OrderId) });
            ShowUnconfirmed(o, res, () => DismissWaiterAsync(o));
            return;
        }

        // This callback clears the call and drops its saved call info once the server confirms.
        WatchConfirmation(o, res, _ => SetOrders(u => u with
        {
            AcknowledgedWaiterCalls = Minus(u.AcknowledgedWaiterCalls, o.OrderId),
            Orders = u.Orders.Select(x => x.OrderId == o.OrderId ? x with { WaiterCallActive = false } : x)
                .ToList(),
            WaiterCalls = u.WaiterCalls.Where(kv => kv.Key != o.OrderId)
                .ToDictionary(kv => kv.Key, kv => kv.Value)
        }), () => DismissWaiterAsync(o));

        // After the wait, applies the same clearing as the confirmation callback, so the call
        // leaves the list even if confirmation never arrives.
        async Task ResolveRemoteAfterDelayAsync(CancellationToken ct)
        {
            await _delay(20000, ct);
            SetOrders(u => u with
            {
                AcknowledgedWaiterCalls = Minus(u.AcknowledgedWaiterCalls, o.OrderId),
                Orders = u.Orders.Select(x => x.OrderId == o.OrderId ? x with { WaiterCallActive = false } : x).ToList(),
                WaiterCalls = u.WaiterCalls.Where(kv => kv.Key != o.OrderId)
                    .ToDictionary(kv => kv.Key, kv => kv.Value)
            });
        }

        // The method does not finish until _delay with 20000 completes, and CancellationToken.None
        // means this wait cannot be cancelled.
        await ResolveRemoteAfterDelayAsync(CancellationToken.None);
    }

    /// <summary>
    /// Applies a status change to several lines at once, so the card does not flash back to the previous
    /// status while the command is in progress.
    /// </summary>
    private async Task ChangeItemsStatusAsync(OrderSummary o, IEnumerable<string> lineIds, string workflowStatus)
    {
        // Materialized once, so the enumerable is not read again and the retry delegate gets the
        // same ids.
        var ids = lineIds.ToList();
        // An empty batch sends nothing and changes no state.
        if (ids.Count == 0)
        {
            return;
        }

        var set = ids.ToHashSet();
        var locked = false;
        // A served item is complete.
        var completed = workflowStatus == "served";
        // One expiry shared by every line in the batch.
        var expires = DateTimeOffset.UtcNow.AddSeconds(30).ToUnixTimeSeconds();
        var open = await EnsureOpenAsync(o);
        // Unlike the single-line method, this never changes the order's own status.
        SetDetail(d => d with
        {
            Order = open == null ? d.Order : open with
            {
                Items = open.Items.Select(i => set.Contains(i.LineId)
                    ? i with { WorkflowStatus = workflowStatus, Locked = locked, Completed = completed }
                    : i).ToList()
            },
            ItemOverrides = ids.Aggregate(d.ItemOverrides,
                (acc, id) => With(acc, id, new ItemStatusOverride(workflowStatus, locked, completed, expires))),
            PendingItemActions = new HashSet<string>(d.PendingItemActions.Concat(ids))
        });

        var res = await Actions.ChangeItemsStatusAsync(OrderFolder(o.LocationId), o.OrderId, ids,
            workflowStatus);
        var label = Strings["FlashItemUpdated"];
        // The flash carries the line count, so three lines give the label followed by " (3)".
        var flash = $"{label} ({ids.Count})";
        if (res.Code is not (ResultCode.Ok or ResultCode.Received))
        {
            var rejected = ShowUnconfirmed(o, res, () => ChangeItemsStatusAsync(o, ids, workflowStatus));
            // The rollback reads the previous states from the order file rather than from a local
            // snapshot.
            await ChangeItemsStatusRollbackAsync(o, ids, rejected != null ? null : HandleResult(res, label));
            return;
        }

        if (workflowStatus == "served")
        {
            // Only the ItemId of the first matching line in the open order is passed on.
            UnnoteServed(o.OrderId, open?.Items.FirstOrDefault(i => set.Contains(i.LineId))?.ItemId);
        }

        // No confirmation watch follows, so the overrides written above are not removed here on
        // success.
        SetDetail(d => d with
        {
            PendingItemActions = new HashSet<string>(d.PendingItemActions.Except(ids)),
            Flash = flash
        });
    }

    /// <summary>
    /// On rejection, rolls the lines back to their previous state as read from the order file.
    /// </summary>
    private async Task ChangeItemsStatusRollbackAsync(OrderSummary o, IReadOnlyList<string> ids, string? flash)
    {
        if (ids.Count == 0)
        {
            return;
        }

        // Lines missing from the returned map keep their current state in the rollback below,
        // through GetValueOrDefault falling back to the existing item.
        var previous = await ReadKitchenStatesAsync(o, ids);
        SetDetail(d => d with
        {
            PendingItemActions = new HashSet<string>(d.PendingItemActions.Except(ids)),
            ItemOverrides = Without(d.ItemOverrides, ids),
            Order = d.Order == null ? null : d.Order with
            {
                Items = d.Order.Items.Select(i => previous.GetValueOrDefault(i.LineId) ?? i).ToList()
            },
            Flash = flash
        });
    }
}

/*
 * Applies workflow status changes to one or more items of an order and marks whole orders as
 * awaiting pickup. An item change first writes an expiring override into the detail state so the
 * new status shows at once. It then checks writer trust and sends the write through Actions. On
 * success it may move the order to in_progress, sets a flash message and, for a single item,
 * confirms against the canonical order. On failure the overrides are cleared or reverted.
 */
using System.Text.Json;
using Garvora.Auth;
using Garvora.Core;
using Garvora.Core.Models;
using Garvora.Orders.Confirm;
using Garvora.Orders.Logic;

namespace Garvora.Orders.State;

public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    /// <summary>Marks the order as awaiting pickup through the shared order-action flow.</summary>
    public Task MarkAwaitingPickupAsync(OrderSummary o)
    {
        return Run();

        // Passes the status key and a delegate that returns both the write result and the flash
        // text for the shared action flow.
        Task Run() => RunOrderActionAsync(o, "awaiting_pickup", true,
            async () => (await Actions.MarkAwaitingPickupAsync(OrderFolder(o.LocationId), o.OrderId),
                Strings["FlashAwaitingPickup"]),
            null, null);
    }

    private static bool AdvancesOrder(OrderFile? open, OrderSummary o, string workflowStatus)
    {
        // The open order's status takes precedence, then the summary's status. A blank summary
        // status counts as "new".
        var current = open?.Status ?? (string.IsNullOrWhiteSpace(o.Status) ? "new" : o.Status);
        var advancing = workflowStatus is not ("new" or "cancelled" or "rejected");
        // True only when the order has not yet started and the target is a forward status. For
        // example, current "pending" with target "served" gives true, while current "in_progress"
        // gives false.
        return (current is "new" or "pending" || string.IsNullOrWhiteSpace(current)) & advancing;
    }

    /// <summary>Changes one item's workflow status optimistically, then writes it and either
    /// confirms against the canonical order or reports the rejection.</summary>
    public async Task ChangeItemStatusAsync(OrderSummary o, string lineId, string workflowStatus)
    {
        var open = Detail.Order;
        var shouldTransitionOrder = AdvancesOrder(open, o, workflowStatus);
        // Every status except new, rejected and cancelled locks the item; only served and paid
        // mark it completed.
        var locked = workflowStatus is not ("new" or "rejected" or "cancelled");
        var completed = workflowStatus is "served" or "paid";
        var ov = new ItemStatusOverride(workflowStatus, locked, completed, NowMs + ItemOverrideTtlMs);
        // Captured before the optimistic update, because the confirm target, the served note and
        // the messages need the item's prior state.
        var previousItem = open?.Items.FirstOrDefault(i => i.LineId == lineId);
        // Drops any existing override for this line before appending, so ToDictionary never sees a
        // duplicate key.
        SetDetail(d => d with
        {
            ItemOverrides = d.ItemOverrides.Where(p => p.Key != lineId)
                .Append(KeyValuePair.Create<string, ItemOverride>(lineId, ov)).ToDictionary(),
        });

        var trusted = await EnsureWriterTrustAsync();
        SignalResult res;
        if (trusted)
        {
            res = await Actions.UpdateItemStatusAsync(
                OrderFolder(o.LocationId), o.OrderId, lineId, workflowStatus, shouldTransitionOrder);
        }
        else
        {
            // The retry callback reruns the whole change, including the optimistic override.
            NoteNoStaffAccess(o, () => _ = ChangeItemStatusAsync(o, lineId, workflowStatus));
            res = new SignalResult(false, "failed", null, Strings["StaffAccessWarning"], null);
        }

        var label = Strings["FlashItemPrefix"] + ": " + workflowStatus;
        // The order is shown as in_progress only when the write succeeded and the order was meant
        // to advance.
        if (res.Success & shouldTransitionOrder)
            OverrideStatus(o.OrderId, "in_progress");
        if (res.Success)
        {
            SetDetail(d => d with { Flash = label });
            if (workflowStatus == "served" && previousItem is not null)
                NoteServed(o.OrderId, [previousItem]);
            var target = new ConfirmTarget.ItemStatus(o.OrderId, lineId, previousItem?.WorkflowStatus, workflowStatus);
            // Both callbacks remove this line's override. The second also adopts the canonical
            // order when one is supplied.
            ConfirmByCanon(o, target,
                () => SetDetail(d => d with { ItemOverrides = d.ItemOverrides.Where(p => p.Key != lineId).ToDictionary() }),
                canon => SetDetail(d => d with
                {
                    Order = canon ?? d.Order,
                    ItemOverrides = d.ItemOverrides.Where(p => p.Key != lineId).ToDictionary(),
                }),
                previousItem?.ItemName, null);
        }
        else
        {
            // Joins the item name and the result message with " · ", skipping any that are null or
            // empty.
            var detail = string.Join(" · ",
                new[] { previousItem?.ItemName, HandleResult(res, label) }.Where(x => !string.IsNullOrEmpty(x)));
            var rejected = ActionConfirm.RejectedActionNotice(
                Options.PersistRejectedActions, trusted, res,
                new ConfirmTarget.ItemStatus(o.OrderId, lineId, previousItem?.WorkflowStatus, workflowStatus).Key,
                o, detail, () => _ = ChangeItemStatusAsync(o, lineId, workflowStatus));
            // A null notice means nothing is added, but the override is still cleared below.
            if (rejected is not null) AddNotice(rejected);
            SetDetail(d => d with
            {
                ItemOverrides = d.ItemOverrides.Where(p => p.Key != lineId).ToDictionary(),
            });
        }
    }

    /// <summary>Changes the workflow status of several items at once; a single item goes
    /// through <see cref="ChangeItemStatusAsync"/>, a failed write reverts the items.</summary>
    public async Task ChangeItemsStatusAsync(OrderSummary o, IReadOnlyList<string> lineIds, string workflowStatus)
    {
        // Duplicate ids are collapsed, and an empty list returns without touching state.
        var ids = lineIds.Distinct().ToList();
        if (ids.Count == 0) return;
        if (ids.Count == 1)
        {
            await ChangeItemStatusAsync(o, ids[0], workflowStatus);
            return;
        }

        var open = Detail.Order;
        var locked = workflowStatus is not ("new" or "rejected" or "cancelled");
        var completed = workflowStatus is "served" or "paid";
        var expires = NowMs + ItemOverrideTtlMs;
        var set = ids.ToHashSet();
        // Holds the first matching item per line id. Ids absent from the open order are missing
        // here, and with no open order the dictionary is empty.
        var previous = open?.Items
            .Where(i => set.Contains(i.LineId))
            .GroupBy(i => i.LineId)
            .ToDictionary(g => g.Key, g => g.First())
            ?? new Dictionary<string, OrderItem>();
        SetDetail(d => d with
        {
            ItemOverrides = d.ItemOverrides.Where(p => !set.Contains(p.Key))
                .Concat(ids.Select(id => KeyValuePair.Create<string, ItemOverride>(
                    id, new ItemStatusOverride(workflowStatus, locked, completed, expires))))
                .ToDictionary(),
        });

        // Without writer trust, nothing is written and the items revert at once.
        if (!await EnsureWriterTrustAsync())
        {
            NoteNoStaffAccess(o, () => _ = ChangeItemsStatusAsync(o, ids, workflowStatus));
            RevertItems(ids, previous, Strings["StaffAccessWarning"]);
            return;
        }

        var shouldTransitionOrder = AdvancesOrder(open, o, workflowStatus);
        var res = await Actions.UpdateItemsStatusAsync(
            OrderFolder(o.LocationId), o.OrderId, ids, workflowStatus, shouldTransitionOrder);
        var flash = HandleResult(res, $"{Strings["FlashItemPrefix"]}: {workflowStatus} × {ids.Count}");
        if (res.Success)
        {
            if (shouldTransitionOrder)
                OverrideStatus(o.OrderId, "in_progress");
            SetDetail(d => d with { Flash = flash });
            // Only items found in the open order are noted as served.
            if (workflowStatus == "served")
                NoteServed(o.OrderId, [.. previous.Values]);
        }
        else
        {
            // Restores the items from the captured previous state and shows the failure text.
            RevertItems(ids, previous, flash);
        }
    }
}

/*
 * Keeps the orders roster and the open order detail in step with live updates, and runs the
 * table-transfer and precheck actions. Optimistic overlays (served marks, table overrides and
 * timed item overrides) are written under _lock and published through SetOrders, SetDetail or
 * OrdersChanged. Remote status and append messages only touch the detail when its order id matches
 * case-insensitively. Parsed websocket lines are compared against _lastItemStatus, which
 * SeedItemBaseline fills from open orders. A transfer is shown at once, reverted if the server
 * call fails, and handed to ConfirmByCanon when it succeeds.
 */
using System.Text.Json.Nodes;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Orders.Confirm;
using Garvora.Orders.Logic;

namespace Garvora.Orders.State;

public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    /// <summary>Overlay a served mark on the roster entry for every line that was ready.</summary>
    private void NoteServed(string orderId, IReadOnlyList<OrderItem> previous)
    {
        // Only lines whose status is exactly "ready" qualify; with none, the roster is untouched
        // and OrdersChanged is not raised.
        List<string> servable = previous.Where(i => i.WorkflowStatus == "ready").Select(i => i.ItemId).ToList();
        if (servable.Count == 0)
        {
            return;
        }
        // Read once, so every mark made in this call carries the same timestamp.
        long now = NowMs;
        using (_lock.EnterScope())
        {
            OrderSummary? shown = _ui.Orders.FirstOrDefault(o => o.OrderId == orderId);
            if (shown is null)
            {
                // If the order is not in the roster, no marks are recorded at all.
                return;
            }
            foreach (string itemId in servable)
            {
                // n counts earlier marks for the same order and line, so serving a line a second
                // time passes n = 1 to ServedOverlay.Mark.
                int n = _servedMarks.Count(m => m.OrderId == orderId && m.ItemId == itemId);
                _servedMarks.Add(ServedOverlay.Mark(shown, itemId, n, now, ItemOverrideTtlMs));
                // Each flip builds on the previous result, so several lines accumulate on one
                // summary that then replaces the roster entry by id.
                shown = ServedOverlay.FlipOne(shown, itemId);
            }
            OrderSummary flipped = shown;
            _ui = _ui with { Orders = [.. _ui.Orders.Select(o => o.OrderId == orderId ? flipped : o)] };
        }
        // Raised after the lock is released.
        OrdersChanged?.Invoke(Orders);
    }

    /// <summary>Drop the newest served mark of this line.</summary>
    private void UnnoteServed(string orderId, string? itemId)
    {
        if (itemId is null)
        {
            return;
        }
        using (_lock.EnterScope())
        {
            // NoteServed appends marks, so the last match is the newest; any earlier marks for the
            // same line stay.
            int i = _servedMarks.FindLastIndex(m => m.OrderId == orderId && m.ItemId == itemId);
            if (i >= 0)
            {
                _servedMarks.RemoveAt(i);
            }
        }
    }

    // ---------------- remote apply ---------------

    /// <summary>
    /// Apply a detected status change to the open detail: recompute locked/completed
    /// from the new status and record a timed item override.
    /// </summary>
    public void ApplyRemoteStatusChange(string orderId, string lineId, string workflowStatus)
    {
        OrderFile? open = Detail.Order;
        if (open is null || !string.Equals(open.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // For example, "ready" gives locked true and completed false, "paid" gives both true, and
        // "new" gives both false.
        bool locked = workflowStatus is not ("new" or "rejected" or "cancelled");
        bool completed = workflowStatus is "served" or "paid";

        // The override is keyed by lineId and replaces any earlier override for that line,
        // expiring ItemOverrideTtlMs after now.
        SetDetail(d => d with
        {
            Order = open with
            {
                Items = [.. open.Items.Select(i => i.LineId != lineId
                    ? i
                    : i with { WorkflowStatus = workflowStatus, Locked = locked, Completed = completed })]
            },
            ItemOverrides = With(d.ItemOverrides, lineId, new ItemStatusOverride(workflowStatus, locked, completed, NowMs + ItemOverrideTtlMs))
        });
    }

    /// <summary>Append a newly streamed line to the open detail (dedup by lineId).</summary>
    public void ApplyRemoteAppend(string orderId, OrderItem item)
    {
        OrderFile? open = Detail.Order;
        if (open is null || !string.Equals(open.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // A repeated message for a lineId already present is ignored (ordinal comparison), so a
        // line is never added twice.
        if (open.Items.Any(i => i.LineId == item.LineId))
        {
            return;
        }
        SetDetail(d => d with { Order = open with { Items = [.. open.Items, item] } });
    }

    /// <summary>
    /// Copies before writing, so the caller's dictionary is left as is; an existing key is
    /// overwritten.
    /// </summary>
    private static IReadOnlyDictionary<string, ItemOverride> With(IReadOnlyDictionary<string, ItemOverride> d, string k, ItemOverride v)
    {
        return new Dictionary<string, ItemOverride>(d) { [k] = v };
    }

    /// <summary>
    /// Keys that are not present are skipped without error.
    /// </summary>
    private static IReadOnlyDictionary<string, ItemOverride> Without(IReadOnlyDictionary<string, ItemOverride> d, IEnumerable<string> keys)
    {
        Dictionary<string, ItemOverride> next = new(d);
        foreach (string key in keys)
        {
            next.Remove(key);
        }
        return next;
    }

    /// <summary>
    /// Yields the text only when the node is a JSON string; numbers, objects and JSON null give
    /// null.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static List<WsItem> ParseWsItems(JsonObject? data)
    {
        // Missing data, a missing "items" key or a non-array value all give an empty list.
        if (data?["items"] is not JsonArray arr)
        {
            return [];
        }
        List<WsItem> list = [];
        foreach (JsonNode? node in arr)
        {
            if (node is not JsonObject n)
            {
                continue;
            }
            // Entries that are not objects or lack a string lineId are dropped; a missing itemId
            // becomes "".
            string? lineId = Str(n["lineId"]);
            if (lineId is null)
            {
                continue;
            }
            list.Add(new WsItem(lineId, Str(n["itemId"]) ?? "", Str(n["itemName"]), Str(n["workflowStatus"])));
        }
        return list;
    }

    private void ScheduleTrailingListRead()
    {
        // Cancelling the pending read means a burst of calls ends in a single list fetch about 3.5
        // s after the last one.
        _trailing?.Cancel();
        // Linked to _life, so shutting down the controller also cancels the wait and the fetch.
        CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _trailing = cts;
        Launch(async ct =>
        {
            await _delay(3500, cts.Token);
            // Holding _wsMutex keeps this refresh from overlapping other work that takes the same
            // mutex.
            await _wsMutex.WaitAsync(cts.Token);
            try
            {
                IReadOnlyList<OrderSummary> fresh;
                try
                {
                    fresh = await _orders.FetchOrdersAsync(cts.Token);
                    SetOrders(u => WithFeed(u, Present(fresh, u.Locations)));
                    OnListSynced();
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    return;
                }
            }
            finally
            {
                _wsMutex.Release();
            }
        });
    }

    /// <summary>
    /// Seed the last-known item statuses from the files of up to 30 open orders;
    /// statuses already known are kept.
    /// </summary>
    public void SeedItemBaseline()
    {
        // A blank status counts as "new"; at most the first 30 orders not in the closed set are
        // taken, captured before the background work starts.
        IReadOnlyList<OrderSummary> open = Orders.Orders.Where(o => !Garvora.Orders.Logic.OrderStatuses.Closed.Contains(string.IsNullOrWhiteSpace(o.Status) ? "new" : o.Status)).Take(30).ToList();
        Launch(async ct =>
        {
            foreach (OrderSummary o in open)
            {
                OrderFile file;
                try
                {
                    // Orders are fetched one after another, not in parallel.
                    file = await _orders.FetchOrderDetailsAsync(OrderFolder(o.LocationId), o.OrderId, ct);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the whole seeding; any other failure only skips that
                    // order.
                    throw;
                }
                catch
                {
                    continue;
                }
                using (_lock.EnterScope())
                {
                    foreach (OrderItem i in file.Items)
                    {
                        if (i.WorkflowStatus is { } w)
                        {
                            // The key is orderId:lineId, and TryAdd keeps a status already
                            // recorded for it.
                            _lastItemStatus.TryAdd(o.OrderId + ":" + i.LineId, w);
                        }
                    }
                }
            }
        });
    }

    private void EmitOrderAlerts(OrderSummary entry, WsAlertDecision decision, string? reason)
    {
        // Both alerts can fire from a single decision.
        if (decision.NewOrder)
        {
            OrderAlertRaised?.Invoke(new OrderAlert(OrderAlert.AlertKind.NewOrder, entry.OrderId, entry.OrderNumber, entry.QrCode, entry.QrCodeName, entry.WaiterSub, null));
        }
        if (decision.Call)
        {
            // An explicit reason wins; otherwise the reason of the order's current waiter call is
            // used, or null.
            OrderAlertRaised?.Invoke(new OrderAlert(OrderAlert.AlertKind.WaiterCall, entry.OrderId, entry.OrderNumber, entry.QrCode, entry.QrCodeName, entry.WaiterSub, reason ?? Orders.WaiterCalls.GetValueOrDefault(entry.OrderId)?.Reason));
        }
    }

    private void EmitItemTransitions(string orderId, IReadOnlyList<WsItem> items, OrderSummary? entry)
    {
        foreach (WsItem item in items)
        {
            if (item.WorkflowStatus is { } newStatus)
            {
                ReadyTransition? transition;
                // _lastItemStatus is shared with SeedItemBaseline, so it is read under the lock.
                using (_lock.EnterScope())
                {
                    transition = OrdersStateLogic.DetectReadyTransition(_lastItemStatus, orderId, item.LineId, newStatus);
                }
                if (transition is not null)
                {
                    // Without a roster entry the event carries order number 0 and an empty
                    // location.
                    ItemEventRaised?.Invoke(new ItemEvent(orderId, entry?.OrderNumber ?? 0, entry?.LocationId ?? "", entry?.QrCode, entry?.QrCodeName, item.LineId, item.ItemId, item.ItemName, newStatus, entry?.WaiterSub));
                }
            }
        }
    }

    /// <summary>Transfer this order to another table.</summary>
    public async Task<SignalResult> TransferOrderToTableAsync(OrderSummary o, string toCode, string toName, string? unconfirmedText, string? flashText)
    {
        // A blocked transfer fails without changing any state or calling the server.
        TransferBlockReason? reason = TableTransfer.Block(o, toCode, o.LocationId);
        if (reason is not null)
        {
            return new SignalResult(false, "failed", null, reason.ToString(), null);
        }
        // The pending flag is set before the trust check and cleared on every path after it.
        SetDetail(d => d with { PendingOrderAction = true });

        bool mayWrite = await EnsureWriterTrustAsync();
        if (!mayWrite)
        {
            SetDetail(d => d with { PendingOrderAction = false });
            // The retry closure lets the transfer be rerun once staff access is available.
            NoteNoStaffAccess(o, () => TransferOrderToTableAsync(o, toCode, toName, unconfirmedText, flashText));
            return new SignalResult(false, "failed", null, Strings!["NoStaffAccess"], null);
        }

        // The current table is kept so that a failed call can restore it.
        string? beforeCode = o.QrCode;
        string? beforeName = o.QrCodeName;
        // The new table is shown right away, with a timed override, before the server answers.
        ApplyTable(o.OrderId, toCode, toName, StatusOverrideTtlMs);
        SignalResult res = await Actions.TransferToTableAsync(OrderFolder(o.LocationId), o.OrderId, toCode, toName);
        SetDetail(d => d with { PendingOrderAction = false, Flash = HandleResult(res, flashText) });
        if (!res.Success)
        {
            RevertTable(o.OrderId, beforeCode, beforeName);
            return res;
        }
        // The revert prefers freshly read table values over the ones captured here; once
        // confirmed, the override is dropped.
        ConfirmByCanon(o, new Garvora.Orders.Confirm.ConfirmTarget.TableTransfer(o.OrderId, beforeCode, toCode, unconfirmedText), () => TransferOrderToTableAsync(o, toCode, toName, unconfirmedText, flashText), fresh => RevertTable(o.OrderId, fresh?.QrCode ?? beforeCode, fresh?.QrCodeName ?? beforeName), null, outcome =>
        {
            if (outcome == CanonOutcome.Confirmed)
            {
                using (_lock.EnterScope())
                {
                    _tableOverrides.Remove(o.OrderId);
                }
            }
        });
        return res;
    }

    private void ApplyTable(string orderId, string? code, string? name, long ttlMs)
    {
        // An override is stored only for a positive TTL and a non-null code; RevertTable passes 0,
        // so only the displayed values change.
        if (ttlMs > 0 && code is not null)
        {
            using (_lock.EnterScope())
            {
                _tableOverrides[orderId] = (code, name ?? "", NowMs + ttlMs);
            }
        }

        // The roster is matched by ordinal id, whereas the detail below is matched
        // case-insensitively.
        SetOrders(u => u with { Orders = [.. u.Orders.Select(o => o.OrderId == orderId ? o with { QrCode = code, QrCodeName = name } : o)] });

        OrderFile? open = Detail.Order;
        if (open is not null && string.Equals(open.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
        {
            SetDetail(d => d with { Order = d.Order! with { QrCode = code, QrCodeName = name } });
        }
    }

    private void RevertTable(string orderId, string? code, string? name)
    {
        using (_lock.EnterScope())
        {
            // The override is removed first, so the old expiry cannot keep masking the restored
            // table.
            _tableOverrides.Remove(orderId);
        }
        ApplyTable(orderId, code, name, 0);
    }

    /// <summary>Record the precheck timestamp; on success the open detail's posPayment is patched.</summary>
    public async Task<SignalResult> MarkPrecheckPrintedAsync(OrderSummary o, string precheckAt)
    {
        // Unlike the transfer, no pending flag is set and no retry is recorded.
        if (!await EnsureWriterTrustAsync())
        {
            return new SignalResult(false, "failed", null, Strings!["NoStaffAccess"], null);
        }
        SignalResult res = await Actions.MarkPrecheckAsync(OrderFolder(o.LocationId), o.OrderId, precheckAt);
        if (res.Success)
        {
            OrderFile? open = Detail.Order;
            if (open is not null && string.Equals(open.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase))
            {
                // A default OrderPosPayment is created when the order has none, then only
                // PrecheckAt is set.
                SetDetail(d => d with { Order = open with { PosPayment = (open.PosPayment ?? new OrderPosPayment()) with { PrecheckAt = precheckAt } } });
            }
        }
        return res;
    }

    /// <summary>
    /// One parsed line from a websocket payload; ItemId is never null, but the name and status may
    /// be.
    /// </summary>
    private sealed record WsItem(string LineId, string ItemId, string? ItemName, string? WorkflowStatus);
}

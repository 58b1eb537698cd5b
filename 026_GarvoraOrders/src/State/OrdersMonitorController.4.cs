/*
 * Keeps the monitor's order list and open order detail in step with realtime frames, remote item
 * changes and local actions. Frames are parsed first, then handled on a background task under
 * _wsMutex, which a delayed trailing list read also takes. Local state changes through
 * SetOrders/SetDetail or under _lock, and items or tables changed optimistically get time-limited
 * override entries. Later events are raised from the refreshed state: new-order and waiter-call
 * alerts, and item transitions checked against _lastItemStatus, which SeedItemBaseline pre-fills.
 */
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Orders;
using Garvora.Orders.Confirm;
using Garvora.Orders.Data;
using Garvora.Orders.Logic;
using Garvora.Orders.Signals;

namespace Garvora.Orders.State;

public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    /// <summary>
    /// Only items that were "ready" in the previous snapshot are flipped to served. Each flip adds
    /// a served mark whose sequence number is the count of earlier marks for the same order and
    /// item, so a repeat on one item gets the next number. The order is replaced in _ui and
    /// OrdersChanged is raised only if the order is still in the list; an unknown order returns
    /// inside the lock without raising it.
    /// </summary>
    void NoteServed(string orderId, IReadOnlyList<OrderItem> previous)
    {
        var ids = previous.Where(i => i.WorkflowStatus == "ready").Select(i => i.ItemId).ToList();
        if (ids.Count == 0) return;

        var now = NowMs;
        lock (_lock)
        {
            var cur = _ui.Orders.FirstOrDefault(x => x.OrderId == orderId);
            if (cur is null) return;
            foreach (var id in ids)
            {
                var existing = _servedMarks.Count(m => m.OrderId == orderId && m.ItemId == id);
                _servedMarks.Add(ServedOverlay.Mark(cur, id, existing, now, ItemOverrideTtlMs));
                cur = ServedOverlay.FlipOne(cur, id);
            }
            var s = cur;
            _ui = _ui with { Orders = _ui.Orders.Select(x => x.OrderId == orderId ? s : x).ToList() };
        }
        OrdersChanged?.Invoke(Orders);
    }

    /// <summary>
    /// Undoes a single NoteServed step by removing the most recent mark for the pair, so earlier
    /// marks stay. A null item id or a missing mark leaves everything unchanged.
    /// </summary>
    void UnnoteServed(string orderId, string? itemId)
    {
        if (itemId is null) return;
        lock (_lock)
        {
            var i = _servedMarks.FindLastIndex(m => m.OrderId == orderId && m.ItemId == itemId);
            if (i >= 0) _servedMarks.RemoveAt(i);
        }
    }

    /// <summary>
    /// Applies only when the changed order is the one open in detail, matched case-insensitively.
    /// For example "cooking" gives locked true and completed false, "new" gives both false, and
    /// "paid" gives both true. An item override expiring after ItemOverrideTtlMs is stored along
    /// with the item change.
    /// </summary>
    public void ApplyRemoteStatusChange(string orderId, string lineId, string workflowStatus)
    {
        var open = Detail.Order;
        if (open is null || !string.Equals(open.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
            return;

        var locked = workflowStatus is not ("new" or "rejected" or "cancelled");
        var completed = workflowStatus is "served" or "paid";

        SetDetail(d => d with
        {
            Order = open with
            {
                Items = open.Items.Select(i => i.LineId != lineId ? i
                    : i with { WorkflowStatus = workflowStatus, Locked = locked, Completed = completed }).ToList(),
            },
            ItemOverrides = With(d.ItemOverrides, lineId, new ItemStatusOverride(workflowStatus, locked, completed, NowMs + ItemOverrideTtlMs)),
        });
    }

    /// <summary>
    /// A line id already present is ignored, so a repeated append leaves one copy. The appended
    /// item is forced to locked, and AppendBlocked is set on the detail.
    /// </summary>
    public void ApplyRemoteAppend(string orderId, OrderItem item)
    {
        var open = Detail.Order;
        if (open is null || !string.Equals(open.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
            return;
        if (open.Items.Any(i => i.LineId == item.LineId)) return;

        SetDetail(d => d with
        {
            AppendBlocked = true,
            Order = open with { Items = [.. open.Items, item with { Locked = true }] },
        });
    }

    /// <summary>
    /// Copy-on-write helpers. The input dictionary is left untouched: With adds or replaces one
    /// key, and Without skips keys that are absent.
    /// </summary>
    static IReadOnlyDictionary<string, ItemOverride> With(IReadOnlyDictionary<string, ItemOverride> d, string k, ItemOverride v)
    { var n = new Dictionary<string, ItemOverride>(d) { [k] = v }; return n; }
    static IReadOnlyDictionary<string, ItemOverride> Without(IReadOnlyDictionary<string, ItemOverride> d, IEnumerable<string> keys)
    { var n = new Dictionary<string, ItemOverride>(d); foreach (var k in keys) n.Remove(k); return n; }

    /// <summary>
    /// Yields the text only for a JSON value that reads as a string. A missing node, an object or
    /// an array gives null.
    /// </summary>
    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Entries that are not objects or have no lineId are dropped. A missing itemId becomes an
    /// empty string, and a missing name or status stays null.
    /// </summary>
    static List<WsItem> ParseWsItems(JsonObject? data)
    {
        if (data?["items"] is not JsonArray arr) return [];
        var list = new List<WsItem>();
        foreach (var n in arr)
        {
            if (n is not JsonObject o) continue;
            var lineId = Str(o["lineId"]);
            if (lineId is null) continue;
            list.Add(new WsItem(lineId, Str(o["itemId"]) ?? "", Str(o["itemName"]), Str(o["workflowStatus"])));
        }
        return list;
    }

    /// <summary>
    /// The accept-conflict handler runs only on the first pass, so a retried frame does not handle
    /// the conflict again. Payload fields are read synchronously before the background task starts.
    /// </summary>
    internal void HandleWs(WsMessage msg, bool retry = false)
    {
        if (!WsFrameFilter.TouchesOrders(msg.Type)) return;
        if (!retry && msg.Type == "order:accept_conflict")
            HandleAcceptConflictFrame(msg.Data as JsonObject);

        var data = msg.Data as JsonObject;
        var orderId = Str(data?["orderId"]);
        var wsItems = ParseWsItems(data);
        var waiterCallTs = Str((data?["waiterCall"] as JsonObject)?["timestamp"]);
        var wsCall = WaiterCalls.ParseWs(data);
        var arrivedAt = NowMs;

        Launch(async ct =>
        {
            // The alert decision is taken before waiting on _wsMutex.
            var decision = WsAlerts.Evaluate(_orders, _lock, _lastItemStatus, orderId, waiterCallTs);

            await _wsMutex.WaitAsync(ct);
            try
            {
                // A frame without an orderId only releases the mutex, so no alerts or transitions
                // are emitted.
                if (orderId is not null)
                {
                    IReadOnlyList<WsItem> itemsForTransitions = wsItems;
                    try
                    {
                        var fresh = await _orders.FetchOrdersAsync(ct);
                        SetOrders(u => WithFeed(u, Present(fresh, u.Locations)));

                        // The list refresh above runs for every frame. The overlay, comment
                        // dismissal and per-item refetch below run only for frames this instance
                        // did not send.
                        if (!WsFrames.Own(msg, ConfiguredInstance.CurrentId()).IsYours)
                        {
                            var li = _orders.GetOrderListInfo(fresh, orderId);
                            if (li is not null)
                            {
                                var overlay = OverlayPrepared.Prepare(Orders, Detail, orderId, li.LatestWaiterComment, li.LatestChefComment, li.LatestActiveChefComment, NowMs);
                                SetOrders(u => WithFeed(overlay.Ui with { Views = OrdersReduce.MarkIssueAcknowledged(u.Views, orderId, OrderMode.Detect(Detail.Order, orderId)) }, Present(overlay.Processed, overlay.Ui.Locations, fresh)));
                                SetDetail(d => d with { Order = overlay.Detail, IssueNow = false });
                                // When the server reports the issue acknowledged but the local
                                // meta does not, the latest chef comment is marked dismissed,
                                // unless a hold exists for that comment or the order is not
                                // locally writable. A failed meta write is ignored.
                                if (li.IssueAcknowledged && !overlay.Detail.Meta.IssueAcknowledged)
                                {
                                    using var hold = _lock.EnterScope();
                                    if (!_issueHolds.Contains((orderId, li.LatestActiveChefComment!.Id))
                                        && _orders.IsOrderLocallyWritable(orderId) == true)
                                    {
                                        var dismissed = overlay.Detail.Meta with { LastChefCommentIdDismissed = overlay.Detail.Meta.LastChefCommentId };
                                        overlay = overlay with { Detail = overlay.Detail with { Meta = dismissed } };
                                        try { _orders.SetOrderMeta(_orders.GetOrderFolder(orderId), orderId, dismissed); } catch { }
                                    }
                                }
                            }
                            foreach (var it in wsItems)
                                if ((await _orders.FetchOrderItemAsync(orderId, it.LineId, ct)) is { } patched)
                                    ApplyRemoteStatusChange(orderId, it.LineId, patched.WorkflowStatus);
                            // Transitions then use the statuses from the fetched order detail for
                            // the frame's line ids instead of the frame's own statuses.
                            if (itemsForTransitions.Count > 0)
                                itemsForTransitions = (await _orders.FetchOrderDetailsAsync(fresh, orderId, ct)).Items
                                    .Where(i => itemsForTransitions.Any(w => w.LineId == i.LineId))
                                    .Select(i => new WsItem(i.LineId, i.ItemId, i.ItemName, i.WorkflowStatus))
                                    .ToList();
                        }
                    }
                    catch (OperationCanceledException) { return; }
                    catch { }

                    // Looked up after the fetch, so an order that this frame is the first to announce
                    // is found.
                    if (Orders.Orders.FirstOrDefault(o => o.OrderId == orderId) is { } entry)
                        EmitOrderAlerts(entry, decision, wsCall.Reason);
                    // The entry comes from _ui and may be null, in which case events carry
                    // defaults.
                    EmitItemTransitions(orderId, itemsForTransitions, _ui.Orders.FirstOrDefault(o => o.OrderId == orderId));
                }
            }
            finally { _wsMutex.Release(); }
        });
    }

    /// <summary>
    /// Each call cancels the pending read, so a burst of calls leads to one list fetch 3.5 seconds
    /// after the last call. The token is linked to _life, so disposal cancels it too, and the mutex
    /// keeps the read from interleaving with frame handling.
    /// </summary>
    void ScheduleTrailingListRead()
    {
        _trailing?.Cancel();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _trailing = cts;
        Launch(async _ =>
        {
            await _delay(3500, cts.Token);
            await _wsMutex.WaitAsync(cts.Token);
            try
            {
                try
                {
                    var fresh = await _orders.FetchOrdersAsync(cts.Token);
                    SetOrders(u => WithFeed(u, Present(fresh, u.Locations)));
                    OnListSynced();
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { /* ignore */ }
            }
            finally { _wsMutex.Release(); }
        });
    }

    /// <summary>
    /// Snapshots at most 30 open orders, treating a blank status as "new". TryAdd keeps any status
    /// already recorded under the "orderId:lineId" key, and an order whose detail fetch fails is
    /// skipped.
    /// </summary>
    public void SeedItemBaseline()
    {
        var open = Orders.Orders.Where(o => !OrderStatuses.Closed.Contains(string.IsNullOrWhiteSpace(o.Status) ? "new" : o.Status)).Take(30).ToList();
        Launch(async ct =>
        {
            foreach (var o in open)
            {
                OrderFile detail;
                try { detail = await _orders.FetchOrderDetailsAsync(OrderFolder(o.LocationId), o.OrderId, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException) { continue; }
                lock (_lock)
                    foreach (var it in detail.Items)
                        if (it.WorkflowStatus is { } ws) _lastItemStatus.TryAdd($"{o.OrderId}:{it.LineId}", ws);
            }
        });
    }

    /// <summary>
    /// Both alerts can fire for the same frame. The waiter-call reason falls back to the stored
    /// call for the order.
    /// </summary>
    void EmitOrderAlerts(OrderSummary entry, WsAlertDecision decision, string? reason)
    {
        if (decision.NewOrder)
            OrderAlertRaised?.Invoke(new OrderAlert(OrderAlert.AlertKind.NewOrder, entry.OrderId, entry.OrderNumber,
                entry.QrCode, entry.QrCodeName, entry.WaiterSub, null));
        if (decision.Call)
            OrderAlertRaised?.Invoke(new OrderAlert(OrderAlert.AlertKind.WaiterCall, entry.OrderId, entry.OrderNumber,
                entry.QrCode, entry.QrCodeName, entry.WaiterSub, reason ?? Orders.WaiterCalls.GetValueOrDefault(entry.OrderId)?.Reason));
    }

    /// <summary>
    /// Items without a status are skipped. The ready check runs under _lock because it reads the
    /// shared _lastItemStatus map, and a missing entry gives order number 0 and an empty location.
    /// </summary>
    void EmitItemTransitions(string orderId, IReadOnlyList<WsItem> items, OrderSummary? entry)
    {
        foreach (var it in items)
        {
            if (it.WorkflowStatus is not { } status) continue;
            ReadyTransition? tr;
            lock (_lock) tr = OrdersStateLogic.DetectReadyTransition(_lastItemStatus, orderId, it.LineId, status);
            if (tr is { } t)
                ItemEventRaised?.Invoke(new ItemEvent(orderId, entry?.OrderNumber ?? 0, entry?.LocationId ?? "",
                    entry?.QrCode, entry?.QrCodeName, it.LineId, it.ItemId, it.ItemName, status, entry?.WaiterSub));
        }
    }

    /// <summary>
    /// The new table is shown before the server call. A failed call restores the old code and name.
    /// After success, confirmation may later revert to the server's fresh values or to the old
    /// ones, and a Confirmed outcome drops the table override.
    /// </summary>
    public async Task<SignalResult> TransferOrderToTableAsync(OrderSummary o, string toCode, string toName, string unconfirmedText, string flashText)
    {
        if (TableTransfer.Block(o, toCode, o.LocationId) is { } block)
            return new SignalResult(false, "failed", null, block.ToString());

        SetDetail(d => d with { PendingOrderAction = true });
        // Without writer trust, the pending flag is cleared and the whole transfer is registered
        // for retry.
        if (!await EnsureWriterTrustAsync())
        {
            SetDetail(d => d with { PendingOrderAction = false });
            NoteNoStaffAccess(o, () => TransferOrderToTableAsync(o, toCode, toName, unconfirmedText, flashText));
            return new SignalResult(false, "failed", null, Strings["NoStaffAccess"]);
        }

        var beforeCode = o.QrCode;
        var beforeName = o.QrCodeName;
        ApplyTable(o.OrderId, toCode, toName, StatusOverrideTtlMs);

        var res = await Actions.TransferToTableAsync(OrderFolder(o.LocationId), o.OrderId, toCode, toName);
        SetDetail(d => d with { PendingOrderAction = false, Flash = HandleResult(res, flashText) });
        if (!res.Success) { RevertTable(o.OrderId, beforeCode, beforeName); return res; }
        ConfirmByCanon(o, new ConfirmTarget.TableTransfer(o.OrderId, beforeCode, toCode, unconfirmedText),
            () => TransferOrderToTableAsync(o, toCode, toName, unconfirmedText, flashText),
            fresh => RevertTable(o.OrderId, fresh?.QrCode ?? beforeCode, fresh?.QrCodeName ?? beforeName),
            null,
            outcome =>
            {
                if (outcome == CanonOutcome.Confirmed)
                    lock (_lock) _tableOverrides.Remove(o.OrderId);
            },
            null);
        return res;
    }

    /// <summary>
    /// A positive TTL with a non-null code records an override that expires at NowMs plus the TTL,
    /// with a null name stored as empty. A TTL of 0 only updates the list and the open detail.
    /// </summary>
    void ApplyTable(string orderId, string? code, string? name, long ttlMs)
    {
        if (ttlMs > 0 && code is not null)
            lock (_lock) _tableOverrides[orderId] = (code, name ?? "", NowMs + ttlMs);

        SetOrders(u => u with
        {
            Orders = u.Orders.Select(o => o.OrderId == orderId ? o with { QrCode = code, QrCodeName = name } : o).ToList(),
        });
        if (Detail.Order is { } open && string.Equals(open.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
            SetDetail(d => d with { Order = d.Order with { QrCode = code, QrCodeName = name } });
    }

    /// <summary>
    /// The override is removed first, and the TTL of 0 keeps ApplyTable from adding it back.
    /// </summary>
    void RevertTable(string orderId, string? code, string? name)
    {
        lock (_lock) _tableOverrides.Remove(orderId);
        ApplyTable(orderId, code, name, 0);
    }

    /// <summary>
    /// Without writer trust this returns a failed result and queues no retry. On success the open
    /// detail's PosPayment gets the precheck time, starting from an empty payment when none exists.
    /// </summary>
    public async Task<SignalResult> MarkPrecheckPrintedAsync(OrderSummary o, string precheckAt)
    {
        if (!await EnsureWriterTrustAsync())
            return new SignalResult(false, "failed", null, Strings["NoStaffAccess"]);
        var res = await Actions.MarkPrecheckAsync(OrderFolder(o.LocationId), o.OrderId, precheckAt);
        if (res.Success && Detail.Order is { } open
            && string.Equals(open.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase))
            SetDetail(d => d with { Order = open with { PosPayment = (open.PosPayment ?? new OrderPosPayment()) with { PrecheckAt = precheckAt } } });
        return res;
    }

    /// <summary>
    /// Slim item view used for transitions, built either from frame entries or from fetched detail
    /// items.
    /// </summary>
    sealed record WsItem(string LineId, string ItemId, string? ItemName, string? WorkflowStatus);
}

/*
 * Brings the order list, and on a first pass the open order's detail, up to date with the server
 * after a WebSocket push. Each re-read runs under one mutex, so list replacements from concurrent
 * pushes do not interleave. Alert decisions are made inside the lock against the order ids known
 * before the fetch. The retry wait, the re-entry through HandleWs and the highlight timeout all
 * run after the mutex is released, so none of them holds it.
 */
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Orders.Logic;

namespace Garvora.Orders.State;

public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    // ---------------- WebSocket-triggered list re-read ----------------------------------

    /// <summary>
    /// The re-read behind one WebSocket message. It runs under the WS mutex and fetches the list. On success it
    /// raises the order, waiter-call and item alerts, replaces the feed and highlights the order. If the message
    /// names the open order, it also refreshes the detail. A list miss that should be retried re-handles the
    /// message after 3.5s. Otherwise the trailing list read is scheduled. The highlight is dropped again after 5s.
    /// </summary>
    private async Task ReadAfterWsAsync(WsMessage msg, bool retry, string? orderId, WsWaiterCall? wsCall, string? waiterCallTs, IReadOnlyList<WsItem> wsItems, long arrivedAt, CancellationToken ct)
    {
        // Set inside the lock but acted on only after the release, so the 3.5s retry wait never
        // holds the WS mutex.
        bool retryLater = false;
        await _wsMutex.WaitAsync(ct);
        try
        {
            // The ids are captured before the fetch replaces the feed, so isNew compares against
            // the previous list, not the fresh one.
            HashSet<string> known = Orders.Orders.Select(o => o.OrderId).ToHashSet();
            (IReadOnlyList<OrderSummary>? fresh, Exception? error) = await _wsListFetch.FetchForAsync(arrivedAt, ct);
            if (error == null && fresh != null)
            {
                IReadOnlyList<LocationInfo> locs = Orders.Locations;
                OrderSummary? hit = fresh.FirstOrDefault(o => o.OrderId == orderId);
                WsListMiss miss = WsList.Miss(orderId, hit != null, retry);
                retryLater = miss == WsListMiss.RetryLater;
                if (miss == WsListMiss.Present)
                {
                    // A hidden order is handled as not shown: it gets no order alerts or item
                    // transitions and never counts as new.
                    bool hidden = hit != null && IsHiddenAwaitingAcceptance(hit, locs);
                    OrderSummary? shown = hidden ? null : hit;
                    // An order is new when it is not hidden, is absent from the earlier snapshot,
                    // and is not waiting for this user's acceptance. A null shown passes that last
                    // test.
                    bool isNew = !hidden && orderId != null && !known.Contains(orderId) && (shown == null || !AwaitsMyAcceptance(shown, locs));
                    if (orderId != null && wsCall != null)
                        SetWaiterCall(orderId, wsCall.Active && (shown?.WaiterCallActive ?? true), wsCall.Info);
                    WsAlertDecision alerts = WaiterCalls.ClassicWsAlerts(_deduper, shown, isNew, waiterCallTs);
                    if (alerts.Vibrate) Alert?.Invoke();
                    if (shown != null) EmitOrderAlerts(shown, alerts, wsCall?.Info.Reason);
                    if (!hidden && orderId != null && wsItems.Count > 0) EmitItemTransitions(orderId, wsItems, shown);
                }
                // The feed is replaced on any successful fetch, even when the miss is not Present.
                // The order is only highlighted when the message names one.
                SetOrders(u => WithFeed(u, Present(fresh, locs)) with
                {
                    HighlightedOrders = orderId == null ? u.HighlightedOrders : Plus(u.HighlightedOrders, orderId),
                    Loading = false,
                    Error = null,
                });
                OnListSynced();
            }

            // A retry pass skips the detail refresh, because the first pass already did it.
            if (!retry)
            {
                OrderFile? open = Detail.Order;
                string? openId = open?.OrderId;
                // The ids are matched case-insensitively.
                if (open != null && openId != null && string.Equals(openId, orderId, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        OrderFile fetched = await _orders.FetchOrderDetailsAsync(OrderFolder(open.LocationId ?? ""), openId, ct);
                        // If the fetched file is older than the detail already held, the detail is
                        // left untouched.
                        if (!CanonIsOlder(fetched, Detail.Order))
                        {
                            IReadOnlyDictionary<string, ItemOverride> overrides = OrdersStateLogic.PrunedOverrides(fetched, Detail.ItemOverrides, NowMs);
                            string? status;
                            lock (_lock)
                            {
                                // The status override applies only while its expiry (Item2) is at
                                // or after now. Otherwise the fetched status stands.
                                status = _statusOverrides.TryGetValue(openId, out (string, long) entry) && entry.Item2 >= NowMs ? entry.Item1 : null;
                            }
                            OrderFile merged = OrdersStateLogic.WithItemOverrides(fetched, overrides);
                            if (status != null) merged = merged with { Status = status };
                            SetDetail(d => d with { Order = merged, ItemOverrides = overrides });
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                    }
                }
            }
        }
        finally
        {
            _wsMutex.Release();
        }

        if (retryLater)
        {
            // Cancels any pending trailing read before the wait.
            _trailing?.Cancel();
            await _delay(3500L, ct);
            // Re-enters with retry set, so the second pass skips the detail refresh, the trailing
            // read and the highlight removal.
            HandleWs(msg, true);
        }
        else if (!retry && orderId != null)
        {
            ScheduleTrailingListRead();
        }

        if (!retry && orderId != null)
        {
            // Only the first pass removes the highlight it added, 5s after the re-read.
            await _delay(5000L, ct);
            SetOrders(u => u with { HighlightedOrders = Minus(u.HighlightedOrders, orderId) });
        }
    }
}

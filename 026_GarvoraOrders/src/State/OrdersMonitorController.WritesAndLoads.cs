using System.Threading;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Courier;
using Garvora.Orders.Logic;

namespace Garvora.Orders.State;

public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    /// <summary>Assigns the given courier to the order: the open detail is patched first, then
    /// the remote assignment runs.</summary>
    private void AssignOrder(OrderSummary o, string sub, string name, bool @override)
    {
        // Patched before the remote call so the open detail shows the new courier at once;
        // CancellationToken.None keeps the write going whatever happens to the view.
        PatchOpenCourier(o.OrderId, sub, name, "delivering");
        _ = RunOrderActionAsync(o, "delivering", false,
              async () =>
              {
                  var changed = await Actions.AssignCourierAsync(OrderFolder(o.LocationId), o.OrderId,
                      sub, name, @override, CancellationToken.None);
                  return (changed, Strings["FlashCourierAssigned"]);
              }, null, null);
    }

    /// <summary>Releases the courier from the order, based on the freshly read order file.</summary>
    private void UnassignOrder(OrderSummary o, OrderFile fresh)
    {
        // An empty sub makes the patch store an empty courier, which clears the assignment.
        PatchOpenCourier(o.OrderId, "", "", "awaiting_pickup");
        _ = RunOrderActionAsync(o, "awaiting_pickup", false,
              async () =>
              {
                  var changed = await Actions.UnassignCourierAsync(OrderFolder(o.LocationId), o.OrderId,
                      fresh, CancellationToken.None);
                  return (changed, Strings["FlashCourierUnassigned"]);
              }, null, null);
    }

    /// <summary>Marks the order as awaiting pickup and names the flash text.</summary>
    private async Task<(SignalResult, string)> MarkAwaitingPickupActionAsync(OrderSummary o)
    {
        var changed = await Actions.MarkAwaitingPickupAsync(OrderFolder(o.LocationId), o.OrderId, CancellationToken.None);
        return (changed, Strings["FlashAwaitingPickup"]);
    }

    /// <summary>Sends the order to the kitchen and names the flash text.</summary>
    private async Task<(SignalResult, string)> SendToKitchenActionAsync(OrderSummary o)
    {
        var changed = await Actions.SendToKitchenAsync(OrderFolder(o.LocationId), o.OrderId, CancellationToken.None);
        return (changed, Strings["FlashSentToKitchen"]);
    }

    /// <summary>Marks the order completed and names the flash text.</summary>
    private async Task<(SignalResult, string)> MarkCompletedActionAsync(OrderSummary o)
    {
        var changed = await Actions.MarkCompletedAsync(OrderFolder(o.LocationId), o.OrderId, CancellationToken.None);
        return (changed, Strings["FlashMarkedCompleted"]);
    }

    /// <summary>Marks the order paid and names the flash text.</summary>
    private async Task<(SignalResult, string)> MarkPaidActionAsync(OrderSummary o)
    {
        var changed = await Actions.MarkPaidAsync(OrderFolder(o.LocationId), o.OrderId, CancellationToken.None);
        return (changed, Strings["FlashMarkedPaid"]);
    }

    /// <summary>Rewrites every loaded location through <paramref name="fix"/>.</summary>
    public void PatchLocations(Func<LocationInfo, LocationInfo> fix) =>
        SetOrders(u => u with { Locations = [.. u.Locations!.Select(fix)] });

    /// <summary>Whether every verdict in <paramref name="next"/> is already present, unchanged,
    /// in the previous snapshot.</summary>
    private static bool AcceptanceKept(OrdersUi prev, IReadOnlyDictionary<string, AcceptanceVerdict> next) =>
        next.All(kv => prev.Acceptance.TryGetValue(kv.Key, out var verdict) && verdict == kv.Value);

    /// <summary>Stores the action's flash text and, when the fresh file is the open order,
    /// keeps the newer of the two details.</summary>
    private void ApplyFreshDetail(OrderFile? fresh, string flash) =>
        SetDetail(d => d with
        {
            Order = fresh is not null && d.Order is { } shown &&
                    string.Equals(shown.OrderId, fresh.OrderId, StringComparison.OrdinalIgnoreCase)
                ? OwnerLifecycle.NewestDetail(shown, fresh)
                : d.Order,
            Flash = flash,
        });

    /// <summary>Optimistically sets status and courier on the open order detail (other orders
    /// are left alone).</summary>
    private void PatchOpenCourier(string orderId, string sub, string name, string status) =>
        SetDetail(d =>
        {
            var open = d.Order;
            if (open is null || !string.Equals(open.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
                return d;
            return d with
            {
                Order = open with
                {
                    Status = status,
                    Courier = sub.Length != 0 ? new OrderCourier { Sub = sub, Name = name } : new OrderCourier(),
                },
            };
        });

    /// <summary>Publishes the cached location catalog and the cached order feed.</summary>
    private void ApplyCachedSnapshot(IReadOnlyList<LocationInfo>? cachedLocs,
        (IReadOnlyList<OrderSummary> Orders, long SyncedAtMs)? snapshot)
    {
        if (cachedLocs is not null)
            SetOrders(u => u with { Locations = cachedLocs });
        // An existing SyncedAtMs wins over the cached one, and a cached value of zero or less
        // counts as never synced.
        if (snapshot is { } cached)
            SetOrders(u => WithFeed(u, Present(cached.Orders, cachedLocs ?? u.Locations)) with
            {
                Locations = cachedLocs ?? u.Locations,
                SyncedAtMs = u.SyncedAtMs ?? (cached.SyncedAtMs > 0 ? cached.SyncedAtMs : (long?)null),
            });
    }

    /// <summary>Loads the order's detail: the cached file is shown at once, then the fetched one
    /// (15 s limit) replaces it unless it is older than what is shown.</summary>
    private async Task LoadOrderDetailAsync(OrderSummary order, CancellationToken ct)
    {
        var folder = OrderFolder(order.LocationId);
        var cached = _orders.PeekOrderDetails(folder, order.OrderId);
        // Replaces the whole detail state, so an earlier flash or error is cleared.
        if (cached is not null)
            SetDetail(_ => new DetailUi { Order = cached });

        try
        {
            // Linked, so either the caller's token or the 15 s limit stops the fetch.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            var file = await _orders.FetchOrderDetailsAsync(folder, order.OrderId, cts.Token);

            // A detail for a different order does not count as shown, so the fetched file then
            // always replaces it.
            var shown = Detail.Order is { } current &&
                        string.Equals(current.OrderId, file.OrderId, StringComparison.OrdinalIgnoreCase)
                ? current
                : null;
            // A fetched file older than the shown detail, which may be the cached copy or an
            // optimistic patch, is dropped so it cannot undo a newer state; only the loading flag
            // is cleared.
            if (CanonIsOlder(file, shown))
            {
                SetDetail(d => d with { Loading = false });
                return;
            }

            SetDetail(_ => new DetailUi
            {
                Order = file,
                WaiterCallReason = file.WaiterCall is { Active: true } waiter ? waiter.Reason : null,
            });
            // Only an active call is pushed; an inactive one leaves any existing waiter-call state
            // untouched.
            if (file.WaiterCall is { Active: true } call)
                SetWaiterCall(order.OrderId, true, new WaiterCallInfo(call.Reason, call.Timestamp));
            LoadPhoneHistory(file);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.Warn("orders", "fetchOrderDetails failed", ex);
            // The error replaces the detail only when nothing is shown, so a cached detail stays
            // visible after a failed fetch.
            if (Detail.Order is null)
                SetDetail(_ => new DetailUi { Error = Strings["ErrorFailedToLoadOrder"] });
        }
    }
}

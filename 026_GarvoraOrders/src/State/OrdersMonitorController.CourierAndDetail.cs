using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Courier;
using Garvora.Orders.Logic;
using Garvora.Orders.Signals;
using System.Threading.Channels;

namespace Garvora.Orders.State;

/// <summary>
/// Orders screen state: the order detail and the actions the UI triggers. Each action runs
/// through the order-action path and reports its result with a flash message.
/// </summary>
public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    /// <summary>
    /// Assign courier: the open detail shows the courier at once, then the assignment runs.
    /// </summary>
    public Task AssignCourierAsync(OrderSummary o, string sub, string name, bool @override = false)
    {
        // Optimistic: stamp locally so the courier card appears immediately.
        PatchOpenCourier(o.OrderId, sub, name, "delivering");
        return RunOrderActionAsync(o, "delivering", closeOnSuccess: false, async () =>
            (await Actions.AssignCourierAsync(OrderFolder(o.LocationId), o.OrderId, sub, name, @override), Strings["FlashCourierAssigned"]));
    }

    /// <summary>
    /// Unassign: reads the order fresh, clears the courier on the open detail, then unassigns
    /// against that fresh copy.
    /// </summary>
    public async Task UnassignCourierAsync(OrderSummary o)
    {
        // The fresh copy is read before the local patch, so the unassign works from fetched data
        // rather than from the patched detail.
        var fresh = await _orders.FetchOrderDetailsAsync(OrderFolder(o.LocationId), o.OrderId);
        // An empty sub makes PatchOpenCourier store an empty OrderCourier, which clears the
        // courier card.
        PatchOpenCourier(o.OrderId, "", "", "awaiting_pickup");
        await RunOrderActionAsync(o, "awaiting_pickup", closeOnSuccess: false, async () =>
            (await Actions.UnassignCourierAsync(OrderFolder(o.LocationId), o.OrderId, fresh), Strings["FlashCourierUnassigned"]));
    }

    /// <summary>
    /// Loads the order detail: the cached copy is painted first, then a fresh copy is fetched
    /// (15s timeout); a canonically older read never replaces a newer held copy of the same order.
    /// </summary>
    public async Task LoadDetailAsync(OrderSummary order, CancellationToken ct)
    {
        var folder = OrderFolder(order.LocationId);
        // Stale-while-revalidate: paint the cached file first.
        if (_orders.PeekOrderDetails(folder, order.OrderId) is { } cached)
            SetDetail(_ => new DetailUi { Order = cached });

        // Caller cancellation escapes the catch filter below. The 15s timeout cancels only the
        // linked token, so it is caught and handled as a load failure.
        try
        {
            // The caller's token or the 15s limit, whichever fires first, cancels the fetch. The
            // source is disposed when the try block exits.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            var file = await _orders.FetchOrderDetailsAsync(folder, order.OrderId, cts.Token);
            // Same order, but an event/action may have stored a newer copy between this
            // fetch's start and result — that newer detail is never overwritten by the older read.
            var held = Detail.Order;
            // A held copy counts only when it is the same order (case-insensitive id). A held copy
            // of another order is treated as absent, so the fetched copy is then always shown.
            var sameOrder = held is not null && string.Equals(held.OrderId, file.OrderId, StringComparison.OrdinalIgnoreCase) ? held : null;
            // When the fetch is canonically older than the held copy, the held detail stays and
            // only the loading flag is cleared.
            if (CanonIsOlder(file, sameOrder))
            {
                SetDetail(d => d with { Loading = false });
                return;
            }
            // This builds a new DetailUi, so Loading and Error go back to their defaults.
            SetDetail(_ => new DetailUi { Order = file, WaiterCallReason = file.WaiterCall is { Active: true } wc ? wc.Reason : null });
            // Only an active waiter call is pushed here. An inactive one leaves any existing
            // waiter-call state untouched.
            if (file.WaiterCall is { Active: true } call)
                SetWaiterCall(order.OrderId, true, new WaiterCallInfo(call.Reason, call.Timestamp));
            LoadPhoneHistory(file);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.Warn("orders", "fetchOrderDetails failed", ex);
            var held = Detail.Order;
            // On failure a detail already painted, cached or earlier, stays on screen. The error
            // shows only when nothing is held.
            if (held is null) SetDetail(_ => new DetailUi { Error = Strings["ErrorFailedToLoadOrder"] });
        }
    }

}

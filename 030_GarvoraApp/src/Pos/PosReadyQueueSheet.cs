/*
 * Lists the orders at this location that wait to be handed over, and lets each be marked handed
 * over. The page redraws on every OrdersChanged from the monitor, marshalled to the UI thread, and
 * unsubscribes when it stops. The queue is computed again from the monitor's orders on every
 * render.
 */
using System.Windows;
using Garvora.Core.Models;
using Garvora.Orders.State;
using Garvora.Pos.Catalog;

namespace Garvora.App.Pos;

/// <summary>The location's orders waiting to be handed over, earliest due first (<see cref="OmniOrders.HandoffQueue"/>),
/// each marked handed over (<see cref="Garvora.Pos.Host.CheckoutHost.MarkHandedOverAsync"/>, which flashes its outcome).</summary>
internal sealed class PosReadyQueueSheet : PosPage
{
    public PosReadyQueueSheet(PosMode till) : base(till)
    {
        Action<OrdersUi> orders = _ => Dispatcher.BeginInvoke(Draw);
        till.Monitor.OrdersChanged += orders;
        OnStop(() => till.Monitor.OrdersChanged -= orders);
        Draw();
    }

    protected override UIElement Render()
    {
        var queue = OmniOrders.HandoffQueue(Till.Monitor.Orders.Orders, Till.LocationId);
        var page = PosViews.Column(PosViews.Text(queue.Count == 0 ? "No orders wait to be handed over." : "Ready to hand over"));
        // Each row shows the customer name, falling back to the QR code name. Handed over passes
        // the order's folder and its id.
        foreach (var o in queue)
            page.Children.Add(PosViews.Row([
                PosViews.Text($"#{o.OrderNumber}  {o.CustomerName ?? o.QrCodeName}  {o.ScheduledFor}  {o.TotalAmount:0.00}"),
                PosViews.Button("Handed over", () => Till.Checkout.MarkHandedOverAsync(Till.Monitor.OrderFolder(o.LocationId), o.OrderId), Till),
            ]));
        page.Children.Add(PosViews.Button("Close", () => Till.Show(new PosTakingPage(Till))));
        return page;
    }
}

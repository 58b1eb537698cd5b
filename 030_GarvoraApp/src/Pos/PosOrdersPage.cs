using System.Windows;
using Garvora.Core.Models;
using Garvora.Orders.State;

namespace Garvora.App.Pos;

/// <summary>
/// The orders list of <see cref="OrdersMonitorController"/> (the till's orders host): each visible order with the
/// monitor's actions — open it on the order page, accept, send to the kitchen, ready for pickup, paid, completed,
/// cancel — and the detail's flash.
/// </summary>
internal sealed class PosOrdersPage : PosPage
{
    public PosOrdersPage(PosMode till) : base(till)
    {
        Action<OrdersUi> orders = _ => Dispatcher.BeginInvoke(Draw);
        Action<DetailUi> detail = _ => Dispatcher.BeginInvoke(Draw);
        till.Monitor.OrdersChanged += orders;
        till.Monitor.DetailChanged += detail;
        OnStop(() => till.Monitor.OrdersChanged -= orders);
        OnStop(() => till.Monitor.DetailChanged -= detail);
        Draw();
    }

    protected override UIElement Render()
    {
        var ui = Till.Monitor.Orders;
        var page = PosViews.Column(PosViews.Button("Refresh", () => Till.Monitor.RefreshAsync(), Till));
        if (ui.Loading) page.Children.Add(PosViews.Text("Loading orders…"));
        if (ui.Error is { } error) page.Children.Add(PosViews.Text(error));
        if (Till.Monitor.Detail.Flash is { } flash) page.Children.Add(PosViews.Text(flash));
        foreach (var o in ui.VisibleOrders)
            page.Children.Add(PosViews.Row([
                PosViews.Text($"#{o.OrderNumber}  {o.QrCodeName ?? o.QrCode}  {o.Status}  {o.TotalAmount:0.00}"),
                PosViews.Button("Open", () => Open(o)),
                PosViews.Button("Accept", () => Till.Monitor.AcceptOrderAsync(o), Till),
                PosViews.Button("To kitchen", () => Till.Monitor.SendToKitchenAsync(o), Till),
                PosViews.Button("Ready", () => Till.Monitor.MarkAwaitingPickupAsync(o), Till),
                PosViews.Button("Paid", () => Till.Monitor.MarkPaidAsync(o), Till),
                PosViews.Button("Completed", () => Till.Monitor.MarkCompletedAsync(o), Till),
                PosViews.Button("Cancel", () => Till.Monitor.CancelOrderAsync(o), Till),
            ]));
        return new System.Windows.Controls.ScrollViewer { Content = page };
    }

    private void Open(OrderSummary o)
    {
        if (Till.Taking.OpenOrder(o)) Till.Show(new PosTakingPage(Till));
    }
}

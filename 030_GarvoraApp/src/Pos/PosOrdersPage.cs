using System.Windows;
using System.Windows.Controls;
using Garvora.Core.Models;
using Garvora.Orders.Confirm;
using Garvora.Orders.Logic;
using Garvora.Orders.State;

namespace Garvora.App.Pos;

/// <summary>
/// The orders list of <see cref="OrdersMonitorController"/> (the till's orders host): the monitor's filters (a status
/// preset, mine only), its notices of actions the cloud did not confirm with their retry and dismiss, and each visible
/// order with the monitor's actions — open it on the order page, accept, send to the kitchen, ready for pickup, paid,
/// completed, move to another table of the hall, and a delivery's courier; reject and cancel through the till's cancel
/// sheet (<see cref="PosLifecycleSheet"/>) — and the detail's flash.
/// </summary>
internal sealed class PosOrdersPage : PosPage
{
    private static readonly (string Name, IReadOnlyList<string>? Statuses)[] Presets =
    [
        ("All", null),
        ("Open", [.. OrderStatuses.OpenBase, .. OrderStatuses.CashierTail]),
        ("Delivery", OrderStatuses.CourierTail),
    ];

    private readonly TextBox _table = new() { MinWidth = 80, Margin = new Thickness(4) };
    private IReadOnlyList<EmployeeEntry> _couriers = [];

    public PosOrdersPage(PosMode till) : base(till)
    {
        Action<OrdersUi> orders = _ => Dispatcher.BeginInvoke(Draw);
        Action<DetailUi> detail = _ => Dispatcher.BeginInvoke(Draw);
        Action<IReadOnlyList<UnconfirmedNotice>> notices = _ => Dispatcher.BeginInvoke(Draw);
        till.Monitor.OrdersChanged += orders;
        till.Monitor.DetailChanged += detail;
        till.Monitor.NoticesChanged += notices;
        OnStop(() => till.Monitor.OrdersChanged -= orders);
        OnStop(() => till.Monitor.DetailChanged -= detail);
        OnStop(() => till.Monitor.NoticesChanged -= notices);
        Draw();
        _ = LoadCouriersAsync();
    }

    private async Task LoadCouriersAsync()
    {
        try { _couriers = [.. (await Till.Employees(CancellationToken.None)).Where(e => e.Role == "courier" && e.Sub is { Length: > 0 })]; }
        catch (Exception ex) { Till.Ports.Flash(ex.Message); }
        Draw();
    }

    protected override UIElement Render()
    {
        var ui = Till.Monitor.Orders;
        var monitor = Till.Monitor;
        var page = PosViews.Column(PosViews.Row([
            PosViews.Button("Refresh", () => monitor.RefreshAsync(), Till),
            .. Presets.Select(p => (UIElement)PosViews.Button((SameList(ui.PresetStatusFilter, p.Statuses) ? "✓ " : "") + p.Name,
                () => monitor.SetPresetStatusFilter(p.Statuses!))),
            PosViews.Button((ui.MineOnly ? "✓ " : "") + "Mine only", () => monitor.SetMineOnly(!ui.MineOnly)),
            PosViews.Text("Table"), _table,
        ]));
        if (ui.Loading) page.Children.Add(PosViews.Text("Loading orders…"));
        if (ui.Error is { } error) page.Children.Add(PosViews.Text(error));
        if (monitor.Detail.Flash is { } flash) page.Children.Add(PosViews.Text(flash));
        foreach (var n in monitor.Notices)
            page.Children.Add(PosViews.Row([
                PosViews.Text($"#{n.OrderNumber}: {n.Message}"),
                PosViews.Button("Retry", () => monitor.RetryNotice(n.Id)),
                PosViews.Button("Dismiss", () => monitor.DismissNotice(n.Id)),
            ]));
        foreach (var o in ui.VisibleOrders)
        {
            page.Children.Add(PosViews.Row([
                PosViews.Text($"#{o.OrderNumber}  {o.QrCodeName ?? o.QrCode}  {o.Status}  {o.TotalAmount:0.00}"),
                PosViews.Button("Open", () => Open(o)),
                PosViews.Button("Accept", () => monitor.AcceptOrderAsync(o), Till),
                PosViews.Button("Reject", () => Cancel(o)),
                PosViews.Button("To kitchen", () => Till.SendOrderToKitchenAsync(o), Till),
                PosViews.Button("Ready", () => monitor.MarkAwaitingPickupAsync(o), Till),
                PosViews.Button("Paid", () => monitor.MarkPaidAsync(o), Till),
                PosViews.Button("Completed", () => monitor.MarkCompletedAsync(o), Till),
                PosViews.Button("Cancel", () => Cancel(o)),
                PosViews.Button("Move to table", () => MoveAsync(o), Till),
            ]));
            if (o.OrderType == "delivery" && _couriers.Count > 0)
                page.Children.Add(PosViews.Row([PosViews.Text("Courier"), .. _couriers.Select(c =>
                    (UIElement)PosViews.Button(c.Name ?? c.Sub!, () => monitor.AssignCourierAsync(o, c.Sub!, c.Name ?? ""), Till))]));
        }
        return new ScrollViewer { Content = page };
    }

    /// <summary>Moves the order to the hall's table named (or coded) in the table box.</summary>
    private async Task MoveAsync(OrderSummary o)
    {
        var wanted = _table.Text.Trim();
        if (Till.Hall.State.Value.TableCodes.FirstOrDefault(t => t.Name == wanted || t.Id == wanted) is not { } table)
        {
            Till.Ports.Flash($"No table {wanted} in the hall.");
            return;
        }
        var result = await Till.Monitor.TransferOrderToTableAsync(o, table.Id, table.Name, null, null);
        if (!result.Success) Till.Ports.Flash(result.Error ?? "The order could not be moved.");
    }

    private static bool SameList(IReadOnlyList<string>? a, IReadOnlyList<string>? b) =>
        a is null ? b is null : b is not null && a.SequenceEqual(b);

    private void Open(OrderSummary o)
    {
        if (Till.Taking.OpenOrder(o)) Till.Show(new PosTakingPage(Till));
        else Till.FlashPaymentFirst();
    }

    /// <summary>Rejecting or cancelling an order goes through the till's cancel (a reason, a manager's PIN where the
    /// operator can't void, its risk event): the order is opened on the ticket and the cancel sheet asks.</summary>
    private void Cancel(OrderSummary o)
    {
        if (Till.Taking.OpenOrder(o)) Till.Show(new PosLifecycleSheet(Till, "cancelOrder"));
        else Till.FlashPaymentFirst();
    }
}

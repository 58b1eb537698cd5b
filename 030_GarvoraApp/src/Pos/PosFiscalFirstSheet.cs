using System.Windows;
using Garvora.Pos.Host;
using Garvora.Pos.Money.FiscalFirst;

namespace Garvora.App.Pos;

/// <summary>
/// <c>payConfirmReceived</c>: the sales whose receipt was printed before payment and whose money is not yet confirmed
/// (<see cref="Garvora.Pos.Controller.PosOrderController.FiscalFirstAwaiting"/>). Picking one opens its order at the
/// checkout, which takes up the printed receipt; then the payment is confirmed received
/// (<see cref="CheckoutHost.FiscalFirstReceivedAsync"/>) or the receipt refunded (<see cref="CheckoutHost.FiscalFirstRefundAsync"/>).
/// Texts of <see cref="PosFiscalFirstTexts"/>.
/// </summary>
internal sealed class PosFiscalFirstSheet : PosPage
{
    private readonly PosFiscalFirstTexts _t;

    public PosFiscalFirstSheet(PosMode till) : base(till)
    {
        _t = PosFiscalFirstTexts.ForLocale(till.Lang);
        Listen(till.Checkout.State);
        Draw();
    }

    protected override UIElement Render()
    {
        var s = Till.Checkout.State.Value;
        var page = PosViews.Column(PosViews.Text(_t.AwaitingBadge));
        if (s is { Paying: { } paying, FiscalFirst: { } ff })
        {
            page.Children.Add(PosViews.Text(_t.BarTitle));
            page.Children.Add(PosViews.Text(_t.BarDesc.Replace("{method}", ff.Method == "card" ? _t.MethodCard : _t.MethodCash)
                .Replace("{amount}", $"{ff.Amount:0.00} {paying.Currency}")));
            page.Children.Add(PosViews.Row([
                PosViews.Button(_t.Confirm, () => Till.OpenShift.Value is { } shift
                    ? Till.Checkout.FiscalFirstReceivedAsync(shift.Id, Till.Me.Sub) : Task.CompletedTask, Till, !s.FiscalFirstBusy && Till.OpenShift.Value is not null),
                PosViews.Button(_t.Refund, Till.Checkout.FiscalFirstRefundAsync, Till, !s.FiscalFirstBusy),
            ]));
        }
        else if (s.Progress is not null) page.Children.Add(PosViews.Button(_t.Command, () => Till.Show(new PosPayPage(Till))));
        foreach (var awaiting in Till.Controller.FiscalFirstAwaiting(Till.LocationId))
            page.Children.Add(PosViews.Button(_t.AwaitingTable.Replace("{order}", awaiting.OrderNumber ?? awaiting.OrderId),
                () => OpenAsync(awaiting), Till));
        page.Children.Add(PosViews.Button(_t.Cancel, () => Till.Show(new PosTakingPage(Till))));
        return page;
    }

    /// <summary>The awaiting sale's order on the ticket, then its checkout (which picks the printed receipt up).</summary>
    private async Task OpenAsync(FiscalFirstPending awaiting)
    {
        if (Till.Monitor.Orders.Orders.FirstOrDefault(o => o.OrderId == awaiting.OrderId) is not { } order
            || !Till.Taking.OpenOrder(order)) return;
        await Till.Checkout.CheckoutAsync();
        Draw();
    }
}

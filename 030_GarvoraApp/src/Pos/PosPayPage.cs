using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Orders.Pay;
using Garvora.Pos.Host;
using Garvora.Pos.Money;

namespace Garvora.App.Pos;

/// <summary>
/// The pay page over <see cref="CheckoutHost.State"/>: the order being paid, the tenders <see cref="CheckoutPayOptions"/>
/// offers for the location's pay options (cash with what was handed over, card on the bridge's terminal, the custom
/// tenders, cash and card split), the payment's progress and result, a manager's PIN when an approval is asked, and
/// the tip after payment the checkout offers.
/// </summary>
internal sealed class PosPayPage : PosPage
{
    private readonly TextBox _received = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly TextBox _card = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly PasswordBox _pin = new() { MinWidth = 100, Margin = new Thickness(4) };
    private TaskCompletionSource<string?>? _asked;
    private string? _askedFor;

    public PosPayPage(PosMode till) : base(till)
    {
        Listen(till.Checkout.State);
        Listen(till.Ports.TipAfter);
        Listen(till.OpenShift);
        till.Ports.AskPin = detail =>
        {
            _askedFor = detail;
            _asked = new TaskCompletionSource<string?>();
            Dispatcher.BeginInvoke(Draw);
            return _asked.Task;
        };
        Draw();
    }

    protected override UIElement Render()
    {
        var s = Till.Checkout.State.Value;
        var page = PosViews.Column();
        if (_asked is { } asked)
        {
            page.Children.Add(PosViews.Text($"A manager's PIN approves: {_askedFor}"));
            page.Children.Add(PosViews.Row([_pin, PosViews.Button("Approve", () => Answer(asked, _pin.Password)),
                PosViews.Button("Cancel", () => Answer(asked, null))]));
        }
        switch (s.Progress)
        {
            case PaymentProgress.Sending:
                page.Children.Add(PosViews.Text("Paying…"));
                return page;
            case PaymentProgress.Done done:
                page.Children.Add(PosViews.Text($"Paid {done.Total:0.00} {s.ResultCurrency}" +
                    (s.ResultCashReceived is { } cash ? $", change {cash - done.Total:0.00}" : "") + (s.ResultOffline ? " (offline)" : "")));
                page.Children.Add(PosViews.Button("Next order", () => { Till.Checkout.CloseResult(); Till.Show(new PosTakingPage(Till)); }));
                page.Children.Add(TipAfter());
                return page;
            case PaymentProgress.Failed failed:
                page.Children.Add(PosViews.Text("Payment failed: " + failed.Error));
                page.Children.Add(PosViews.Row([PosViews.Button("Retry", () => Till.Checkout.RetryAsync(), Till),
                    PosViews.Button("Close", () => Till.Checkout.CloseResult())]));
                return page;
        }
        if (s.Paying is not { } paying)
        {
            page.Children.Add(PosViews.Text("Nothing to pay: press Pay on the order page."));
            page.Children.Add(TipAfter());
            return page;
        }
        if (Till.OpenShift.Value is not { } shift)
        {
            page.Children.Add(PosViews.Text("Open a shift first (Shift page)."));
            return page;
        }
        var order = paying.Order;
        page.Children.Add(PosViews.Text($"Order {order.OrderNumber}: {order.TotalAmount:0.00} {paying.Currency}"));
        PayChoice Choice(string method, double? received = null, PosPayExtras? extras = null) =>
            new(0, method, shift.Id, Till.Me.Sub, received, extras);

        page.Children.Add(PosViews.Row([PosViews.Text("Cash received"), _received,
            PosViews.Button("Cash", () => Till.Checkout.ConfirmAsync(Choice("cash", Amount(_received.Text))), Till)]));
        page.Children.Add(PosViews.Button("Card" + (s.Terminal is null ? " (no terminal)" : ""),
            () => Till.Checkout.ConfirmAsync(Choice("card")), Till, !Till.Ports.CardBusy));
        var context = new PayOptionsContext(Till.Settings.PayOptionsOf(order.LocationId),
            CheckoutPayOptions.ShownOf(Till.Controller.Taking.Value.View), "cash", paying.Offline,
            Till.Controller.CashRoundingHasPartials(order), Till.Controller.Taking.Value.Location?.Country ?? "", paying.Currency);
        foreach (var tender in CheckoutPayOptions.Tenders(context))
        {
            var options = new PaySheetOptions(TenderId: tender.Id);
            page.Children.Add(PosViews.Button(tender.Name, () => Till.Checkout.ConfirmAsync(Choice(
                CheckoutPayOptions.PayMethod(context, options), extras: CheckoutPayOptions.Extras(context, options, order.TotalAmount, null))), Till));
        }
        page.Children.Add(PosViews.Row([PosViews.Text("Split: card"), _card,
            PosViews.Button("Cash + card", () => Till.Checkout.ConfirmMixedAsync(0, shift.Id, Till.Me.Sub,
                new PosMixedTender(Cash: order.TotalAmount - (Amount(_card.Text) ?? 0), Card: Amount(_card.Text) ?? 0)), Till)]));
        page.Children.Add(PosViews.Button("Back to the order", () => { Till.Checkout.Dismiss(); Till.Show(new PosTakingPage(Till)); }));
        return page;
    }

    /// <summary>The tip after payment the checkout offers: one button a preset, written to the paid order.</summary>
    private UIElement TipAfter()
    {
        if (Till.Ports.TipAfter.Value is not { } target) return PosViews.Text("");
        var method = target.Methods.FirstOrDefault() ?? "cash";
        return PosViews.Row([PosViews.Text("Tip"), .. target.Presets.Select(p =>
            (UIElement)PosViews.Button($"{p}%", async () =>
            {
                await Till.Controller.TipAfterPaymentAsync(target.LocationId, target.OrderId,
                    TipAfterPayment.TipFromPercent(target.Subtotal, p), method, target.ShiftId, TipAfterPayment.NewId());
                Till.Ports.ClearTipAfter();
            }, Till)), PosViews.Button("No tip", Till.Ports.ClearTipAfter)]);
    }

    private void Answer(TaskCompletionSource<string?> asked, string? pin)
    {
        _asked = null;
        _pin.Clear();
        asked.TrySetResult(pin);
        Draw();
    }

    private static double? Amount(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v) ? v : null;
}

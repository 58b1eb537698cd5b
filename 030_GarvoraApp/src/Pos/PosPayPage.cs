/*
 * Draws the checkout screen from the checkout host's state. It redraws whenever that state, the
 * tip-after offer, the open shift or the card terminal's charge changes. Render shows a payment
 * that is sending, done or failed first; otherwise it shows the tenders for the order being paid,
 * provided a shift is open. The buttons hand each choice to the checkout host, which drives the
 * payment. The page itself keeps only the typed amounts, the chosen tip method and a pending PIN
 * request. PIN requests from the rest of the till come to this page and stay open until the
 * operator approves or cancels.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Orders.Pay;
using Garvora.Pos;
using Garvora.Pos.Card;
using Garvora.Pos.Host;
using Garvora.Pos.Money;

namespace Garvora.App.Pos;

/// <summary>
/// The pay page over <see cref="CheckoutHost.State"/>: the order being paid, the tenders <see cref="CheckoutPayOptions"/>
/// offers for the location's pay options (cash with what was handed over, card on the bridge's terminal, the custom
/// tenders, cash and card split), the payment's progress and result, a manager's PIN when an approval is asked, and
/// the tip after payment the checkout offers. Cash is confirmed only when enough is received
/// (<see cref="CheckoutLogic.CanConfirm"/>); the card terminal's charge (<see cref="CardChargeFlow.State"/>) shows with
/// the actions its state offers, and a charge given up cancels back to the tenders (<see cref="CheckoutHost.CardCancelled"/>).
/// </summary>
internal sealed class PosPayPage : PosPage
{
    /// <summary>
    /// This holds the cash typed as received, which Amount parses in the current culture.
    /// </summary>
    private readonly TextBox _received = new() { MinWidth = 100, Margin = new Thickness(4) };
    /// <summary>
    /// This holds the card share of a split payment.
    /// </summary>
    private readonly TextBox _card = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly PasswordBox _pin = new() { MinWidth = 100, Margin = new Thickness(4) };
    /// <summary>
    /// The pending PIN request, whose task is what AskPin's caller awaits; null when nothing is
    /// asked.
    /// </summary>
    private TaskCompletionSource<string?>? _asked;
    private string? _askedFor;
    /// <summary>
    /// The last tip method picked. It is ignored when the current tip offer does not list it.
    /// </summary>
    private string? _tipMethod;

    public PosPayPage(PosMode till) : base(till)
    {
        Listen(till.Checkout.State);
        Listen(till.Ports.TipAfter);
        Listen(till.OpenShift);
        // The card state is listened to only when a card flow exists at construction.
        if (till.Ports.Card is { } card) Listen(card.State);
        // Each PIN request stores its detail, creates a fresh completion source and queues a
        // redraw through BeginInvoke, because the caller may not be on the UI thread. The returned
        // task completes only in Answer.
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
        // The PIN row is added before the progress switch, so an approval can be answered whatever
        // the payment is doing.
        if (_asked is { } asked)
        {
            page.Children.Add(PosViews.Text($"A manager's PIN approves: {_askedFor}"));
            page.Children.Add(PosViews.Row([_pin, PosViews.Button("Approve", () => Answer(asked, _pin.Password)),
                PosViews.Button("Cancel", () => Answer(asked, null))]));
        }
        // Sending, Done and Failed each return early. Any other progress falls through to the
        // tender view below.
        switch (s.Progress)
        {
            case PaymentProgress.Sending:
                page.Children.Add(PosViews.Text("Paying…"));
                return page;
            case PaymentProgress.Done done:
                // The change is the cash received minus the paid total. For example, 50 received
                // on 42.30 shows change 7.70; with no cash received, no change is shown.
                page.Children.Add(PosViews.Text($"Paid {done.Total:0.00} {s.ResultCurrency}" +
                    (s.ResultCashReceived is { } cash ? $", change {cash - done.Total:0.00}" : "") + (s.ResultOffline ? " (offline)" : "")));
                // The result is closed before the taking page is shown, so the next order starts
                // without it.
                page.Children.Add(PosViews.Button("Next order", () => { Till.Checkout.CloseResult(); Till.Show(new PosTakingPage(Till)); }));
                page.Children.Add(TipAfter());
                return page;
            case PaymentProgress.Failed failed:
                page.Children.Add(PosViews.Text("Payment failed: " + failed.Error));
                page.Children.Add(PosViews.Row([PosViews.Button("Retry", () => Till.Checkout.RetryAsync(), Till),
                    PosViews.Button("Close", () => Till.Checkout.CloseResult())]));
                return page;
        }
        // With nothing to pay, a pending tip-after offer for the last paid order still shows.
        if (s.Paying is not { } paying)
        {
            page.Children.Add(PosViews.Text("Nothing to pay: press Pay on the order page."));
            page.Children.Add(TipAfter());
            return page;
        }
        // A shift is required because every pay choice carries the open shift's id.
        if (Till.OpenShift.Value is not { } shift)
        {
            page.Children.Add(PosViews.Text("Open a shift first (Shift page)."));
            return page;
        }
        var order = paying.Order;
        page.Children.Add(PosViews.Text($"Order {order.OrderNumber}: {order.TotalAmount:0.00} {paying.Currency}"));
        // Every tender builds its PayChoice with 0 first, the open shift's id and the signed-in
        // user's Sub; the cash received and the extras are optional.
        PayChoice Choice(string method, double? received = null, PosPayExtras? extras = null) =>
            new(0, method, shift.Id, Till.Me.Sub, received, extras);

        // Cash goes through PayCashAsync, which checks the amount first. Text that does not parse
        // passes null as the cash received.
        page.Children.Add(PosViews.Row([PosViews.Text("Cash received"), _received,
            PosViews.Button("Cash", () => PayCashAsync(paying, Choice("cash", Amount(_received.Text))), Till)]));
        // The card button is disabled while the card port is busy. Without a terminal it is still
        // pressable, and only its label says so.
        page.Children.Add(PosViews.Button("Card" + (s.Terminal is null ? " (no terminal)" : ""),
            () => Till.Checkout.ConfirmAsync(Choice("card")), Till, !Till.Ports.CardBusy));
        if (Till.Ports.Card is { } charge) page.Children.Add(Card(charge));
        // The context is built once per render and shared by every custom tender button. It
        // carries the location's pay options, the options the current view shows, the currency and
        // the country, which is empty when unknown.
        var context = new PayOptionsContext(Till.Settings.PayOptionsOf(order.LocationId),
            CheckoutPayOptions.ShownOf(Till.Controller.Taking.Value.View), "cash", paying.Offline,
            Till.Controller.CashRoundingHasPartials(order), Till.Controller.Taking.Value.Location?.Country ?? "", paying.Currency);
        // The tender id alone, carried in PaySheetOptions, picks the pay method and the extras,
        // which are computed against the order total.
        foreach (var tender in CheckoutPayOptions.Tenders(context))
        {
            var options = new PaySheetOptions(TenderId: tender.Id);
            page.Children.Add(PosViews.Button(tender.Name, () => Till.Checkout.ConfirmAsync(Choice(
                CheckoutPayOptions.PayMethod(context, options), extras: CheckoutPayOptions.Extras(context, options, order.TotalAmount, null))), Till));
        }
        // The cash share is the order total minus the typed card share. For example, a total of 40
        // with 15 typed gives cash 25; text that does not parse counts as 0, so everything goes to
        // cash.
        page.Children.Add(PosViews.Row([PosViews.Text("Split: card"), _card,
            PosViews.Button("Cash + card", () => Till.Checkout.ConfirmMixedAsync(0, shift.Id, Till.Me.Sub,
                new PosMixedTender(Cash: order.TotalAmount - (Amount(_card.Text) ?? 0), Card: Amount(_card.Text) ?? 0)), Till)]));
        // The checkout is dismissed before the page is left, so the order is no longer the one
        // being paid.
        page.Children.Add(PosViews.Button("Back to the order", () => { Till.Checkout.Dismiss(); Till.Show(new PosTakingPage(Till)); }));
        return page;
    }

    /// <summary>Cash only when what was received covers the cash due (the cash quote, its discount and rounding); short,
    /// the refusal says by how much.</summary>
    private Task PayCashAsync(PayingState paying, PayChoice choice)
    {
        var order = paying.Order;
        // The amount due comes from the cash quote with no tip, including the cash discount
        // percent, and Figures' Payable is taken as the cash due.
        var due = CheckoutLogic.Figures((method, tip) => Till.Controller.PayQuote(order, method, tip, paying.CashDiscountPercent),
            order.TotalAmount, paying.CashDiscountPercent, "cash", null, "").Payable;
        // CashTender resolves the received amount against what is due; only a tender that
        // CanConfirm accepts is confirmed.
        var tender = CashTender.Resolve(choice.CashReceived, due);
        if (CheckoutLogic.CanConfirm(false, false, "cash", tender)) return Till.Checkout.ConfirmAsync(choice);
        // The shortfall is the amount due minus the amount received; for example, 20.00 due with
        // 15 received flashes 5.00. Nothing is sent to the checkout.
        Till.Ports.Flash(MoneyTexts.CashNotEnough(PosText.En, due - tender.Received, paying.Currency));
        return Task.CompletedTask;
    }

    /// <summary>The terminal's charge as it stands, with what the operator may do in that state.</summary>
    private UIElement Card(CardChargeFlow card)
    {
        // Cancelled returns the checkout to the tenders after the operator gives up on a decline,
        // an unanswered charge or an unpaid recovery.
        void Cancelled() => Till.Checkout.CardCancelled();
        // Amounts arrive in minor units and are divided by 100, so 1250 shows as 12.50. The
        // Recovery cases for the Checking and Unknown stages are matched first, and any other
        // recovery stage falls to the approved case. Set aside is enabled only for a Corrupt
        // journal fault.
        return card.State.Value switch
        {
            CardChargeState.Charging c => PosViews.Text($"Charging {c.AmountMinor / 100.0:0.00} {c.Currency} on {c.TerminalName}…"),
            CardChargeState.Reconciling r => PosViews.Text($"{r.TerminalName}: recording the approved payment…"),
            CardChargeState.Declined d => PosViews.Row([PosViews.Text($"Declined on {d.TerminalName}: {d.Reason}"),
                PosViews.Button("Retry", () => card.RetryAsync(), Till, d.CanRetry),
                PosViews.Button("Cancel", () => { card.DismissDeclined(); Cancelled(); })]),
            CardChargeState.Unknown or CardChargeState.Manual => PosViews.Row([
                PosViews.Text("The terminal gave no answer: was the card paid?"),
                PosViews.Button("Paid", () => card.OperatorResolves(true)),
                PosViews.Button("Not paid", () => { card.OperatorResolves(false); Cancelled(); })]),
            CardChargeState.Recovery { Stage: RecoveryStage.Checking } => PosViews.Text("Checking an earlier card payment with the terminal…"),
            CardChargeState.Recovery { Stage: RecoveryStage.Unknown } rec => PosViews.Row([
                PosViews.Text($"An earlier card payment of {rec.Entry.AmountMinor / 100.0:0.00} has no answer: was it paid?"),
                PosViews.Button("Paid", card.RecoveryOperatorPaid),
                PosViews.Button("Not paid", () => { card.RecoveryOperatorNotPaid(); Cancelled(); }),
                PosViews.Button("Later", card.HideRecovery)]),
            CardChargeState.Recovery rec => PosViews.Row([
                PosViews.Text(PosText.Fill(CardChargeTexts.RecoveryApproved(Till.Text),
                    ("amount", $"{rec.Entry.ChargedMinor / 100.0:0.00} {rec.Entry.Currency}"), ("order", "#" + (rec.Entry.OrderNumber ?? rec.Entry.OrderId)))),
                PosViews.Text(CardChargeTexts.RecoveryDismissHint(Till.Text)),
                PosViews.Button(CardChargeTexts.RecoveryDismiss(Till.Text), card.RecoveryDismissApproved)]),
            CardChargeState.JournalFault f => PosViews.Row([PosViews.Text($"The card journal failed ({f.Kind}) {f.Detail}"),
                PosViews.Button("Set aside", () => card.SetAsideCorruptJournalAsync(), Till, f.Kind == JournalFaultKind.Corrupt)]),
            _ => PosViews.Text(""),
        };
    }

    /// <summary>The tip after payment the checkout offers: how it is paid (one of the offered methods), one button a
    /// preset, written to the paid order; a tip added says so and ends the offer, a refusal (not paid here, another
    /// shift's bill, refunded) or a failed write is shown.</summary>
    private UIElement TipAfter()
    {
        // With no tip offer, an empty text takes the section's place.
        if (Till.Ports.TipAfter.Value is not { } target) return PosViews.Text("");
        // The method is the kept pick when the offer lists it, else the first method offered, else
        // "cash".
        var method = target.Methods.Contains(_tipMethod ?? "") ? _tipMethod! : target.Methods.FirstOrDefault() ?? "cash";
        return PosViews.Column(PosViews.Row([PosViews.Text(MoneyTexts.TipAfterMethod(Till.Text)), .. target.Methods.Select(m =>
                (UIElement)PosViews.Button((m == method ? "✓ " : "") + m, () => { _tipMethod = m; Draw(); }))]),
            PosViews.Row([PosViews.Text("Tip"), .. target.Presets.Select(p =>
            (UIElement)PosViews.Button($"{p}%", async () =>
            {
                var amount = TipAfterPayment.TipFromPercent(target.Subtotal, p);
                TipAfterPlan plan;
                // Each press sends a new id. Any failure other than cancellation becomes a
                // refusal, so it shows through the same flash as a refusal.
                try { plan = await Till.Controller.TipAfterPaymentAsync(target.LocationId, target.OrderId, amount, method, target.ShiftId, TipAfterPayment.NewId()); }
                catch (Exception ex) when (ex is not OperationCanceledException) { plan = new TipAfterPlan.Rejected(null!); }
                // A tip that succeeds flashes the amount and clears the offer, which removes the
                // section on the next render.
                if (plan is TipAfterPlan.Ok ok)
                {
                    Till.Ports.Flash(MoneyTexts.TipAfterDone(Till.Text, ok.Amount, target.Currency));
                    Till.Ports.ClearTipAfter();
                }
                else if (plan is TipAfterPlan.Rejected r) Till.Ports.Flash(MoneyTexts.TipAfterRefusal(Till.Text, r.Reason));
            }, Till)), PosViews.Button("No tip", Till.Ports.ClearTipAfter)]));
    }

    /// <summary>
    /// The pending state and the PIN box are cleared before the result is set, so the next request
    /// starts empty. TrySetResult tolerates a task that is already complete.
    /// </summary>
    private void Answer(TaskCompletionSource<string?> asked, string? pin)
    {
        _asked = null;
        _pin.Clear();
        asked.TrySetResult(pin);
        Draw();
    }

    /// <summary>
    /// The current culture is used, so "12,50" reads as 12.5 where the comma is the decimal mark;
    /// text that does not parse gives null.
    /// </summary>
    private static double? Amount(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v) ? v : null;
}

using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Host;
using Garvora.Pos.Money;

namespace Garvora.App.Pos;

/// <summary>
/// A stored-value tender of the order being paid (<see cref="CheckoutHost.State"/>), opened from the pay page's
/// commands: <c>giftCardRedeem</c> looks a card up and takes an amount off it
/// (<see cref="CheckoutHost.GiftCardLookupAsync"/>/<see cref="CheckoutHost.GiftCardApplyAsync"/>),
/// <c>corporateTender</c> does the same on a corporate account (<see cref="CheckoutHost.CorporateLookupAsync"/>/
/// <see cref="CheckoutHost.CorporateApplyAsync"/>), <c>debtTender</c> puts what is due on a guest's debt
/// (<see cref="CheckoutHost.DebtOpenAsync"/>/<see cref="CheckoutHost.PayDebtAsync"/>), confirmed over the limit or
/// approved by a manager's PIN. What is left is paid on the pay page.
/// </summary>
internal sealed class PosTenderSheet : PosPage
{
    private readonly string _command;
    private readonly TextBox _code = new() { MinWidth = 160, Margin = new Thickness(4) };
    private readonly TextBox _amount = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly TextBox _name = new() { MinWidth = 160, Margin = new Thickness(4) };
    private readonly PosPinPrompt _pin;
    private DebtGuest? _guest;

    public PosTenderSheet(PosMode till, string command) : base(till)
    {
        _command = command;
        _pin = new PosPinPrompt(till, Draw);
        Listen(till.Checkout.State);
        Draw();
        if (command == "debtTender") _ = till.Checkout.DebtOpenAsync();
    }

    protected override UIElement Render()
    {
        var s = Till.Checkout.State.Value;
        var page = PosViews.Column(_pin.Render());
        var text = Till.Text;
        if (s.Paying is not { } paying)
            page.Children.Add(PosViews.Text("Nothing to pay: press Pay on the order page."));
        else if (Till.OpenShift.Value is not { } shift)
            page.Children.Add(PosViews.Text("Open a shift first (Shift page)."));
        else
        {
            page.Children.Add(PosViews.Text($"Order {paying.Order.OrderNumber}: {paying.Order.TotalAmount:0.00} {paying.Currency}"));
            switch (_command)
            {
                case "giftCardRedeem":
                    page.Children.Add(PosViews.Text(MoneyTexts.GiftCardPayMethod(text)));
                    foreach (var applied in s.GiftCard.Applied)
                        page.Children.Add(PosViews.Text(MoneyTexts.GiftCardApplied(text, applied.AppliedMinor, applied.BalanceMinor, paying.Currency)));
                    Lookup(page, s.GiftCard.Busy, () => Till.Checkout.GiftCardLookupAsync(_code.Text, 0),
                        s.GiftCard.Preview is { } card ? $"••{card.Last4}: {card.BalanceMinor / 100.0:0.00} {card.Currency}" : null,
                        s.GiftCard.Suggested, () => Till.Checkout.GiftCardApplyAsync(PosMode.Amount(_amount.Text) ?? 0, 0), s.GiftCard.Error);
                    break;
                case "corporateTender":
                    page.Children.Add(PosViews.Text(MoneyTexts.CorporatePayMethod(text)));
                    if (Till.Checkout.CorporateApplied() is { } corp)
                        page.Children.Add(PosViews.Text(MoneyTexts.CorporateApplied(text, corp.RedeemedMinor, paying.Currency)));
                    Lookup(page, s.Corporate.Busy, () => Till.Checkout.CorporateLookupAsync(_code.Text, 0),
                        s.Corporate.Preview is { } acc ? $"{acc.EmployeeName} {acc.ClientName}: {acc.SpendableMinor / 100.0:0.00}" : null,
                        s.Corporate.Suggested, () => Till.Checkout.CorporateApplyAsync(PosMode.Amount(_amount.Text) ?? 0, 0), s.Corporate.Error);
                    break;
                case "debtTender":
                    Debt(page, s.Debt, shift.Id);
                    break;
            }
        }
        page.Children.Add(PosViews.Button("Back to the pay page", () => Till.Show(new PosPayPage(Till))));
        return page;
    }

    /// <summary>The code looked up, what it holds, the amount to take (the suggestion filled in) and the refusal.</summary>
    private void Lookup(StackPanel page, bool busy, Func<Task> lookup, string? preview, double? suggested, Func<Task> apply, string? error)
    {
        page.Children.Add(PosViews.Row([_code, PosViews.Button("Look up", lookup, Till, !busy)]));
        if (preview is not null)
        {
            if (_amount.Text == "" && suggested is { } s) _amount.Text = s.ToString("0.00");
            page.Children.Add(PosViews.Text(preview));
            page.Children.Add(PosViews.Row([_amount, PosViews.Button("Apply", apply, Till, !busy)]));
        }
        if (error is not null) page.Children.Add(PosViews.Text(error));
    }

    /// <summary>The guests with a debt (or a new one by phone and name), what is due put on the picked guest.</summary>
    private void Debt(StackPanel page, DebtUiState debt, string shiftId)
    {
        page.Children.Add(PosViews.Text(MoneyTexts.DebtPayMethod(Till.Text)));
        if (debt.Loading) page.Children.Add(PosViews.Text("Loading the debts…"));
        Task Pay(DebtGuest guest, bool confirmed) => Till.Checkout.PayDebtAsync(0, shiftId, Till.Me.Sub, _guest = guest, confirmed);
        page.Children.Add(PosViews.Row(Debts.Balances(debt.Records).Select(b => (UIElement)PosViews.Button(
            $"{b.Name ?? b.Phone}  {Till.Price(b.Balance)}", () => Pay(new DebtGuest(b.Phone, b.Name), false), Till, !debt.Busy))));
        page.Children.Add(PosViews.Row([PosViews.Text("Phone"), _code, PosViews.Text("Name"), _name,
            PosViews.Button("Put on debt", () =>
            {
                if (Debts.PhoneValid(_code.Text)) return Pay(new DebtGuest(_code.Text, _name.Text.Trim() is { Length: > 0 } n ? n : null), false);
                Till.Ports.Flash(MoneyTexts.DebtPhoneInvalid(Till.Text));
                return Task.CompletedTask;
            }, Till, !debt.Busy)]));
        if (debt.Confirm is { } confirm && _guest is { } guest)
            page.Children.Add(PosViews.Row([PosViews.Text(confirm),
                PosViews.Button("Confirm", () => Pay(guest, true), Till),
                PosViews.Button("Cancel", Till.Checkout.DebtConfirmDismiss)]));
        if (debt.Error is { } error) page.Children.Add(PosViews.Text(error));
    }
}

/*
 * Runs one stored-value sale chosen by the command string: selling, loading or checking a gift
 * card, or repaying a guest's debt. Each payment button goes through PayAsync, which sets _busy
 * and redraws around the work. Ready then checks the open shift and the amount. ChargeAsync takes
 * the money on the chosen tender, and only without a refusal does the controller book the sale.
 * Results and refusals go into _note, which PayAsync's final redraw shows.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Money;
using Garvora.Pos.Money.GiftCardLoad;
using Garvora.Pos.Service.FeatureCommands;

namespace Garvora.App.Pos;

/// <summary>
/// The stored-value sales outside an order, on the till's open shift: <c>giftCardSale</c> issues a card for an amount
/// (<see cref="Garvora.Pos.Controller.PosOrderController.SellGiftCardAsync"/>), <c>giftCardLoad</c> checks a card
/// number and activates or tops it up (<c>GiftCardLoadLookupAsync</c>/<c>LoadGiftCardAsync</c>, texts of
/// <see cref="PosGiftCardLoadTexts"/>), <c>giftCardBalance</c> shows a card's balance
/// (<see cref="PosFeatureCommands.Balance"/>), <c>debtRepay</c> takes a guest's payment against their debt
/// (<c>LoadDebtLedgerAsync</c>/<c>RepayDebtAsync</c>). Each is paid in cash or by card on the terminal.
/// </summary>
internal sealed class PosStoredValueSheet : PosPage
{
    /// <summary>
    /// Picks the form Render builds and which steps run. An unknown value shows only the close
    /// button.
    /// </summary>
    private readonly string _command;
    private readonly PosGiftCardLoadTexts _t;
    private readonly TextBox _code = new() { MinWidth = 180, Margin = new Thickness(4) };
    private readonly TextBox _amount = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly TextBox _email = new() { MinWidth = 180, Margin = new Thickness(4) };
    /// <summary>
    /// Result of the last card lookup. Its Kind decides whether the load form appears.
    /// </summary>
    private GiftCardLoadMode? _mode;
    private IReadOnlyList<DebtRecord>? _ledger;
    /// <summary>
    /// The guest picked from the debt list, compared by phone to mark the selection.
    /// </summary>
    private DebtBalance? _guest;
    private string? _note;
    /// <summary>
    /// True while a payment or lookup runs. The buttons are passed its negation.
    /// </summary>
    private bool _busy;

    public PosStoredValueSheet(PosMode till, string command) : base(till)
    {
        _command = command;
        // Texts follow Lang, while the stock sheet uses Locale.
        _t = PosGiftCardLoadTexts.ForLocale(till.Lang);
        Draw();
        // Only debt repayment needs the ledger, so only it loads one.
        if (command == "debtRepay") _ = LedgerAsync();
    }

    private async Task LedgerAsync()
    {
        try { _ledger = await Till.Controller.LoadDebtLedgerAsync(Till.LocationId); }
        catch (Exception ex) { _note = ex.Message; }
        Draw();
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column();
        if (_note is { } note) page.Children.Add(PosViews.Text(note));
        switch (_command)
        {
            case "giftCardSale":
                page.Children.Add(PosViews.Text(MoneyTexts.GiftCardSaleReceiptLine(Till.Text)));
                page.Children.Add(PosViews.Row([PosViews.Text(_t.AmountLabel), _amount, PosViews.Text("E-mail"), _email]));
                page.Children.Add(Tenders(SellAsync));
                break;
            // Loading and balance share the number box and check button. Only loading adds the
            // amount and tenders, and only once a lookup gave a Kind.
            case "giftCardLoad" or PosFeatureCommands.GiftCardBalance:
                page.Children.Add(PosViews.Text(_t.NumberHint));
                // The button reads "Checking" and is not offered while busy.
                page.Children.Add(PosViews.Row([PosViews.Text(_t.NumberLabel), _code,
                    PosViews.Button(_busy ? _t.Checking : _t.Check, CheckAsync, Till, !_busy)]));
                if (_command == "giftCardLoad" && _mode?.Kind is { } kind)
                {
                    page.Children.Add(PosViews.Row([PosViews.Text(_t.AmountLabel), _amount]));
                    page.Children.Add(Tenders(method => LoadAsync(kind, method)));
                }
                break;
            case "debtRepay":
                // Only guests whose ledger balance is above zero get a button, labelled by name or
                // else phone.
                if (_ledger is null) page.Children.Add(PosViews.Text("Loading the debts…"));
                else page.Children.Add(PosViews.Row(Debts.Balances(_ledger).Where(b => b.Balance > 0).Select(b =>
                    (UIElement)PosViews.Button($"{(_guest?.Phone == b.Phone ? "✓ " : "")}{b.Name ?? b.Phone}  {Till.Price(b.Balance)}",
                        () => { _guest = b; Draw(); }))));
                if (_guest is not null)
                {
                    page.Children.Add(PosViews.Row([PosViews.Text(_t.AmountLabel), _amount]));
                    page.Children.Add(Tenders(RepayAsync));
                }
                break;
        }
        page.Children.Add(PosViews.Button(_t.DoneClose, () => Till.Show(new PosTakingPage(Till))));
        return page;
    }

    /// <summary>
    /// Each tender wraps the given action in PayAsync, passing "cash" or "card".
    /// </summary>
    private UIElement Tenders(Func<string, Task> pay) => PosViews.Row([
        PosViews.Text(_t.MethodLabel),
        PosViews.Button(_t.MethodCash, () => PayAsync(() => pay("cash")), Till, !_busy),
        PosViews.Button(_t.MethodCard, () => PayAsync(() => pay("card")), Till, !_busy),
    ]);

    /// <summary>
    /// Busy is drawn before the await. The finally redraws even when pay throws, and this redraw is
    /// what shows the notes set by the sale methods.
    /// </summary>
    private async Task PayAsync(Func<Task> pay)
    {
        _busy = true;
        Draw();
        try { await pay(); }
        finally
        {
            _busy = false;
            Draw();
        }
    }

    /// <summary>The shift the sale books on and the typed amount, or the refusal shown.</summary>
    private (string Shift, double Amount)? Ready(string amountRequired)
    {
        // Text that does not parse counts as 0. The shift check comes first, so a missing shift is
        // reported even for an empty amount.
        var amount = PosMode.Amount(_amount.Text) ?? 0;
        if (Till.OpenShift.Value is not { } shift) _note = "Open a shift first (Shift page).";
        else if (amount <= 0) _note = amountRequired;
        else return (shift.Id, amount);
        return null;
    }

    private async Task<System.Text.Json.Nodes.JsonObject?> ChargeAsync(string method, double amount, string opId)
    {
        // _note becomes the refusal, and becomes null when there is none, clearing old text.
        // Callers stop when _note is set.
        var (terminal, refusal) = await Till.TenderAsync(method, amount, opId);
        _note = refusal;
        return terminal;
    }

    private async Task SellAsync(string method)
    {
        if (Ready(MoneyTexts.GiftCardSaleAmountRequired(Till.Text)) is not { } ready) return;
        // The same key serves as the terminal's operation id and the sale's key.
        var key = "gcs-" + Guid.NewGuid().ToString("N");
        var terminal = await ChargeAsync(method, ready.Amount, key);
        if (_note is not null) return;
        try
        {
            var (card, sale) = await Till.Controller.SellGiftCardAsync(Till.LocationId, ready.Shift, ready.Amount, method,
                _email.Text.Trim() is { Length: > 0 } email ? email : null, Till.Lang, key,
                MoneyTexts.GiftCardSaleReceiptLine(Till.Text), terminal: terminal);
            // Minor units become the price, e.g. 2500 shows as 25.00.
            _note = $"{MoneyTexts.GiftCardSaleReceiptLine(Till.Text)} ••{card.Last4}: {card.Code}  {Till.Price(card.BalanceMinor / 100d)}"
                + (PosMode.SaleTrouble(sale) is { } trouble ? " " + trouble : "");
        }
        catch (GiftCardException ex) { _note = MoneyTexts.GiftCardError(Till.Text, ex.Reason); }
    }

    private async Task CheckAsync()
    {
        _busy = true;
        // Clearing the mode hides an old load form while the new number is checked.
        _mode = null;
        Draw();
        try
        {
            _mode = await Till.Controller.GiftCardLoadLookupAsync(Till.LocationId, _code.Text);
            // The balance command turns the lookup into a balance or a refusal. Loading shows the
            // card's state instead. Fill runs twice: first last4, then balance.
            _note = _command == PosFeatureCommands.GiftCardBalance
                ? PosFeatureCommands.Balance(_mode, PosGiftCardLoad.Normalize(_code.Text), _t) switch
                {
                    PosFeatureCommands.BalanceOutcome.Ok ok => PosGiftCardLoadTexts.Fill(PosGiftCardLoadTexts.Fill(_t.StateLoad,
                        "last4", ok.Last4), "balance", Till.Price(ok.BalanceMinor / 100d)),
                    PosFeatureCommands.BalanceOutcome.No no => no.Text,
                    _ => null,
                }
                : _mode switch
                {
                    GiftCardLoadMode.Load l => PosGiftCardLoadTexts.Fill(PosGiftCardLoadTexts.Fill(_t.StateLoad,
                        "last4", l.Last4), "balance", Till.Price(l.BalanceMinor / 100d)),
                    GiftCardLoadMode.Activate a => a.InPool ? _t.StateNewPool : _t.StateNew,
                    GiftCardLoadMode.Blocked b => PosGiftCardLoad.BlockedText(_t, b.Reason),
                    _ => null,
                };
        }
        catch (Exception ex) { _note = ex is GiftCardLoadException g ? PosGiftCardLoad.ErrorText(_t, g.Code, !Till.Network.IsOnline()) : _t.ErrGeneric; }
        finally { _busy = false; }
        Draw();
    }

    private async Task LoadAsync(string kind, string method)
    {
        if (Ready(_t.AmountRequired) is not { } ready) return;
        // The key is built from kind, code, amount in minor units (12.5 gives 1250) and method.
        // The terminal charge gets its own random id.
        var key = PosGiftCardLoad.Fingerprint(kind, _code.Text, (long)Math.Round(ready.Amount * 100), method);
        var terminal = await ChargeAsync(method, ready.Amount, "gcl-" + Guid.NewGuid().ToString("N"));
        if (_note is not null) return;
        try
        {
            var done = await Till.Controller.LoadGiftCardAsync(Till.LocationId, ready.Shift, kind, _code.Text, ready.Amount, method,
                key, last4 => PosGiftCardLoadTexts.Fill(kind == "load" ? _t.ReceiptLoad : _t.ReceiptActivate, "last4", last4),
                terminal: terminal);
            // A duplicate load gets its own message instead of the new balance.
            _note = done.Card.Duplicate ? _t.DoneDuplicate : PosGiftCardLoadTexts.Fill(PosGiftCardLoadTexts.Fill(
                kind == "load" ? _t.DoneLoad : _t.DoneActivate, "last4", done.Card.Last4), "balance", Till.Price(done.Card.BalanceMinor / 100d))
                + (PosMode.SaleTrouble(done.Sale) is { } trouble ? " " + trouble : "");
            // The load form hides until the card is checked again.
            _mode = null;
        }
        catch (GiftCardLoadException ex)
        {
            var reason = PosGiftCardLoad.ErrorText(_t, ex.Code, !Till.Network.IsOnline());
            // When the terminal returned a result the money was taken, so the error uses the
            // charged texts with the reason filled in.
            _note = terminal is null ? reason : PosGiftCardLoadTexts.Fill(kind == "load" ? _t.ErrChargedLoad : _t.ErrChargedActivate, "reason", reason);
        }
    }

    private async Task RepayAsync(string method)
    {
        // Needs both a picked guest and a loaded ledger; otherwise nothing happens.
        if (_guest is not { } guest || _ledger is null) return;
        var amount = PosMode.Amount(_amount.Text) ?? 0;
        // The amount is checked against the guest's balance before Ready. That is why Ready is
        // given an empty refusal text and serves only for the shift check.
        if (MoneyTexts.RepayError(Till.Text, Debts.RepayCheckOf(amount, guest.Balance)) is { } refused)
        {
            _note = refused;
            return;
        }
        if (Ready("") is not { } ready) return;
        var opId = "dr-" + Guid.NewGuid().ToString("N");
        var terminal = await ChargeAsync(method, ready.Amount, opId);
        if (_note is not null) return;
        var sale = await Till.Controller.RepayDebtAsync(Till.LocationId, ready.Shift, new DebtGuest(guest.Phone, guest.Name),
            ready.Amount, method, MoneyTexts.DebtRepayReceiptLine(Till.Text), opId, null, terminal, _ledger, CancellationToken.None);
        // The ledger returned with the sale replaces the old one, so the list shows the new
        // balances. The guest is unpicked.
        _ledger = sale.Ledger;
        _guest = null;
        _note = MoneyTexts.DebtRepayDone(Till.Text, ready.Amount, Till.Currency) + (PosMode.SaleTrouble(sale) is { } trouble ? " " + trouble : "");
    }
}

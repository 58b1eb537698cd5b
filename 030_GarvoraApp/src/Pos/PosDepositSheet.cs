/*
 * Takes money ahead on the saved bill in one of two modes fixed at construction: an advance (a
 * prepayment) or a layaway held with deposits. LoadAsync reads the bill for that mode. For a
 * layaway it asks the controller for the state and a block reason. For an advance it runs local
 * pre-checks and asks for a quote only when they pass; a block becomes the note. Render shows the
 * quote or the layaway state with amount boxes and cash and card buttons. Every completed action
 * ends in Done, which sets the note, empties the amount and reloads, so the figures shown come
 * from a fresh read.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Core.Models;
using Garvora.Pos.Controller;
using Garvora.Pos.Money.Advance;
using Garvora.Pos.Money.Layaway;

namespace Garvora.App.Pos;

/// <summary>
/// Money taken ahead on the saved bill: <c>advance</c> takes a prepayment up to what remains
/// (<see cref="PosOrderController.PrepareAdvanceAsync"/>/<see cref="PosOrderController.TakeAdvanceAsync"/>, texts of
/// <see cref="PosAdvanceTexts"/>); <c>layaway</c> puts the bill on hold for a guest until a day with a first deposit,
/// then takes more deposits, moves the day or cancels it with the deposits refunded
/// (<see cref="PosOrderController.PrepareLayawayAsync"/>, <c>LayawayDepositAsync</c>, <c>LayawayChangeUntilAsync</c>,
/// <c>LayawayCancelAsync</c>, texts of <see cref="PosLayawayTexts"/>). Each is paid in cash or by card.
/// </summary>
internal sealed class PosDepositSheet : PosPage
{
    /// <summary>
    /// Fixed for the sheet's life; decides whether LoadAsync fills the quote or the layaway state.
    /// </summary>
    private readonly bool _layaway;
    private readonly PosAdvanceTexts _a;
    private readonly PosLayawayTexts _l;
    private readonly TextBox _amount = new() { MinWidth = 100, Margin = new Thickness(4) };
    /// <summary>
    /// Holds the guest name when creating a layaway and the cancel reason for an active one.
    /// </summary>
    private readonly TextBox _name = new() { MinWidth = 160, Margin = new Thickness(4) };
    private readonly TextBox _phone = new() { MinWidth = 140, Margin = new Thickness(4) };
    private readonly TextBox _until = new() { MinWidth = 110, Margin = new Thickness(4) };
    private AdvanceQuote? _quote;
    private LayawayState? _state;
    private string? _note;

    public PosDepositSheet(PosMode till, bool layaway) : base(till)
    {
        _layaway = layaway;
        _a = PosAdvanceTexts.ForLocale(till.Lang);
        _l = PosLayawayTexts.ForLocale(till.Lang);
        // A new layaway's end day defaults to 14 days after the local today.
        _until.Text = PosLayaways.AddDays(Today, 14);
        Draw();
        _ = LoadAsync();
    }

    /// <summary>
    /// The local calendar day, against which end days are checked.
    /// </summary>
    private static string Today => PosLayaways.LocalDay(DateTimeOffset.Now);

    /// <summary>
    /// True when the till location's country code is RU in any letter case; it is handed to the
    /// layaway preparation.
    /// </summary>
    private bool Ru => string.Equals(Till.TillLocation?.Country, "RU", StringComparison.OrdinalIgnoreCase);

    /// <summary>The saved bill read for the sheet, or why it cannot be.</summary>
    private async Task LoadAsync()
    {
        // Without a saved target order, neither mode has a bill to read.
        if (Till.Controller.Taking.Value.TargetOrder is not { } order) _note = _a.NotSaved;
        else if (_layaway)
        {
            var prepared = await Till.Controller.PrepareLayawayAsync(order, Ru);
            _state = prepared.State;
            // Only offline and missing-bill blocks get a text; any other block leaves the note
            // empty.
            _note = prepared.Block switch { LayawayBlock.Offline => _a.Offline, LayawayBlock.BillMissing => _a.BillMissing, _ => null };
        }
        else
        {
            // The checks made before the bill is read: its lines, the backend reachable, a shift open.
            var t = Till.Controller.Taking.Value;
            // The saved-bill flag is passed as true because this branch already holds a target
            // order; lines, network and an open shift decide the rest.
            var pre = PosAdvances.PreBlock(t.Lines.Count > 0 || t.SavedLines.Count > 0, true, Till.Network.IsOnline(), Till.OpenShift.Value is not null);
            // The controller is asked only when the pre-checks pass; otherwise no quote is shown
            // and the pre-block's text is.
            var prepared = pre == AdvanceBlock.None ? await Till.Controller.PrepareAdvanceAsync(order) : null;
            _quote = prepared?.Quote;
            // Any block not listed, BillMissing included, falls to the bill-missing text.
            _note = (prepared?.Block ?? pre) switch
            {
                AdvanceBlock.None => null,
                AdvanceBlock.NoLines => _a.NoLines,
                AdvanceBlock.NotSaved => _a.NotSaved,
                AdvanceBlock.Offline => _a.Offline,
                AdvanceBlock.NoShift => _a.NoShift,
                AdvanceBlock.FiscalUnknown => _a.FiscalUnknown,
                AdvanceBlock.NoPrepaymentSign => _a.NoSign,
                AdvanceBlock.NothingDue => _a.NothingDue,
                _ => _a.BillMissing,
            };
        }
        Draw();
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Text(_layaway ? _l.TitleManage : _a.Title));
        if (_note is { } note) page.Children.Add(PosViews.Text(note));
        if (_quote is { } q)
        {
            page.Children.Add(PosViews.Text($"{_a.Prepaid}: {Till.Price(q.Taken)} · {_a.Remaining} {Till.Price(q.Remaining)}"));
            page.Children.Add(PosViews.Row([PosViews.Text(_a.AmountLabel), _amount]));
            page.Children.Add(PosViews.Text(_a.CardNote));
            page.Children.Add(Tenders(_a.Cash, _a.Card, method => AdvanceAsync(q, method)));
        }
        if (_state is { } s)
        {
            var money = s.Money;
            page.Children.Add(PosViews.Text($"{_l.Total} {Till.Price(PosLayaways.Major(money.TotalMinor))} · {_l.Paid} " +
                $"{Till.Price(PosLayaways.Major(money.PaidMinor))} · {_l.Remaining} {Till.Price(PosLayaways.Major(money.RemainingMinor))}"));
            // An active layaway takes more deposits, a new end day or a cancel; without one, the
            // form creates it with a first deposit.
            if (s.Active is { } active)
            {
                page.Children.Add(PosViews.Text($"{active.CustomerName} · {_l.Until} {active.Until}"));
                page.Children.Add(PosViews.Row([PosViews.Text(_l.PayAmount), _amount]));
                page.Children.Add(Tenders(_l.Cash, _l.Card, method => DepositAsync(s, active, method, created: false)));
                page.Children.Add(PosViews.Row([PosViews.Text(_l.Until), _until, PosViews.Button(_l.SaveUntil, () => UntilAsync(s), Till)]));
                page.Children.Add(PosViews.Row([PosViews.Text(_l.CancelReason), _name, PosViews.Button(_l.Cancel, () => CancelAsync(s), Till)]));
            }
            else
            {
                page.Children.Add(PosViews.Row([PosViews.Text(_l.CustomerName), _name, PosViews.Text(_l.CustomerPhone), _phone]));
                page.Children.Add(PosViews.Row([PosViews.Text(_l.Until), _until, PosViews.Text(_l.Deposit), _amount]));
                page.Children.Add(Tenders(_l.Cash, _l.Card, method => CreateAsync(s, method)));
            }
        }
        page.Children.Add(PosViews.Button(_l.Close, () => Till.Show(new PosTakingPage(Till))));
        return page;
    }

    /// <summary>
    /// Both tenders share one handler, told apart by the method string cash or card.
    /// </summary>
    private UIElement Tenders(string cash, string card, Func<string, Task> pay) =>
        PosViews.Row([PosViews.Button(cash, () => pay("cash"), Till), PosViews.Button(card, () => pay("card"), Till)]);

    /// <summary>
    /// The amount box is cleared and the bill is read again so the figures match the change just
    /// made.
    /// </summary>
    private async Task Done(string? note)
    {
        _note = note;
        _amount.Clear();
        await LoadAsync();
    }

    private async Task AdvanceAsync(AdvanceQuote q, string method)
    {
        // Text that can't be read counts as 0; any check result other than Ok against what remains
        // shows the too-much text.
        var amount = PosMode.Amount(_amount.Text) ?? 0;
        if (PosAdvances.Check(amount, q.Remaining) != AdvanceAmountCheck.Ok) { _note = _a.TooMuch; Draw(); return; }
        // Checked at tap time because the shift may have closed since loading.
        if (Till.OpenShift.Value is not { } shift) { _note = _a.NoShift; Draw(); return; }
        // A new dashless GUID identifies this prepayment.
        var r = await Till.Controller.TakeAdvanceAsync(q, amount, method, shift.Id, Guid.NewGuid().ToString("N"), _a.LineName, Till.Ports.Audit());
        // Refused shows the error text and recorded shows taken; otherwise the not-signalled text,
        // with the error appended when there is one.
        await Done(r.Refused ? _a.Error : r.Recorded ? _a.Taken : _a.NotSignalled + (r.Error is { } e ? " " + e : ""));
    }

    private Task CreateAsync(LayawayState s, string method)
    {
        // The deposit is parsed into minor units and the draft is checked (name, end day, deposit
        // against the bill total, today) before anything is built.
        var deposit = PosLayaways.ParseMinor(_amount.Text);
        var error = PosLayaways.ValidateDraft(_name.Text, _until.Text.Trim(), deposit, s.Money.TotalMinor, Today);
        if (error != LayawayError.None) { _note = PosLayaways.ErrorText(_l, error); Draw(); return Task.CompletedTask; }
        // The layaway is built locally with the operator's name and a UTC creation stamp; it
        // reaches the order only through this first deposit.
        var layaway = PosLayaways.New(_until.Text.Trim(), _name.Text, _phone.Text, null, Till.Me.Name,
            DateTimeOffset.UtcNow.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        return DepositAsync(s, layaway, method, created: true, deposit);
    }

    /// <summary>A deposit (the first one creates the layaway): the card charged on the terminal, the deposit receipted
    /// and written on the order with the layaway.</summary>
    private async Task DepositAsync(LayawayState s, PosLayaway layaway, string method, bool created, long? amountMinor = null)
    {
        // A new layaway passes its already checked deposit; later deposits parse the box here.
        var minor = amountMinor ?? PosLayaways.ParseMinor(_amount.Text);
        // Only later deposits are checked against what remains; the first was checked with the
        // draft.
        if (!created && PosLayaways.ValidatePayment(minor, s.Money.RemainingMinor) is var error and not LayawayError.None)
        { _note = PosLayaways.ErrorText(_l, error); Draw(); return; }
        if (Till.OpenShift.Value is not { } shift) { _note = _l.ErrShift; Draw(); return; }
        // One op id, from the order id and the current millisecond, ties the terminal tender to
        // the recorded deposit.
        var opId = PosLayaways.NewOpId(s.Order.OrderId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The tender runs first; a refusal stops here with its text, before the deposit is
        // written.
        var (terminal, refusal) = await Till.TenderAsync(method, PosLayaways.Major(minor), opId);
        if (refusal is not null) { _note = refusal; Draw(); return; }
        var r = await Till.Controller.LayawayDepositAsync(method, minor, s, opId, _l.Deposit, shift.Id, Till.Ports.Audit(), terminal,
            layaway, _l.MovementLabel, created);
        // Refused shows the save error; otherwise the controller's error text, or the created or
        // paid toast.
        await Done(r.Refused ? _l.ErrSave : r.Error ?? (created ? _l.CreatedToast : _l.PaidToast));
    }

    private async Task UntilAsync(LayawayState s)
    {
        // The new end day is checked against today before the controller is asked.
        var error = PosLayaways.ValidateUntil(_until.Text.Trim(), Today);
        if (error != LayawayError.None) { _note = PosLayaways.ErrorText(_l, error); Draw(); return; }
        var (ok, _) = await Till.Controller.LayawayChangeUntilAsync(s, _until.Text.Trim());
        await Done(ok ? _l.UntilToast : _l.ErrSave);
    }

    /// <summary>The layaway cancelled; its deposits are refunded on the open shift (cash back from the drawer, a card
    /// refund noted for the terminal).</summary>
    private async Task CancelAsync(LayawayState s)
    {
        if (Till.OpenShift.Value is not { } shift) { _note = _l.ErrShift; Draw(); return; }
        // The name box's text is passed as the cancel reason.
        var r = await Till.Controller.LayawayCancelAsync(s, shift.Id, _name.Text, _l.Deposit, _l.RefundReason, Till.Ports.Audit(), null);
        // When part of the deposits was paid by card, a hint about the card refund is added.
        await Done(r.Cancelled ? _l.CancelledToast + (r.CardMinor > 0 ? " " + _l.CardRefundHint : "") : _l.ErrSave);
    }
}

/*
 * Finds a school family, shows its balance, invoices and payments, and pays or refunds against it
 * on the open shift. A search fills the family list and may open an account at once. Choosing an
 * account preselects the matched invoice, or else the first one, and fills the amount box. Pay and
 * refund check the amount, build run deps from the open shift and the fiscal capabilities, call
 * the controller and turn the outcome into a single note. After a success the account is reloaded,
 * so the balance and the payments shown are current. All state lives in fields, and every step
 * ends with Draw.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Controller;
using Garvora.Pos.Service.School;

namespace Garvora.App.Pos;

/// <summary>
/// <c>schoolPay</c>: the family found by its number, an invoice number or a pupil's surname, phone or email
/// (<see cref="PosSchoolWire.SearchAsync"/> over <see cref="PosSchoolClient"/>); one of its invoices (or the whole
/// family's debt) paid in cash, by card or split, on the open shift (<see cref="PosOrderController.SchoolPayAsync"/>),
/// or one of its payments refunded (<see cref="PosOrderController.SchoolRefundAsync"/>). Texts of
/// <see cref="PosSchoolPayTexts"/>.
/// </summary>
internal sealed class PosSchoolSheet : PosPage
{
    private readonly PosSchoolPayTexts _t;
    private readonly TextBox _query = new() { MinWidth = 220, Margin = new Thickness(4) };
    private readonly TextBox _amount = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly TextBox _splitCash = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly TextBox _refundAmount = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly TextBox _reason = new() { MinWidth = 200, Margin = new Thickness(4) };
    private IReadOnlyList<SchoolContactFamily> _families = [];
    private SchoolPosAccount? _account;
    /// <summary>
    /// A null invoice selects the option that pays against the whole remaining debt.
    /// </summary>
    private SchoolPosInvoice? _invoice;
    /// <summary>
    /// The payment picked for a refund; it is reset whenever a different account is chosen.
    /// </summary>
    private SchoolPosPayment? _payment;
    /// <summary>
    /// The one message line; each search, lookup, payment or refund replaces it.
    /// </summary>
    private string? _note;

    public PosSchoolSheet(PosMode till) : base(till)
    {
        _t = PosSchoolPayTexts.ForLocale(till.Locale);
        Draw();
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Text(_t.Title));
        if (_note is { } note) page.Children.Add(PosViews.Text(note));
        page.Children.Add(PosViews.Row([PosViews.Text(_t.SearchLabelAny), _query, PosViews.Button(_t.SearchButton, SearchAsync, Till)]));
        if (_families.Count > 0) page.Children.Add(PosViews.Text(_t.FamiliesLabel));
        page.Children.Add(PosViews.Row(_families.Select(f => (UIElement)PosViews.Button(
            $"{f.Label} · {PosSchoolPay.MajorText(f.DebtMinor)}", () => OpenAsync(f.AccountId), Till))));
        if (_account is not { } a)
        {
            page.Children.Add(PosViews.Button(_t.Close, () => Till.Show(new PosTakingPage(Till))));
            return page;
        }
        // A negative balance reads as debt and is shown as its absolute value: a balance of -1500
        // in minor units shows the debt text with MajorText(1500).
        page.Children.Add(PosViews.Text(PosSchoolPayTexts.Fill(a.BalanceMinor < 0 ? _t.BalanceDebt : _t.BalanceCredit,
            "amount", PosSchoolPay.MajorText(Math.Abs(a.BalanceMinor))) + " · " + a.Label));

        page.Children.Add(PosViews.Text(_t.TabPay + " — " + _t.InvoicesLabel));
        var rows = a.Invoices.Select(i => (UIElement)PosViews.Button((_invoice == i ? "✓ " : "") + i.Number + " · " +
            PosSchoolPayTexts.Fill(PosSchoolPayTexts.Fill(_t.InvoiceRemaining, "balance", PosSchoolPay.MajorText(i.RemainingMinor)),
                "due", i.Overdue ? _t.Overdue : ""), () => Pick(i))).ToList();
        // The last option, checked when no invoice is picked, totals the remaining amounts of all
        // invoices.
        rows.Add(PosViews.Button((_invoice is null ? "✓ " : "") + PosSchoolPayTexts.Fill(_t.AdvanceOption, "total",
            PosSchoolPay.MajorText(a.Invoices.Sum(i => i.RemainingMinor))), () => Pick(null)));
        page.Children.Add(PosViews.Row(rows));
        page.Children.Add(PosViews.Row([PosViews.Text(_t.AmountLabel), _amount]));
        page.Children.Add(PosViews.Row([PosViews.Text(_t.TenderLabel),
            PosViews.Button(_t.PayCash, () => PayAsync(a, SchoolPosTender.Cash), Till),
            PosViews.Button(_t.PayCard, () => PayAsync(a, SchoolPosTender.Card), Till),
            PosViews.Text(_t.SplitCashLabel), _splitCash,
            PosViews.Button(_t.PaySplit, () => PayAsync(a, new SchoolPosTender("split", PosSchoolPay.ToMinor(_splitCash.Text) ?? 0)), Till)]));

        page.Children.Add(PosViews.Text(a.Payments is { Count: > 0 } ? _t.RefundPaymentsLabel : _t.RefundEmpty));
        // Payments may be null, in which case the list is drawn empty.
        page.Children.Add(PosViews.Row((a.Payments ?? []).Select(p => (UIElement)PosViews.Button(
            $"{(_payment == p ? "✓ " : "")}{p.At} · {PosSchoolPay.MajorText(p.AmountMinor)}" +
            PosSchoolPayTexts.Fill(_t.RefundLeft, "left", PosSchoolPay.MajorText(p.RefundableMinor)), () => { _payment = p; Draw(); }))));
        // The refund amount, reason and method buttons appear only after a payment has been
        // picked.
        if (_payment is { } paid)
        {
            page.Children.Add(PosViews.Row([PosViews.Text(_t.AmountLabel), _refundAmount, PosViews.Text(_t.RefundReasonLabel), _reason]));
            page.Children.Add(PosViews.Row([PosViews.Text(_t.RefundMethodLabel),
                PosViews.Button(_t.RefundCash, () => RefundAsync(a, paid, "cash"), Till),
                PosViews.Button(_t.RefundCard, () => RefundAsync(a, paid, "card"), Till)]));
        }
        page.Children.Add(PosViews.Button(_t.Close, () => Till.Show(new PosTakingPage(Till))));
        return page;
    }

    private void Pick(SchoolPosInvoice? invoice)
    {
        _invoice = invoice;
        // Fills the amount with the picked invoice's remainder, or with the sum of all remainders
        // for the whole-debt option; _account is set by Choose before it calls this.
        _amount.Text = PosSchoolPay.MajorText(invoice?.RemainingMinor ?? _account!.Invoices.Sum(i => i.RemainingMinor));
        Draw();
    }

    private async Task SearchAsync()
    {
        // Both are cleared first, so a failed search leaves no families from an earlier one on
        // screen.
        _note = null;
        _families = [];
        try
        {
            var found = await PosSchoolWire.SearchAsync(_query.Text, Till.School.Deps(Till.LocationId, numberOnly: false));
            _families = found.Families;
            Choose(found.Account);
            // The not-found note is shown only when the search returned neither an account nor any
            // families.
            if (found.Account is null && found.Families.Count == 0) _note = _t.NotFoundAny;
        }
        catch (SchoolApiException ex) { _note = ex.Unavailable ? _t.Unavailable : _t.LookupError; }
        Draw();
    }

    private async Task OpenAsync(string accountId)
    {
        // Looks the account up by id and takes the first result; an empty result clears the shown
        // account.
        try { Choose((await Till.School.LookupAsync(Till.LocationId, null, accountId)).FirstOrDefault()); }
        catch (SchoolApiException ex) { _note = ex.NotFound ? _t.ErrAccountNotFound : _t.LookupError; }
        Draw();
    }

    private void Choose(SchoolPosAccount? account)
    {
        _account = account;
        _payment = null;
        // When the account has no invoices, Pick(null) selects the whole-debt option and fills the
        // amount with a total of 0.
        if (account is not null) Pick(account.Invoices.FirstOrDefault(i => i.Id == account.MatchedInvoiceId) ?? account.Invoices.FirstOrDefault());
    }

    /// <summary>The school run over this till's controller on the open shift, with the fiscal device's capabilities.</summary>
    private async Task<SchoolRunDeps?> DepsAsync(SchoolPosAccount a)
    {
        if (Till.OpenShift.Value is not { } shift)
        {
            // Without an open shift, nothing can be paid: the note is set and callers redraw and
            // stop.
            _note = "Open a shift first (Shift page).";
            return null;
        }
        SchoolFiscalCaps? caps = null;
        // If the capabilities cannot be read, caps stays null and the run is built without them.
        try { caps = await Till.Controller.SchoolFiscalCapsAsync(Till.LocationId); }
        catch (Exception) { }
        // The callback writes any updated shift back to the till, so the open shift stays current
        // after the run.
        return Till.Controller.SchoolRunDeps(Till.School, Till.LocationId, shift.Id, a.Id, caps, s => Till.OpenShift.Value = s);
    }

    /// <summary>The payment: the card part charged on the terminal first, then the school told, the receipt fiscalised
    /// and recorded, the cash part paid into the drawer.</summary>
    private async Task PayAsync(SchoolPosAccount a, SchoolPosTender tender)
    {
        var amount = PosSchoolPay.ToMinor(_amount.Text);
        // The amount must be above 0, and the tender must split that amount; the note stays null
        // only when both checks pass.
        _note = amount is not > 0 ? _t.AmountInvalid : PosSchoolPay.Split(tender, amount.Value) is null ? _t.SplitInvalid : null;
        // DepsAsync runs only once validation has passed, and it sets its own note when there is
        // no shift.
        if (_note is not null || await DepsAsync(a) is not { } deps) { Draw(); return; }
        var split = PosSchoolPay.Split(tender, amount!.Value)!;
        // The sign comes from the invoice reference (null for the whole-debt option) and the
        // amount; it drives the op id, the line name and the final text.
        var sign = PosSchoolPay.Sign(_invoice?.Ref, amount.Value);
        var opId = PosSchoolPay.NewOpId(sign);
        // The lessons text fills in the family and leaves "{number}" in the amount slot, while the
        // advance text puts the account id there; LineName chooses between them by sign.
        var lessons = PosSchoolPayTexts.Fill(PosSchoolPayTexts.Fill(_t.ReceiptLessons, "family", a.Label), "amount", "{number}");
        var advance = PosSchoolPayTexts.Fill(PosSchoolPayTexts.Fill(_t.ReceiptAdvance, "family", a.Label), "amount", a.Id);
        var lineName = PosSchoolPay.LineName(lessons, advance, sign, _invoice?.Number);
        // The card part is charged on the terminal under the same op id before the school is told;
        // a cash-only payment skips the terminal, and a refusal stops here.
        var (terminal, refusal) = split.CardMinor > 0 ? await Till.TenderAsync("card", PosSchoolPay.Major(split.CardMinor), opId) : (null, null);
        if (refusal is not null) { _note = refusal; Draw(); return; }
        // For the whole-debt option, _invoice?.Ref is null; the null-forgiving operator does not
        // change the value passed.
        var r = await Till.Controller.SchoolPayAsync(deps, new SchoolPosDraft(a.Id, a.Label, _invoice?.Ref!, amount.Value, tender),
            opId, lineName, Till.Ports.Audit(), terminal);
        var result = r.Receipt is { } receipt ? "#" + receipt.Number : PosSchoolPay.MajorText(amount.Value);
        // Outcome order: failure (prefixed with the charged title when a card was charged),
        // queued, fiscal failure, failed drawer movement, then paid or advance. The result shows
        // the receipt number, or else the amount.
        _note = !r.Ok ? (terminal is not null ? _t.ChargedTitle + ". " : "") + Error(r.Error)
            : r.Queued ? PosSchoolPayTexts.Fill(_t.DoneQueued, "exec", result)
            : r.Fiscal is { Ok: false } ? _t.DoneNoFiscal
            : r.MovementFailed ? _t.DoneMovementFailed
            : PosSchoolPayTexts.Fill(sign == PosSchoolPay.Advance ? _t.DoneAdvance : _t.DonePaid, "result", result);
        // A successful payment reloads the account, so the invoices and balance reflect it.
        if (r.Ok) await OpenAsync(a.Id);
        Draw();
    }

    private async Task RefundAsync(SchoolPosAccount a, SchoolPosPayment paid, string method)
    {
        var amount = PosSchoolPay.ToMinor(_refundAmount.Text);
        // Only a positive amount is checked here; a refund above the payment comes back as the
        // refund_exceeds_payment error.
        _note = amount is not > 0 ? _t.AmountInvalid : null;
        if (_note is not null || await DepsAsync(a) is not { } deps) { Draw(); return; }
        // paid.Target identifies the refunded payment; each refund gets a fresh op id and carries
        // the sheet title and the typed reason.
        var r = await Till.Controller.SchoolRefundAsync(deps, new SchoolPosRefundDraft(a.Id, a.Label, paid.Target, amount!.Value, method),
            PosSchoolPay.NewRefundOpId(), _t.Title, _reason.Text, Till.Ports.Audit());
        var result = r.Receipt is { } receipt ? "#" + receipt.Number : PosSchoolPay.MajorText(amount.Value);
        // Outcome order: failure, queued, missing registry, unsupported fiscal receipt, failed
        // drawer movement, then refunded.
        _note = !r.Ok ? (r.Error == "refund_exceeds_payment" ? _t.RefundExceeds : Error(r.Error))
            : r.Queued ? PosSchoolPayTexts.Fill(_t.DoneQueued, "exec", result)
            : r.RegistryMissing ? _t.DoneNoRegistry
            : r.FiscalUnsupported ? _t.DoneFiscalUnsupported
            : r.MovementFailed ? _t.DoneMovementFailed
            : PosSchoolPayTexts.Fill(_t.DoneRefunded, "result", result);
        if (r.Ok) await OpenAsync(a.Id);
        Draw();
    }

    /// <summary>
    /// Known codes get their own text. An unknown code is appended in brackets, so "timeout" gives
    /// the generic text plus " (timeout)". A null or empty code gives the generic text alone.
    /// </summary>
    private string Error(string? code) => code switch
    {
        "invoice_not_found" => _t.ErrInvoiceNotFound,
        "account_not_found" => _t.ErrAccountNotFound,
        "scope_denied" or "forbidden" => _t.ErrScope,
        "split_invalid" => _t.SplitInvalid,
        _ => _t.ErrGeneric + (code is { Length: > 0 } ? $" ({code})" : ""),
    };
}

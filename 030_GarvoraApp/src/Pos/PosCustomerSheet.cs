/*
 * Attaches a customer to the current ticket and shows the attached customer's card. On open it
 * tells the controller the customer view is open, listens to that view and to the ticket, and
 * starts loading the credit line. Every keystroke in the query box redraws, and Render asks the
 * controller for matching candidates on each draw. Attaching goes through AttachCustomerAsync and
 * then reloads credit; the controller returns an error text or null, and null shows a success text
 * instead. Close tells the controller the view is closed before returning to the taking page.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// The ticket's customer (<c>customerLookup</c>): the guest directory, debts and passes searched by name, phone or
/// card (<see cref="Garvora.Pos.Controller.PosOrderController.CustomerCandidates"/>), a found or new phone attached
/// to the ticket, and the attached customer's card — orders, debt, passes and credit at the location.
/// </summary>
internal sealed class PosCustomerSheet : PosPage
{
    private readonly PosCustomerTexts _texts = new();
    private readonly TextBox _query = new() { MinWidth = 200, Margin = new Thickness(4) };
    private readonly TextBox _name = new() { MinWidth = 160, Margin = new Thickness(4) };
    private string? _credit;
    private string? _result;

    public PosCustomerSheet(PosMode till) : base(till)
    {
        Listen(till.Controller.CustomerUi);
        Listen(till.Controller.Taking);
        // Each change redraws and so reruns the candidate search in Render.
        _query.TextChanged += (_, _) => Draw();
        till.Controller.OpenCustomer();
        _ = CreditAsync();
        Draw();
    }

    protected override UIElement Render()
    {
        var ctl = Till.Controller;
        var ui = ctl.CustomerUi.Value;
        var on = ctl.Taking.Value.Customer;
        var sheet = PosViews.Column(PosViews.Text(T(_texts.Title)));
        if (on is not null)
        {
            sheet.Children.Add(PosViews.Text($"{on.Name ?? _texts.NoName}  {PosCustomer.Mask(on.Phone)}"));
            // The card's details appear only once loaded; while loading, only the name and masked
            // phone show.
            if (ui.Card is { Loading: false } card)
            {
                sheet.Children.Add(PosViews.Text(card.History is { } h
                    ? $"{T(_texts.Visits, ("n", $"{h.Visits}"))}, {T(_texts.Spent, ("sum", $"{h.Spent:0.00}"))}"
                    : _texts.NewCustomer));
                // A null debt reads as unknown, zero or less as no debt, and above zero shows the
                // amount, e.g. 12.5 as 12.50.
                sheet.Children.Add(PosViews.Text(card.Debt is { } d ? d > 0 ? T(_texts.Debt, ("sum", $"{d:0.00}")) : _texts.DebtNone : _texts.DebtUnknown));
                foreach (var m in card.Memberships ?? [])
                    sheet.Children.Add(PosViews.Text($"{_texts.Memberships}: {m.PlanName}" + (m.VisitsRemaining is { } v ? "  " + T(_texts.VisitsLeft, ("n", $"{v}")) : "")));
            }
            if (_credit is not null) sheet.Children.Add(PosViews.Text(_credit));
            // Detach returns an error text or null; null shows the detached text.
            sheet.Children.Add(PosViews.Button(_texts.Detach, async () => Done(await ctl.DetachCustomerAsync() ?? _texts.Detached), Till));
        }
        sheet.Children.Add(PosViews.Row([_query]));
        if (ui.LoadingSources) sheet.Children.Add(PosViews.Text(_texts.Loading));
        else if (ui.DirectoryOff) sheet.Children.Add(PosViews.Text(T(_texts.DirectoryOff)));
        var found = ctl.CustomerCandidates(_query.Text);
        // Not-found is shown only for a query that isn't blank.
        if (_query.Text.Trim().Length > 0 && found.Count == 0) sheet.Children.Add(PosViews.Text(_texts.NotFound));
        foreach (var c in found)
            sheet.Children.Add(PosViews.Button($"{c.Name ?? _texts.NoName}  {PosCustomer.Mask(c.Phone)}" +
                (c.Debt is > 0 ? "  " + T(_texts.DebtBadge, ("sum", $"{c.Debt:0.00}")) : ""), () => AttachAsync(new(c.Phone, c.Name)), Till));
        sheet.Children.Add(PosViews.Text(T(_texts.NewTitle)));
        // A new customer is attached with the query text as phone and the name box as name.
        sheet.Children.Add(PosViews.Row([PosViews.Text(_texts.NewName), _name,
            PosViews.Button(_texts.Attach, () => AttachAsync(new(_query.Text, _name.Text)), Till)]));
        if (_result is not null) sheet.Children.Add(PosViews.Text(_result));
        sheet.Children.Add(PosViews.Button(_texts.Close, () => { ctl.CloseCustomer(); Till.Show(new PosTakingPage(Till)); }));
        return sheet;
    }

    private async Task AttachAsync(PosTicketCustomer customer)
    {
        // With no name, the success text names the customer by masked phone; credit is reloaded
        // for whoever is now attached.
        Done(await Till.Controller.AttachCustomerAsync(customer, Till.Me.Sub) ?? T(_texts.Attached, ("name", customer.Name ?? PosCustomer.Mask(customer.Phone))));
        await CreditAsync();
    }

    /// <summary>The attached customer's credit at the location from the debt book.</summary>
    private async Task CreditAsync()
    {
        var t = Till.Controller.Taking.Value;
        // No attached customer or no location clears the credit line.
        if (t.Customer is not { } c || t.Location is not { } loc) { _credit = null; return; }
        var texts = new PosPcCommandTexts();
        try
        {
            // Any failure while loading credit shows the unavailable title instead of an error.
            var chip = PosPcCommands.CreditChipOf(false, await Till.Controller.LoadCustomerCreditAsync(loc.Id, c.Phone));
            _credit = PosPcCommands.CreditChipText(chip, texts, a => a.ToString("0.00")).Title;
        }
        catch (Exception) { _credit = texts.CreditTitleUnavailable; }
        await Dispatcher.InvokeAsync(Draw);
    }

    private void Done(string text)
    {
        _result = text;
        Draw();
    }

    /// <summary>
    /// Fills a template's named slots; e.g. T(Visits, ("n", "3")) puts 3 in the n slot.
    /// </summary>
    private string T(string template, params (string Key, string Value)[] vars) =>
        _texts.Fill(template, null, vars.ToDictionary(v => v.Key, v => v.Value));
}

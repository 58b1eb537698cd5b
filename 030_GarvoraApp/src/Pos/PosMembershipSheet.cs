/*
 * Sells a membership package: plans load in the background after the first draw, picking one fills
 * the price box with its list price, and the guest's name, phone and tender are entered below it.
 * SellAsync validates the form, takes the tender through the till, issues the membership under a
 * key derived from the sale and then records the sale on the open shift. Every message goes into
 * _note, which the next draw shows under the title.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Controller;
using Garvora.Pos.Money.Membership;

namespace Garvora.App.Pos;

/// <summary>
/// <c>membershipSale</c>: one of the location's sellable packages (<see cref="PosOrderController.LoadMembershipPlansAsync"/>)
/// sold to a guest at its price or a lower one, paid in cash or by card on the terminal; the membership is issued
/// (<see cref="PosOrderController.IssueMembershipAsync"/>) and its sale receipted on the open shift
/// (<see cref="PosOrderController.RecordMembershipSaleAsync"/>). Texts of <see cref="PosMembershipSaleTexts"/>.
/// </summary>
internal sealed class PosMembershipSheet : PosPage
{
    private readonly PosMembershipSaleTexts _t;
    private readonly TextBox _price = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly TextBox _name = new() { MinWidth = 160, Margin = new Thickness(4) };
    private readonly TextBox _phone = new() { MinWidth = 140, Margin = new Thickness(4) };
    private IReadOnlyList<MembershipPlan>? _plans;
    private MembershipPlan? _plan;
    private string? _note;

    public PosMembershipSheet(PosMode till) : base(till)
    {
        _t = PosMembershipSaleTexts.ForLocale(till.Lang);
        Draw();
        // The load starts after the first draw so the loading text is on screen; nothing awaits
        // it.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try { _plans = await Till.Controller.LoadMembershipPlansAsync(Till.LocationId); }
        catch (Exception) { _note = _t.PlansLoadError; }
        Draw();
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Text(_t.Title));
        if (_note is { } note) page.Children.Add(PosViews.Text(note));
        if (_plans is null) page.Children.Add(PosViews.Text(_t.Loading));
        else if (_plans.Count == 0) page.Children.Add(PosViews.Text(_t.NoPlans));
        // Before the load finishes the plan row is drawn empty.
        page.Children.Add(PosViews.Row((_plans ?? []).Select(p => (UIElement)PosViews.Button(
            $"{(_plan == p ? "✓ " : "")}{p.Name}  {Till.Price(PosMembershipSale.Major(p.PriceMinor))}  " +
            PosMembershipSale.PlanMeta(_t, p, Till.Price), () => { _plan = p; _price.Text = $"{PosMembershipSale.Major(p.PriceMinor):0.00}"; Draw(); }))));
        if (_plan is { } plan)
        {
            page.Children.Add(PosViews.Row([PosViews.Text(_t.PriceLabel), _price]));
            page.Children.Add(PosViews.Row([PosViews.Text(_t.GuestLabel), PosViews.Text(_t.NamePlaceholder), _name,
                PosViews.Text(_t.PhonePlaceholder), _phone]));
            page.Children.Add(PosViews.Row([PosViews.Text(_t.TenderLabel),
                PosViews.Button(_t.PayCash, () => SellAsync(plan, MembershipSaleTender.Cash), Till),
                PosViews.Button(_t.PayCard, () => SellAsync(plan, MembershipSaleTender.Card), Till)]));
        }
        page.Children.Add(PosViews.Button(_t.Done, () => Till.Show(new PosTakingPage(Till))));
        return page;
    }

    /// <summary>The sale: the card charged first, then the membership issued and the sale receipted; a membership
    /// that could not be issued after the card was charged says so.</summary>
    private async Task SellAsync(MembershipPlan plan, MembershipSaleTender tender)
    {
        // A phone that doesn't normalize becomes an empty string, which GuestOk then judges.
        var phone = PosMembershipSale.PhoneE164(_phone.Text) ?? "";
        // The first failing check sets the note: a price not above zero, then the guest, then the
        // open shift.
        _note = PosMembershipSale.ParseMinor(_price.Text) is not > 0 ? _t.PriceLabel + "?"
            : !PosMembershipSale.GuestOk(_name.Text, phone) ? _t.GuestRequired
            : Till.OpenShift.Value is null ? "Open a shift first (Shift page)." : null;
        // The second pattern also binds the open shift for the receipt.
        if (_note is not null || Till.OpenShift.Value is not { } shift) { Draw(); return; }
        // Parsed again here; the check above already refused a null or non-positive price.
        var price = PosMembershipSale.ParseMinor(_price.Text)!.Value;
        var draft = new MembershipSaleDraft(plan.Id, plan.Name, price, plan.PriceMinor, _name.Text.Trim(), phone, tender);
        // The fingerprint of the draft goes with the issue call as its key.
        var key = PosMembershipSale.Fingerprint(draft);
        // The tender is taken before the membership is issued, under a reference of "mb-" and a
        // fresh hyphen-free GUID.
        var (terminal, refusal) = await Till.TenderAsync(tender.Kind, PosMembershipSale.Major(price), "mb-" + Guid.NewGuid().ToString("N"));
        if (refusal is not null) { _note = refusal; Draw(); return; }
        IssuedMembership issued;
        try { issued = await Till.Controller.IssueMembershipAsync(Till.LocationId, draft, key); }
        catch (MembershipApiException)
        {
            // Whether the terminal returned anything picks between the plain issue error and the
            // one saying the card was charged.
            _note = terminal is null ? _t.IssueError : _t.IssueErrorCharged;
            Draw();
            return;
        }
        var sale = await Till.Controller.RecordMembershipSaleAsync(draft, issued, PosMembershipSale.LineName(_t.ReceiptLine, plan.Name),
            Till.LocationId, shift.Id, Till.Ports.Audit(), terminal!, CancellationToken.None);
        // Any trouble the sale recording reports is appended after the issued code.
        _note = $"{_t.IssuedToast}. {_t.CodeLabel}: {issued.Code}" + (PosMode.SaleTrouble(sale) is { } trouble ? " " + trouble : "");
        // Clearing the plan hides the form; the name and phone boxes keep their text for the next
        // sale.
        _plan = null;
        Draw();
    }
}

/*
 * Edits the ticket's discounts in one of two modes chosen by the command: a check discount or a
 * promo code. It listens to the taking state, so a coupon or discount added or removed redraws at
 * once; the PIN prompt, drawn at the top, is given Draw. For a check discount, DraftAsync builds a
 * rule from the chosen type, value and reason. When the operator's rights require it, the rule
 * gets a manager's approval stamped on before it is applied. The controller returns null on
 * success, which goes back to the taking page, or a message kept as the note. For a promo code,
 * CouponAsync validates the code for the ticket and puts an applied coupon on it.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Service.FeatureCommands;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// The ticket's discounts: <c>discount</c> drafts a check discount in percent or an amount with its reason
/// (<see cref="PosCheckDiscount.Draft"/>, a manager's PIN where the role's cap asks for one) and applies or removes it
/// (<see cref="PosOrderController.ApplyCheckDiscountAsync"/>); <c>promoCode</c> checks a code against the ticket's
/// lines (<see cref="PosCouponClient.ValidateAsync"/>) and puts the coupon on the ticket, or takes it off.
/// </summary>
internal sealed class PosDiscountSheet : PosPage
{
    private readonly string _command;
    private readonly PosSaleTexts _t;
    private readonly PosCouponTexts _coupon;
    private readonly TextBox _value = new() { MinWidth = 100, Margin = new Thickness(4) };
    /// <summary>
    /// Percent is the discount type until Amount is picked.
    /// </summary>
    private string _type = PosCheckDiscount.Pct;
    /// <summary>
    /// No reason is picked at first, and Draft is then handed null.
    /// </summary>
    private string? _reason;
    private string? _note;
    private readonly PosPinPrompt _pin;

    public PosDiscountSheet(PosMode till, string command) : base(till)
    {
        _command = command;
        _t = PosSaleTexts.ForLocale(till.Lang);
        _coupon = PosCouponTexts.ForLocale(till.Lang);
        _pin = new PosPinPrompt(till, Draw);
        Listen(till.Controller.Taking);
        Draw();
    }

    protected override UIElement Render()
    {
        var t = Till.Controller.Taking.Value;
        var page = PosViews.Column(_pin.Render());
        if (_note is { } note) page.Children.Add(PosViews.Text(note));
        if (_command == PosFeatureCommands.PromoCode)
        {
            page.Children.Add(PosViews.Text(_coupon.Label));
            // An applied coupon shows its code and the amount off the order; removing it only
            // clears the coupon on the ticket.
            if (t.Coupon is { } applied)
                page.Children.Add(PosViews.Row([PosViews.Text($"{applied.Code}: −{Till.Price(t.CouponOrderAmount)}"),
                    PosViews.Button(_coupon.Remove, () => Till.Controller.Taking.Update(x => x with { Coupon = null }))]));
            else page.Children.Add(PosViews.Row([_value, PosViews.Button(_coupon.Apply, CouponAsync, Till, t.Lines.Count > 0)]));
        }
        else
        {
            page.Children.Add(PosViews.Text(_t.DiscountTitle));
            // A manual discount already on the ticket is removed by applying null.
            if (t.ManualDiscount is { } rule)
                page.Children.Add(PosViews.Row([PosViews.Text(PosCheckDiscount.Detail(rule, Till.Currency)),
                    PosViews.Button(_t.RemoveDiscount, () => ApplyAsync(null), Till)]));
            page.Children.Add(PosViews.Row([
                Pick(_t.DiscountPercent, _type == PosCheckDiscount.Pct, () => _type = PosCheckDiscount.Pct),
                Pick(_t.DiscountAmount, _type == PosCheckDiscount.Amount, () => _type = PosCheckDiscount.Amount), _value]));
            page.Children.Add(PosViews.Row([PosViews.Text(_t.DiscountReason), .. PosCheckDiscount.ReasonCodes.Select(r =>
                Pick(_t.ReasonLabel(r.Key), _reason == r.Key, () => _reason = r.Key))]));
            // Apply is enabled only when the ticket has a positive base to discount.
            page.Children.Add(PosViews.Button(_t.ApplyLabel, () => DraftAsync(t), Till, t.CheckDiscountBase > 0));
        }
        page.Children.Add(PosViews.Button(_t.Done, () => Till.Show(new PosTakingPage(Till))));
        return page;
    }

    /// <summary>
    /// The chosen option carries a tick; a tap stores the pick and redraws.
    /// </summary>
    private UIElement Pick(string text, bool on, Action pick) => PosViews.Button((on ? "✓ " : "") + text, () => { pick(); Draw(); });

    /// <summary>The drafted rule, approved by a manager's PIN where the role's cap asks for one, then applied.</summary>
    private async Task DraftAsync(TakingUi t)
    {
        // Draft returns null when it can't build a rule from the input; the note then echoes the
        // typed value with a question mark.
        if (PosCheckDiscount.Draft(_type, _value.Text, _reason, _t.ReasonLabels) is not { } rule)
        {
            _note = _t.DiscountTitle + ": " + _value.Text + "?";
            Draw();
            return;
        }
        // Whether approval is needed depends on the operator's rights, the rule and the discount
        // base.
        if (PosCheckDiscount.NeedsApproval(Till.Rights, rule, t.CheckDiscountBase))
        {
            var approval = await Till.Ports.RequestApprovalAsync(ApprovalKind.Discount, PosCheckDiscount.Detail(rule, Till.Currency));
            // A null approval means no PIN was accepted, and nothing is applied.
            if (approval is null)
            {
                _note = "The PIN was not accepted.";
                Draw();
                return;
            }
            // The approver's sub, ticket and name are carried on the rule.
            rule = rule with { ApprovalBySub = approval.BySub, ApprovalTicket = approval.Ticket, ApprovedByName = approval.ByName };
        }
        await ApplyAsync(rule);
    }

    private async Task ApplyAsync(PosCheckDiscountRule? rule)
    {
        _note = await Till.Controller.ApplyCheckDiscountAsync(rule);
        // Null from the controller means applied, so the sheet closes; any other value stays as
        // the note.
        if (_note is null) Till.Show(new PosTakingPage(Till));
        else Draw();
    }

    /// <summary>The code checked for the ticket's lines, order type and guest; an applied coupon rides on the ticket
    /// (its order carries it when sent).</summary>
    private async Task CouponAsync()
    {
        var t = Till.Controller.Taking.Value;
        // A code that normalizes to null is ignored without a note.
        if (PosCoupon.Normalize(_value.Text) is not { } code) return;
        // Coupons are offered only on a ticket with no saved target order; otherwise the
        // unavailable text shows.
        if (t.TargetOrder is not null)
        {
            _note = _coupon.Unavailable;
            Draw();
            return;
        }
        // Keys the check by order type and guest phone, with an empty phone when no guest is
        // attached.
        var checkedFor = PosCoupon.ContextKey(t.OrderType, t.Customer?.Phone ?? "");
        var result = await Till.Coupons.ValidateAsync(PosCoupon.RequestBody(Till.BrandDomain, code, t.Lines,
            t.Currency, t.OrderType, t.Customer?.Phone), code, t.Currency, checkedFor);
        // Invalid shows its reason text; any other result that isn't Applied shows the unavailable
        // text.
        _note = result switch
        {
            PosCouponResult.Applied => null,
            PosCouponResult.Invalid invalid => _coupon.ReasonText(invalid.Reason),
            _ => _coupon.Unavailable,
        };
        if (result is PosCouponResult.Applied applied) Till.Controller.Taking.Update(x => x with { Coupon = applied.Coupon });
        Draw();
    }
}

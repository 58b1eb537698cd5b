using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Money.GiftCardLoad;
using Garvora.Pos.Money.PayLink;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.Pos.Service.FeatureCommands;

namespace Garvora.App.Pos;

/// <summary>The till's commands of D: payments, tenders and stored value: their facts and what each runs.</summary>
internal sealed partial class PosTakingPage
{
    /// <summary>The stored-value features are on for a till with a location (its gift cards and debts live there).</summary>
    private PosCommandContext PaymentsFacts(PosCommandContext c, TakingUi t)
    {
        var located = t.Location is not null;
        var lines = t.Lines.Concat(t.SentLines).Where(PosLineComp.Eligible).ToList();
        var link = t.TargetOrder is { } o ? Till.PayLinks.GetValueOrDefault(o.OrderId) : null;
        return (c with { FastCheckout = c.FastCheckout || FastCheckoutOn(t.View.AppearanceJson) })
            .With(PosFeatureCommands.Facts.On, located).With(PosGiftCardLoadCommand.Facts.On, located)
            .With(EqualSplitCommands.Facts.Ready, located)
            .With(PosFeatureCommands.Facts.LineDiscountAdd, lines.Any(l => l.LineDiscount is null))
            .With(PosFeatureCommands.Facts.LineDiscountRemove, lines.Any(l => l.LineDiscount is not null))
            .With(PosPayLinkCommands.Facts.Screen)
            .With(PosPaymentAdjustCommands.Facts.Screen)
            .With(PosFiscalFirstCommands.Facts.Screen)
            .With(PosFiscalFirstCommands.Facts.Awaiting, Till.Controller.FiscalFirstAwaiting(Till.LocationId).Count > 0)
            .With(PosPayLinkCommands.Facts.Waiting, link?.EffectiveState(DateTimeOffset.UtcNow) == PosPayLink.Active);
    }

    private (string? Text, bool On) _fastCheckout;

    /// <summary>The location's fast-checkout switch as its appearance stores it (<c>fastCheckout: true</c>); the screen
    /// flags keep only the flags of the layout's elements, and no element carries this one.</summary>
    private bool FastCheckoutOn(string? appearance)
    {
        if (appearance != _fastCheckout.Text)
        {
            bool on;
            try { on = System.Text.Json.Nodes.JsonNode.Parse(appearance ?? "null")?["fastCheckout"]?.GetValueKind() == System.Text.Json.JsonValueKind.True; }
            catch (System.Text.Json.JsonException) { on = false; }
            _fastCheckout = (appearance, on);
        }
        return _fastCheckout.On;
    }

    private Func<Task>? RunPayments(string id) => id switch
    {
        "payCash" or "payCard" => () => Pay(() => new PosPayPage(Till)),
        "giftCardRedeem" or "corporateTender" or "debtTender" => () => Pay(() => new PosTenderSheet(Till, id)),
        "giftCardSale" or "giftCardLoad" or PosFeatureCommands.GiftCardBalance or "debtRepay" => () => Show(new PosStoredValueSheet(Till, id)),
        "discount" or PosFeatureCommands.PromoCode => () => Show(new PosDiscountSheet(Till, id)),
        "splitBill" or "equalSplit" => () => Show(new PosSplitSheet(Till, equal: id == "equalSplit")),
        "payLinkSend" => () => Show(new PosPayLinkSheet(Till)),
        PosFiscalFirstCommands.Command => () => Show(new PosFiscalFirstSheet(Till)),
        "advance" or "layaway" => () => Show(new PosDepositSheet(Till, layaway: id == "layaway")),
        "membershipSale" => () => Show(new PosMembershipSheet(Till)),
        PosPaymentAdjust.Command => () => Show(new PosPaymentAdjustSheet(Till)),
        PosFeatureCommands.LineDiscount => () => Show(new PosLineDiscountSheet(Till)),
        "tipAfter" => () => Show(new PosPayPage(Till)),
        _ => null,
    };

    /// <summary>The ticket's checkout opened, then the pay page or a tender of it.</summary>
    private async Task Pay(Func<PosPage> page)
    {
        await Till.Checkout.CheckoutAsync();
        Till.Show(page());
    }
}

using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;

namespace Garvora.Tsd.UI.Pricing;

/// <summary>The scanned product's card: its price now, the price field and the card's actions.</summary>
public sealed partial class PricingScreen
{
    private void RenderCard()
    {
        var p = _c.Current;
        // The card is built once per scanned product, so a render never wipes the price being typed.
        if (p?.Id == _cardFor && (p == null || _priceBox?.Text == _c.PriceText)) return;
        _card.Children.Clear();
        _cardFor = p?.Id;
        _priceBox = null;
        if (p == null) return;
        _card.Children.Add(TsdUx.Text(p.Name, "Garvora.Text.Body", null, true, true));
        _card.Children.Add(TsdUx.Caption(p.Price is { } now ? PricingStrings.CurrentPrice(Money(now)) : PricingStrings.NoPrice));
        var (field, box) = LookupUi.Field(_ctx, _audit ? PricingStrings.ShelfPrice : PricingStrings.NewPrice,
            "tsd-pricing-price", _c.PriceText, v => _c.PriceText = v, () => _ = Commit());
        _priceBox = box;
        _card.Children.Add(field);
        var actions = _audit
            ? TsdUx.Row(
                TsdUx.Button(PricingStrings.Matches, "tsd-audit-matches", () => _ = _c.CheckOkAsync(), ButtonKind.Primary, p.Price != null),
                TsdUx.Button(PricingStrings.Differs, "tsd-audit-differs", () => _ = Commit()))
            : TsdUx.Row(TsdUx.Button(PricingStrings.SetPrice, "tsd-repricing-set", () => _ = Commit(), ButtonKind.Primary));
        actions.Children.Add(LookupUi.TextButton(LookupStrings.Cancel, "tsd-pricing-card-clear", _c.ClearCurrent));
        _card.Children.Add(actions);
        AutomationProperties.SetAutomationId(_card, "tsd-pricing-card");
    }
}

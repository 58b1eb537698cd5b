using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Orders.Logic;
using Garvora.Pos;
using Garvora.Pos.Card;
using Garvora.Pos.Money;
using Garvora.Pos.Money.PayLink;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// The till's side of the payments batch: the language and currency its sheets speak (the location's), the staff
/// backend's promo code check, the payment links it last heard of, and the card tender of a sale outside
/// the checkout (a gift card, a debt repayment, a deposit, a bill's part) charged on the till's terminal, whose
/// approved payment the receipt carries.
/// </summary>
internal sealed partial class PosMode
{
    private PosCouponClient? _coupons;

    /// <summary>The promo code check on the staff backend.</summary>
    public PosCouponClient Coupons => _coupons ??= new PosCouponClient(Post);

    /// <summary>The brand's domain a promo code is checked for.</summary>
    public string BrandDomain => Auth.Sessions.Brand.Domain;

    /// <summary>The payment links the till last heard of, by order id (<see cref="PosPayLinkSheet"/>).</summary>
    public Dictionary<string, PayLinkView> PayLinks { get; } = [];

    public string Lang => TillLocation?.Language ?? "en";

    public string Currency => TillLocation?.Currency ?? "";

    public PosText Text => Controller.Texts.Text;

    public string Price(double amount) => OrderDisplay.FormatPrice(amount, Currency);

    /// <summary>The tender of a sale outside an order: cash is taken at the till (no terminal block), a card is
    /// charged on the terminal first; a declined or unanswered charge is the refusal shown.</summary>
    public async Task<(JsonObject? Terminal, string? Refusal)> TenderAsync(string method, double amount, string opId)
    {
        if (method != "card") return (null, null);
        var charged = await Terminal.ChargeAsync(new TerminalChargeRequest(opId,
            BillMoney.ToMinor(amount, Currency), Currency.ToUpperInvariant(), opId));
        if (charged is not { Ok: true, Result: { Outcome: "approved" } r })
            return (null, charged.Result?.DeclineReason ?? charged.Error ?? "The card was not charged.");
        return (new CardTerminalPayment(null, null, r.TransactionId, r.AuthCode, r.Rrn, r.CardBrand, r.Last4, r.EntryMode).ToJson(), null);
    }

    /// <summary>A typed amount in the till's culture, or null.</summary>
    public static double? Amount(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v) ? v : null;
}

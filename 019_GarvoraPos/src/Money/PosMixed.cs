using System.Globalization;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>
/// Split tender: cash plus card covering one slip. While the card field has not been edited by
/// hand, it follows the remainder of the total after cash. Confirmation is allowed only when both
/// parts together match the total.
/// </summary>
public static class PosMixed
{
    /// <summary>Method recorded for a settled cash + card split.</summary>
    public const string Method = "other";

    /// <summary>Method name used by the payment sheet for a mixed payment.</summary>
    public const string SheetMethod = "mixed";

    /// <summary>
    /// Half a cent. A difference smaller than this counts as zero.
    /// </summary>
    private const double Eps = 0.005;

    internal static double Round2(double v) => KotlinMath.Round2Up(v);

    /// <summary>
    /// Parses an amount field; a comma counts as the decimal point. Empty, invalid,
    /// non-finite or non-positive input gives 0.
    /// </summary>
    public static double Parse(string text)
    {
        // Null counts as empty, and "12,50" reads as 12.5.
        string t = (text ?? "").Trim().Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
            && double.IsFinite(d) && d > 0
            ? d
            : 0;
    }

    /// <summary>
    /// Automatic card amount = total − non-card part, never below zero. Null when the card field
    /// was edited by hand or nothing but card has been entered yet.
    /// </summary>
    public static double? CardRemainder(double total, double nonCard, bool touched) =>
        touched || nonCard <= 0 ? null : Math.Max(0, Round2(total - nonCard));

    /// <summary>
    /// Builds the cash and card parts from the entry fields. <paramref name="cardTouched"/>
    /// marks a card value entered by hand.
    /// </summary>
    public static PosMixedTender Tender(double total, string cashText, string cardText, bool cardTouched)
    {
        double cash = Parse(cashText);
        // An untouched card field with positive cash follows the remainder. For example, total 45
        // and cash 22.5 give card 22.5. Otherwise the typed card text is used.
        double card = CardRemainder(total, Round2(cash), cardTouched) ?? Parse(cardText);
        return new PosMixedTender(Round2(cash), Round2(card));
    }

    /// <summary>
    /// Text to show in the card field: the automatic remainder when it applies (empty when it is
    /// zero), otherwise the text as entered.
    /// </summary>
    public static string CardFieldText(double total, string cashText, string cardText, bool cardTouched)
    {
        // Same decision as in Tender, so the field shows the amount that Tender will use.
        double? planned = CardRemainder(total, Round2(Parse(cashText)), cardTouched);
        if (planned is not { } p)
        {
            return cardText ?? "";
        }
        return p > 0 ? Plain(p) : "";
    }

    /// <summary><see cref="PosMixedStatus.Balanced"/> — the parts match the total;
    /// <see cref="PosMixedStatus.Remaining"/> — the amount still missing;
    /// <see cref="PosMixedStatus.Over"/> — the amount paid too much.</summary>
    public static PosMixedStatus Status(double total, PosMixedTender t)
    {
        double left = Round2(total - t.Total);
        // A zero sum never balances, so a zero total gives Remaining(0) and cannot be confirmed.
        if (Math.Abs(left) < Eps && t.Total > 0)
        {
            return new PosMixedStatus.Balanced();
        }
        // A NaN difference is not below zero, so it is reported as Remaining.
        return !(left < 0) ? new PosMixedStatus.Remaining(left) : new PosMixedStatus.Over(-left);
    }

    public static bool CanConfirm(double total, PosMixedTender t) => Status(total, t) is PosMixedStatus.Balanced;

    /// <summary>
    /// The single method when only one of the two parts is positive; otherwise null.
    /// </summary>
    public static string SingleMethod(PosMixedTender t)
    {
        if (t.Cash > 0 && t.Card <= 0)
        {
            return "cash";
        }
        // Null when both parts are positive or neither is.
        return t.Card > 0 && t.Cash <= 0 ? "card" : null;
    }

    /// <summary>
    /// "Fill remaining": the field's <paramref name="current"/> value plus whatever is still
    /// missing from the total; empty when the result is not positive.
    /// </summary>
    public static string FillRemaining(double total, PosMixedTender t, double current)
    {
        double left = Round2(total - t.Total);
        // Overpayment adds nothing. For example, total 45, parts 30 and current 10 give "25".
        double v = Round2(current + Math.Max(0, left));
        return v > 0 ? Plain(v) : "";
    }

    /// <summary>
    /// Hint shown beside the card amount, e.g. <c>= 45.00 − 22.50</c>.
    /// <paramref name="fmt"/> formats an amount.
    /// </summary>
    public static string Formula(double total, double cash, Func<double, string> fmt) =>
        "= " + fmt(total) + " − " + fmt(cash);

    /// <summary>
    /// Turns a balanced cash + card split into a settlement: other-method shares already on the
    /// tender are kept, followed by the cash and card shares. Null unless the split is balanced
    /// and both parts are positive.
    /// </summary>
    public static StoredValueSettle Settle(StoredValueSettle sv, PayQuote q, PosMixedTender t)
    {
        // Both parts must be positive. A balanced cash-only or card-only split gives null.
        if (Status(q.Due, t) is not PosMixedStatus.Balanced || t.Cash <= 0 || t.Card <= 0)
        {
            return null;
        }

        StoredValueTender tender = sv.Tender ?? new StoredValueTender();
        // Existing cash and card shares are dropped and replaced, so they are not counted twice.
        // Only the listed other modes carry over.
        IReadOnlyList<PaymentShare> fixedNonCash =
        [
            .. tender.Payments.Where((PaymentShare p) => OtherShareModes.Contains(p.Mode)),
            new PaymentShare("cash", t.Cash),
            new PaymentShare("card", t.Card),
        ];
        return new StoredValueSettle(Method, tender with
        {
            Payments = fixedNonCash,
            CashFiscalMinor = KotlinMath.RoundToLong(t.Cash * 100),
            CoveredMinor = sv.Tender != null ? tender.CoveredMinor : BillMoney.ToMinor(q.Paid, q.Currency),
        });
    }

    /// <summary>
    /// Plain invariant text for an amount: whole numbers without decimals, others rounded to
    /// two places. <see cref="Parse"/> reads it back.
    /// </summary>
    internal static string Plain(double v) =>
        v == Math.Floor(v) ? ((long)v).ToString(CultureInfo.InvariantCulture)
                           : Round2(v).ToString("R", CultureInfo.InvariantCulture);

    /// <summary>Share modes other than cash and card that a mixed settlement keeps.</summary>
    private static readonly HashSet<string> OtherShareModes = new HashSet<string>(StringComparer.Ordinal)
    {
        "giftcard",
        "corporate",
        "debt",
        "online",
    };
}

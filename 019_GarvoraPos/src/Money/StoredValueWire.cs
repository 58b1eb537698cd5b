using Garvora.Orders.Pay;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>Payment lines threaded through the sale pipeline; <see cref="StoredValueTender"/> adds
/// gift-certificate lines, account debt and the corporate part.</summary>
public static class StoredValueWire
{
    public const string CorporateTenderMode = "corporate";

    public static JsonObject GiftCardPartJson(string id, long amountMinor, string last4, string paidAt)
    {
        var p = new JsonObject
        {
            ["id"] = id,
            ["amountMinor"] = Math.Max(0, amountMinor),
            ["method"] = "giftcard",
            ["mode"] = "amount",
            ["paidAt"] = paidAt,
        };
        // The last-four field is omitted entirely rather than sent blank.
        if (!string.IsNullOrWhiteSpace(last4))
        {
            p["giftCardLast4"] = last4;
        }

        return p;
    }

    /// <summary>Wire body for <c>POST /pos/orders/{id}/payment</c>, including split payment lines,
    /// gift-certificate parts and debt when a stored-value tender is given.</summary>
    public static JsonObject PosPaymentBody(
        string method,
        double total,
        double tip,
        double? received,
        double? change,
        string paidAt,
        string? shiftId,
        string? cashierSub,
        string? operatorSub,
        JsonObject? terminal = null,
        StoredValueTender? storedValue = null)
    {
        var body = new JsonObject { ["method"] = method, ["total"] = total };
        if (tip > 0)
        {
            body["tip"] = tip;
        }

        // Received and change are only meaningful for cash; null inputs are sent as 0 rather than
        // omitted.
        if (method == "cash")
        {
            body["received"] = received ?? 0;
            body["change"] = change ?? 0;
        }

        body["paidAt"] = paidAt;
        if (!string.IsNullOrWhiteSpace(shiftId))
        {
            body["shiftId"] = shiftId;
        }

        if (!string.IsNullOrWhiteSpace(cashierSub))
        {
            body["cashierSub"] = cashierSub;
        }

        // Unlike the shift and cashier fields, operatorSub is always present and is sent empty
        // when null.
        body["operatorSub"] = operatorSub ?? "";
        if (terminal is { Count: > 0 })
        {
            body["terminal"] = terminal.DeepClone();
        }

        if (storedValue is not null)
        {
            // Explicit OrderPayments win; otherwise Payments is sent only when it is a real split
            // of two or more lines, because a single line is already described by method and
            // total.
            var orderPayments = storedValue.OrderPayments
                ?? (storedValue.Payments.Count > 1 ? storedValue.Payments : null);
            if (orderPayments is not null)
            {
                body["payments"] = new JsonArray(orderPayments.Select(p =>
                {
                    var line = new JsonObject
                    {
                        ["mode"] = p.Mode,
                        ["amount"] = KotlinMath.Round2Up(p.Amount),
                    };
                    if (p.Tip is > 0)
                    {
                        line["tip"] = KotlinMath.Round2Up(p.Tip.Value);
                    }

                    if (!string.IsNullOrWhiteSpace(p.ShiftId))
                    {
                        line["shiftId"] = p.ShiftId;
                    }

                    return (JsonNode?)line;
                }).ToArray());
            }

            if (storedValue.GiftCardMinor > 0)
            {
                body["giftCardMinor"] = storedValue.GiftCardMinor;
            }

            if (storedValue.GiftCardParts.Count > 0)
            {
                body["partials"] = new JsonArray(storedValue.GiftCardParts.Select(p =>
                    (JsonNode?)p.DeepClone()).ToArray());
            }

            // Debt is sent only with a debtor; a positive DebtMinor without one is dropped from
            // the body.
            if (storedValue is { DebtMinor: > 0, Debtor: { } debtor })
            {
                body["debtMinor"] = storedValue.DebtMinor;
                var debtJson = new JsonObject { ["phone"] = debtor.Phone };

                if (!string.IsNullOrWhiteSpace(debtor.Name))
                {
                    debtJson["name"] = debtor.Name;
                }

                body["debt"] = debtJson;
            }
        }

        return body;
    }

    public static FiscalPayCaps? FiscalPayCapsOf(JsonNode? status)
    {
        var caps = (status as JsonObject)?["capabilities"] as JsonObject;
        // A missing or non-true flag counts as false, so an incomplete capabilities object
        // downgrades to the fallback modes.
        bool Flag(string k) => MoneyApi.Bool(caps, k) == true;

        // Null caps (no capabilities object) is the legacy case; callers then get the "other"
        // fallbacks and no signs.
        return caps is null
            ? null
            : new FiscalPayCaps(
                PaymentKinds: Flag("paymentKinds"),
                PaymentMethodSign: Flag("paymentMethodSign"),
                SubjectSign: Flag("subjectSign"));
    }

    /// <summary>Fiscal payment kind for a collected gift-certificate/prepaid-card part: the
    /// reported <c>paymentKinds: prepaid</c> when the vendor supports it, stated non-cash
    /// "other" as the fallback.</summary>
    public static string GiftCardFiscalPayMode(FiscalPayCaps? caps) =>
        caps?.PaymentKinds == true ? "prepaid" : "other";

    /// <summary>
    /// Debt becomes "credit" only when the vendor reports paymentKinds; otherwise the generic
    /// "other".
    /// </summary>
    public static string DebtFiscalPayMode(FiscalPayCaps? caps) =>
        caps?.PaymentKinds == true ? "credit" : "other";

    /// <summary>Fiscal <c>paymentMethodSign</c> for a sale containing debt parts — sent ONLY to
    /// vendors that reported the capability ("partial_payment_credit" when other payments are
    /// present, else "credit").</summary>
    public static string? DebtSaleSign(FiscalPayCaps? caps, bool hasOtherPayments) =>
        caps?.PaymentMethodSign != true
            ? null
            : hasOtherPayments ? "partial_payment_credit" : "credit";

    /// <summary>Splits the fiscal total into payment lines: gift certificate, corporate part
    /// (merged with a line of the same kind), cash/card remainder, then debt.</summary>
    public static IReadOnlyList<(string Mode, int Amount)> FiscalSalePayments(
        int fiscalMinor,
        string? tenderMode,
        long giftCardMinor,
        long debtMinor,
        FiscalPayCaps? caps,
        long corporateMinor = 0,
        string corporateMode = "prepaid")
    {
        // Each part is capped by what remains, so the lines never add up to more than the fiscal
        // total even if the parts exceed it.
        var remaining = Math.Max(0, fiscalMinor);
        var payments = new List<(string Mode, int Amount)>();
        // The cast to int is in range because the value is capped by remaining, which came from an
        // int.
        var giftCardFiscal = (int)Math.Min(Math.Max(0, giftCardMinor), remaining);
        if (giftCardFiscal > 0)
        {
            payments.Add((GiftCardFiscalPayMode(caps), giftCardFiscal));
            remaining -= giftCardFiscal;
        }

        var corporateFiscal = (int)Math.Min(Math.Max(0, corporateMinor), remaining);
        if (corporateFiscal > 0)
        {
            var mode = CorporateFiscalPayMode(corporateMode, caps);
            // With paymentKinds off, gift and corporate both map to "other", so they share one
            // line instead of producing two lines of the same mode.
            var index = payments.FindIndex(p => p.Mode == mode);
            if (index >= 0)
            {
                payments[index] = (mode, payments[index].Amount + corporateFiscal);
            }
            else
            {
                payments.Add((mode, corporateFiscal));
            }

            remaining -= corporateFiscal;
        }

        // Debt is reserved before cash/card so that cash/card gets only the rest, yet the debt
        // line is added last. Example: total 1000, gift 300, debt 200 gives other 300, card 500,
        // other 200.
        var debtFiscal = (int)Math.Min(Math.Max(0, debtMinor), remaining);
        var cashOrCard = Math.Max(0, remaining - debtFiscal);
        // Any tender mode other than "cash", including null, is reported as card.
        var tenderPayment = tenderMode == "cash"
            ? "cash"
            : "card";
        if (cashOrCard > 0)
        {
            payments.Add((tenderPayment, cashOrCard));
            remaining -= cashOrCard;
        }

        if (debtFiscal > 0)
        {
            payments.Add((DebtFiscalPayMode(caps), debtFiscal));
        }

        // A zero or fully empty total still yields one line, so the receipt never has an empty
        // payments list.
        if (payments.Count == 0)
        {
            payments.Add((tenderPayment, 0));
        }

        return payments;
    }

    /// <summary>
    /// Capabilities are only needed when some fiscal stored-value amount is positive; a plain
    /// cash/card sale can skip the lookup.
    /// </summary>
    public static bool NeedsFiscalCaps(this StoredValueTender? t) =>
        t is not null && (t.GiftCardFiscalMinor > 0 || t.DebtFiscalMinor > 0 || t.CorporateFiscalMinor > 0);

    /// <summary>Fiscal kind for the corporate part: a sale made on the company's account is
    /// credit-like; a prepaid certificate/card part takes the capability-gated «prepaid/other»
    /// mode.</summary>
    public static string CorporateFiscalPayMode(string mode, FiscalPayCaps? caps) =>
        mode == "credit" ? DebtFiscalPayMode(caps) : GiftCardFiscalPayMode(caps);

    /// <summary>Fiscal <c>paymentMethodSign</c> for a corporate sale: only credit-shaped parts
    /// carry it, mirroring <see cref="DebtSaleSign"/>.</summary>
    public static string? CorporateSaleSign(string mode, FiscalPayCaps? caps, bool hasOtherPayments) =>
        mode == "credit" ? DebtSaleSign(caps, hasOtherPayments) : null;

    /// <summary>«Исключить»: the fiscal receipt is skipped when a single corporate part covers the
    /// whole fiscal bill, there is no advance and no alcohol/marked position.</summary>
    public static bool CorporateReceiptSkipped(
        string mode,
        long corporateFiscalMinor,
        long fiscalMinor,
        IReadOnlyList<(string Mode, int Amount)> fiscalPayments,
        bool hasAdvances,
        bool hasAlcoholOrMarking)
    {
        if (mode != "exclude")
        {
            return false;
        }

        // The corporate part must cover at least the whole fiscal bill; a partial corporate share
        // always keeps the receipt.
        if (corporateFiscalMinor <= 0 || fiscalMinor <= 0 || corporateFiscalMinor < fiscalMinor)
        {
            return false;
        }

        // A single line that equals the corporate amount proves nothing else, such as a gift
        // certificate or cash, entered the bill.
        if (hasAdvances || fiscalPayments.Count != 1 || fiscalPayments[0].Amount != corporateFiscalMinor)
        {
            return false;
        }

        // Alcohol/marked positions always get a fiscal receipt.
        return !hasAlcoholOrMarking;
    }

    /// <summary>Fiscal <c>paymentMethodSign</c> for a standalone sale/advance line — only sent to
    /// vendors that reported the capability.</summary>
    public static string? StandaloneReceiptSign(StandaloneReceiptKind kind, FiscalPayCaps? caps) =>
        caps?.PaymentMethodSign != true
            ? null
            : kind == StandaloneReceiptKind.Advance ? "advance" : "credit_payment";

    /// <summary>Fiscal cheque JSON shared by the debt-payment and advance standalone receipts.
    /// When the vendor reported <c>subjectSign</c>, the line is subjected as a payment.</summary>
    public static JsonObject StandaloneFiscalPayload(
        StandaloneReceiptKind kind,
        string opId,
        string lineName,
        int amountMinor,
        string mode,
        FiscalPayCaps? caps)
    {
        // Price is the whole amount in minor units with qty 1, so the line total equals the
        // payment amount.
        var item = new JsonObject
        {
            ["name"] = lineName,
            ["price"] = amountMinor,
            ["qty"] = 1,
        };

        if (caps?.SubjectSign == true)
        {
            item["subjectSign"] = "payment";
        }

        var payload = new JsonObject
        {
            ["opId"] = opId,
            ["items"] = new JsonArray(item),
            ["payments"] = new JsonArray(new JsonObject
            {
                ["mode"] = mode == "cash" ? "cash" : "card",
                ["amount"] = amountMinor,
            }),
        };

        if (StandaloneReceiptSign(kind, caps) is { } sign)
        {
            payload["paymentMethodSign"] = sign;
        }

        return payload;
    }

}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>Тела оплаты заказа и фискальный расклад оплат для ККТ. Без способности ККТ к признакам оплаты
/// расчёт уходит в «другое».</summary>
public static class StoredValueWire
{
    /// <summary>Корпор. режим продажи точки (wire):</summary>
    public const string CorporateTenderMode = "corporate";

    /// <summary>Часть оплаты подарочной картой: сумма (не меньше 0), метод `giftcard`, режим `amount`;
    /// последние 4 цифры карты — только если заданы.</summary>
    public static JsonObject GiftCardPartJson(
        string id,
        long amountMinor,
        string last4,
        string paidAt)
    {
        var part = new JsonObject
        {
            ["id"] = id,
            ["amountMinor"] = Math.Max(0L, amountMinor),
            ["method"] = "giftcard",
            ["mode"] = "amount",
            ["paidAt"] = paidAt,
        };
        if (!string.IsNullOrWhiteSpace(last4)) part["giftCardLast4"] = last4;
        return part;
    }

    /// <summary>Тело оплаты заказа. Наличные — с received/change. Расклад оплат (`payments[]`) пишется при
    /// разделённом платеже, онлайн-части, своём средстве оплаты или валюте; `method` = основное средство.</summary>
    public static JsonObject PosPaymentBody(
        string method,
        double total,
        double tip,
        double? received,
        double? change,
        string paidAt,
        string? shiftId,
        string? cashierSub,
        string operatorSub,
        JsonObject? terminal = null,
        StoredValueTender? storedValue = null)
    {
        var body = new JsonObject { ["method"] = method, ["total"] = total };
        if (tip > 0) body["tip"] = tip;
        // Cash payments always carry received and change, with 0 when they are not given.
        if (method == "cash") { body["received"] = received ?? 0d; body["change"] = change ?? 0d; }
        body["paidAt"] = paidAt;
        if (!string.IsNullOrWhiteSpace(shiftId)) body["shiftId"] = shiftId;
        if (!string.IsNullOrWhiteSpace(cashierSub)) body["cashierSub"] = cashierSub;
        // operatorSub is always present and becomes an empty string when null.
        body["operatorSub"] = operatorSub ?? "";
        // A System.Text.Json node can have only one parent, so attached nodes are cloned. This
        // also keeps the caller's object unchanged.
        if (terminal is not null && terminal.Count > 0) body["terminal"] = terminal.DeepClone();
        if (storedValue is not null)
        {
            var ct = storedValue.CustomTender;
            // An explicit OrderPayments list always wins. Otherwise a single plain payment writes
            // no payments array.
            var orderPayments = storedValue.OrderPayments;
            var payments = orderPayments ?? (
                (storedValue.Payments.Count > 1 || storedValue.OnlineMinor > 0 || ct is not null || storedValue.Fx is not null)
                    ? storedValue.Payments : null);
            if (payments is not null)
            {
                var moneyMode = ct is not null || storedValue.Fx is not null ? storedValue.MoneyMode : null;
                // Custom tender fields and fx go only on the last payment whose mode matches
                // moneyMode. If none matches, the index is -1 and neither is written.
                var moneyAt = moneyMode is not null
                    ? payments.ToList().FindLastIndex(p => p.Mode == moneyMode)
                    : -1;
                body["payments"] = new JsonArray([.. payments.Select((p, i) =>
                {
                    var pp = new JsonObject
                    {
                        ["mode"] = p.Mode,
                        ["amount"] = KotlinMath.Round2Up(p.Amount),
                    };
                    // A null or non-positive tip on a part is left out.
                    if (p.Tip is > 0) pp["tip"] = KotlinMath.Round2Up(p.Tip.Value);
                    if (!string.IsNullOrWhiteSpace(p.ShiftId)) pp["shiftId"] = p.ShiftId;
                    if (i == moneyAt)
                    {
                        if (ct is not null) PosCustomTenders.WriteLineFields(pp, ct);
                        if (storedValue.Fx is { } fx) pp["fx"] = fx.ToJson();
                    }
                    return pp;
                })]);
            }
            // Пожертвование: отдельный ключ, не путать с tip. `link` НЕ пишем.
            if (storedValue.Donation is { } donation && donation.Amount > 0)
                body["donation"] = donation.ToJson();
            // Округление наличных: знаковая разница, пишется только при ненулевом значении.
            if (storedValue.CashRounding != 0)
                body["cashRounding"] = KotlinMath.Round2Up(storedValue.CashRounding);
            // Extra keys replace keys written above with the same name. The gift card and debt
            // keys written below replace them in turn.
            if (storedValue.PosPaymentExtra is { } extra)
                foreach (var (k, v) in extra) body[k] = v?.DeepClone();
            if (storedValue.GiftCardMinor > 0)
                body["giftCardMinor"] = storedValue.GiftCardMinor;
            if (storedValue.GiftCardParts.Count > 0)
                body["partials"] = new JsonArray([.. storedValue.GiftCardParts.Select(p => p.DeepClone())]);
            // Заказ с непогашенным остатком долга: сумма долга и должник.
            if (storedValue is { DebtMinor: > 0L, Debtor: { } debtor })
            {
                body["debtMinor"] = storedValue.DebtMinor;
                var debtObj = new JsonObject { ["phone"] = debtor.Phone };
                if (!string.IsNullOrWhiteSpace(debtor.Name)) debtObj["name"] = debtor.Name;
                body["debt"] = debtObj;
            }
        }
        return body;
    }

    /// <summary>Фискальные способности ККТ из статуса демона: null = в статусе нет `capabilities`.</summary>
    public static FiscalPayCaps? FiscalPayCapsOf(JsonNode? status)
    {
        var caps = (status as JsonObject)?["capabilities"] as JsonObject;
        // A flag missing from capabilities reads as false. Null is returned only when capabilities
        // itself is absent.
        bool? Flag(string key) => MoneyApi.Bool(caps, key);
        if (caps is null) return null;
        return new FiscalPayCaps(
            Flag("paymentKinds") ?? false,
            Flag("paymentMethodSign") ?? false,
            Flag("subjectSign") ?? false,
            Flag("marking") ?? false,
            Flag("explicitRefund") ?? false);
    }

    /// <summary>Способный к признаку фискальный тип для оплаты подарочным депозитом; без способности — `other`
    /// (покрытие чека без расщепления, плательщик/карты — в metadata).</summary>
    public static string GiftCardFiscalPayMode(FiscalPayCaps? caps) =>
        caps?.PaymentKinds == true ? "prepaid" : "other";

    /// <summary>Фискальный тип долговой части: `credit` при способности, иначе `other`.</summary>
    public static string DebtFiscalPayMode(FiscalPayCaps? caps) =>
        caps?.PaymentKinds == true ? "credit" : "other";

    /// <summary>Признак способа расчёта для продажи в долг: `credit`, при других оплатах —
    /// `partial_payment_credit`. Null без способности <c>paymentMethodSign</c>.</summary>
    public static string? DebtSaleSign(FiscalPayCaps? caps, bool hasOtherPayments) =>
        caps?.PaymentMethodSign != true ? null
            : hasOtherPayments ? "partial_payment_credit" : "credit";

    /// <summary>Расщепление чека на фискальные оплаты: депозит + авансы + корп. + онлайн-часть;
    /// остаток по способу, долг — последним.</summary>
    public static IReadOnlyList<(string Mode, int Minor)> FiscalSalePayments(
        int fiscalMinor,
        string tenderMode,
        long giftCardMinor,
        long debtMinor,
        FiscalPayCaps? caps,
        long corporateMinor = 0,
        string corporateMode = "prepaid",
        long cashMinor = 0,
        long advanceMinor = 0,
        long onlineMinor = 0,
        string? moneyMode = null)
    {
        // Each part below takes at most what is still left, in the order gift card, advance,
        // corporate, online, then cash or card and debt, so earlier parts win when they add up to
        // more than the total. A negative total counts as zero. Example: total 1000, gift 300,
        // debt 200, cash 100 gives prepaid 300, cash 100, card 400, credit 200.
        var remaining = Math.Max(0, fiscalMinor);
        var list = new List<(string Mode, int Minor)>();
        // The cast to int cannot overflow because the value is capped by remaining, which is an
        // int.
        var giftFiscal = (int)Math.Min(Math.Max(0L, giftCardMinor), remaining);
        if (giftFiscal > 0) { list.Add((GiftCardFiscalPayMode(caps), giftFiscal)); remaining -= giftFiscal; }

        var advanceFiscal = (int)Math.Min(Math.Max(0L, advanceMinor), remaining);
        if (advanceFiscal > 0)
        {
            var mode = GiftCardFiscalPayMode(caps);
            // Advances join the gift card entry of the same fiscal mode. Without paymentKinds this
            // also merges them with a corporate part that is "other", while debt stays a separate
            // entry.
            var i = list.FindIndex(p => p.Mode == mode);
            if (i >= 0) list[i] = (mode, list[i].Minor + advanceFiscal);
            else list.Add((mode, advanceFiscal));
            remaining -= advanceFiscal;
        }

        var corpFiscal = (int)Math.Min(Math.Max(0L, corporateMinor), remaining);
        if (corpFiscal > 0)
        {
            var mode = CorporateFiscalPayMode(corporateMode, caps);
            var i = list.FindIndex(p => p.Mode == mode);
            if (i >= 0) list[i] = (mode, list[i].Minor + corpFiscal);
            else list.Add((mode, corpFiscal));
            remaining -= corpFiscal;
        }

        var onlineFiscal = (int)Math.Min(Math.Max(0L, onlineMinor), remaining);
        if (onlineFiscal > 0) { list.Add(("card", onlineFiscal)); remaining -= onlineFiscal; }

        // Debt is set aside before the cash and card split, but it is added to the list last.
        var debtFiscal = (int)Math.Min(Math.Max(0L, debtMinor), remaining);
        var cashPart = remaining - debtFiscal;
        moneyMode ??= tenderMode == "cash" ? "cash" : "card";
        var cashFiscal = (int)Math.Min(Math.Max(0L, cashMinor), cashPart);
        // Cash that covers only part of what is left is split into a cash entry and a card entry
        // for the rest. Cash above that amount is capped at it.
        if (cashFiscal > 0 && cashFiscal < cashPart)
        {
            list.Add(("cash", cashFiscal));
            list.Add(("card", cashPart - cashFiscal));
            remaining -= cashPart;
        }
        else if (cashFiscal > 0)
        {
            list.Add(("cash", cashPart));
            remaining -= cashPart;
        }
        else if (cashPart > 0)
        {
            list.Add((moneyMode, cashPart));
            remaining -= cashPart;
        }
        if (debtFiscal > 0) list.Add((DebtFiscalPayMode(caps), debtFiscal));
        // If every part is zero, one zero entry is still written so the list is never empty.
        if (list.Count == 0) list.Add((moneyMode, 0)); // revenue ≥ 0 — чек всегда пробивается
        return list;
    }

    /// <summary>Нужны ли способности ККТ: есть фискальная часть депозита, долга, корп. оплаты или аванса,
    /// либо своё средство оплаты с фискальным типом `prepaid`/`counter`.</summary>
    public static bool NeedsFiscalCaps(this StoredValueTender? t) =>
        t is not null && (t.GiftCardFiscalMinor > 0 || t.DebtFiscalMinor > 0
            || t.CorporateFiscalMinor > 0 || t.AdvanceFiscalMinor > 0
            || t.CustomTender?.Fiscal is "prepaid" or "counter");

    /// <summary>Фискальный тип корпор. оплаты: `credit` — как долг, иначе — как депозит.</summary>
    public static string CorporateFiscalPayMode(string mode, FiscalPayCaps? caps) =>
        mode == "credit"
            ? DebtFiscalPayMode(caps)
            : GiftCardFiscalPayMode(caps);

    /// <summary>Признак способа расчёта для корпор. продажи в кредит; в других режимах — null.</summary>
    public static string? CorporateSaleSign(string mode, FiscalPayCaps? caps, bool hasOtherPayments) =>
        mode == "credit"
            ? DebtSaleSign(caps, hasOtherPayments)
            : null;

    /// <summary>Чек пропускается только в режиме `exclude`, когда корпор. часть покрывает весь фискальный
    /// итог одной оплатой, без авансов и без алкоголя/маркировки.</summary>
    public static bool CorporateReceiptSkipped(
        string mode,
        long corporateFiscalMinor,
        long fiscalMinor,
        IReadOnlyList<(string Mode, int Minor)> fiscalPayments,
        bool hasAdvances,
        bool hasAlcoholOrMarking)
    {
        if (mode != "exclude") return false;
        if (corporateFiscalMinor <= 0 || fiscalMinor <= 0 || corporateFiscalMinor < fiscalMinor) return false;
        // Продажа с авансом НЕ покрыта.
        if (hasAdvances) return false;
        // The skip also needs the split to be exactly one payment equal to the corporate amount,
        // so any mixed payment prints the receipt.
        if (fiscalPayments.Count != 1 || fiscalPayments[0].Minor != corporateFiscalMinor) return false;
        return !hasAlcoholOrMarking;
    }

    /// <summary>Признак способа расчёта для отдельных чеков: погашение долга — `credit_payment`,
    /// продажа подарочной карты/абонемента — `advance`. Null без способности.</summary>
    public static string? StandaloneReceiptSign(StandaloneReceiptKind kind, FiscalPayCaps? caps) =>
        caps?.PaymentMethodSign != true ? null
            : kind switch
            {
                StandaloneReceiptKind.DebtRepayment => "credit_payment",
                StandaloneReceiptKind.GiftCardSale or StandaloneReceiptKind.MembershipSale => "advance",
                _ => null,
            };

    /// <summary>Фискальный чек операции с одной строкой-позицией: <c>payments</c> — расщепление по способам;
    /// null/пусто ⇒ один payment под <paramref name="mode"/> на всю <paramref name="amountMinor"/>.</summary>
    public static JsonObject StandaloneFiscalPayload(
        StandaloneReceiptKind kind,
        string opId,
        string lineName,
        int amountMinor,
        string mode,
        FiscalPayCaps? caps,
        string? sign = null,
        IReadOnlyList<(string Mode, long Minor)>? payments = null)
    {
        var line = new JsonObject
        {
            ["name"] = lineName,
            ["price"] = amountMinor,
            ["qty"] = 1,
        };
        // A FolioSettle line never gets subjectSign, even when the register supports it.
        if (caps?.SubjectSign == true && kind != StandaloneReceiptKind.FolioSettle)
            line["subjectSign"] = "payment";
        var o = new JsonObject
        {
            ["opId"] = opId,
            ["items"] = new JsonArray(line),
            ["payments"] = payments is { Count: > 0 }
                ? new JsonArray([.. payments.Select(x => (JsonNode)new JsonObject { ["mode"] = x.Mode == "cash" ? "cash" : "card", ["amount"] = x.Minor })])
                : new JsonArray(new JsonObject { ["mode"] = mode == "cash" ? "cash" : "card", ["amount"] = amountMinor }),
        };
        // Only OrderAdvance uses the sign passed in. Every other kind gets its sign from the
        // capabilities and ignores that argument.
        var s = kind == StandaloneReceiptKind.OrderAdvance
                ? sign
                : StandaloneReceiptSign(kind, caps);
        if (!string.IsNullOrWhiteSpace(s)) o["paymentMethodSign"] = s;
        return o;
    }
}

/// <summary>План постфактум-заявки чаевых: ровно два варианта, конструктор закрыт.</summary>
public abstract record TipAfterPlan
{
    /// <summary>
    /// The private constructor means only the nested Ok and Rejected records can derive, so a
    /// switch over them covers every case.
    /// </summary>
    private TipAfterPlan() { }

    /// <summary>Чаевые можно провести: <c>Signal</c> — сигнал с суммой, <c>Amount</c> — сумма.</summary>
    public sealed record Ok(JsonObject Signal, double Amount) : TipAfterPlan;

    /// <summary>Чаевые не проводятся. <c>Reason</c> — почему.</summary>
    public sealed record Rejected(string Reason) : TipAfterPlan;
}

using System.Numerics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Orders.Bill;

namespace Garvora.Orders.Pay;

/// <summary>
/// The shared restaurant-fiscal-receipt contract — port of <c>@garvora/shared/receipts</c> (JS). Builds the POS JSON
/// body a fiscal <c>issue</c> request sends, and maps its outcome to human-readable text.
/// </summary>
public static class Receipts
{
    /// <summary>Probe for skip classification — the manual-print fallback exists only for these
    /// (the caller always names why).</summary>
    public static readonly Regex Skippable = new(
        "timeout|forbidden|bridge offline|bridge unreachable|no fiscal device|not an admin connection|не поддерживает kind",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Map an order's items to 4C receipt items: an options row per item — variant value(s) + addon
    /// names + modifier-group option names (resolved through <paramref name="resolveName"/>), each modifier
    /// group as "Group: options" with the group's prefix words in <paramref name="locale"/>.</summary>
    public static IReadOnlyList<ReceiptItemInput> FromOrderItems(
        IEnumerable<OrderItem> items,
        Func<string, string>? resolveName = null,
        string? locale = null
    )
    {
        // With no resolver, ids are printed as they are.
        var name = resolveName ?? (static (string id) => id);
        string lang = locale ?? ModifierPrefixWords.UiLocale();
        return items
            .Select(item =>
            {
                var optionParts = new List<string>();
                // Variant values, then addons, then modifier groups. This order fixes how the
                // options text reads.
                if (item.Variants is { Count: > 0 })
                    optionParts.Add(string.Join(", ", item.Variants.Values.Select(name)));
                if (item.Addons is { Count: > 0 })
                    optionParts.Add(string.Join(", ", item.Addons.Select(name)));
                if (item.Modifiers is not null)
                    foreach (var (group, options) in item.Modifiers)
                    {
                        // Each modifier group becomes "Group: options", with the prefix words
                        // chosen for the locale.
                        optionParts.Add(
                            name(group)
                                + ": "
                                + ModifierPrefixWords.GroupOptions(
                                    item.ModifierPrefixes,
                                    group,
                                    options,
                                    name,
                                    lang
                                )
                        );
                    }

                return new ReceiptItemInput(
                    item.ItemId,
                    item.ItemName ?? name(item.ItemId),
                    optionParts.Count > 0 ? string.Join(" · ", optionParts) : null,
                    item.Quantity,
                    item.ItemPrice,
                    item.TotalPrice,
                    LineId: string.IsNullOrWhiteSpace(item.LineId) ? null : item.LineId,
                    VariantId: string.IsNullOrWhiteSpace(item.VariantId) ? null : item.VariantId,
                    ModifierUnitDelta:
                        !string.IsNullOrWhiteSpace(item.ParentLineId) && item.ItemPrice > 0
                            ? item.ItemPrice
                            : null
                );
            })
            .ToList();
    }

    /// <summary>The API's receipt items + service fee as one 2KOM <c>sale</c> line, unit prices in tiyin
    /// (<c>items.map(...)</c> in <c>API/src/pos/fiscal.ts</c>, relayed via <c>buildReceiptSearch</c>) —
    /// also the bridge's EOD fallback for rows fiscalised before the T-139 <c>fiscal</c> snapshot. An option
    /// set as one line (`Name (opt1, opt2)`) — see <see cref="ReceiptItemInput"/>: the drawer prints no
    /// options, and per-option lines would double-count the price.</summary>
    public static IReadOnlyList<FiscalItemLine> BuildFiscalItems(
        IReadOnlyList<ReceiptItemInput> items,
        double serviceFee,
        string serviceFeeLineName,
        FiscalPackagingLine? packaging = null
    )
    {
        var list = items
            .Select(it => new FiscalItemLine(
                it.Options is null ? it.Name : $"{it.Name} ({it.Options})",
                (int)BillMoney.RoundLong(it.UnitPrice * 100),
                it.Qty,
                null
            ))
            .ToList();
        // A zero or negative service fee adds no line.
        if (serviceFee > 0)
            list.Add(
                new FiscalItemLine(serviceFeeLineName, (int)BillMoney.RoundLong(serviceFee * 100), 1, null)
            );
        var packagingLine = packaging?.FiscalLine();
        // A packaging entry without a positive fee yields no line.
        if (packagingLine is not null)
            list.Add(packagingLine);
        return list;
    }

    /// <summary>The 2KOM <c>sale</c> line set an issue request attests: the frozen <see cref="RestSaleFiscal"/>
    /// snapshot when present (the single fiscalisation source — never recomputed), else rebuilt once from the
    /// receipt inputs for legacy/first fiscalisation — same function as record.ts/EOD. A valid promo (the
    /// signed <c>checkDiscountMinor</c> from fiscal.ts's canonical order discount, T-145/T-161-6) re-splits
    /// to line-level 2KOM discounts (per-line rounding residual on the heaviest line) — T-161-7; a
    /// free-form/legacy discount (<c>Discount</c>) stays one negative <c>discount</c> row so items still
    /// sum to the order total.</summary>
    public static IReadOnlyList<FiscalItemLine> FiscalItemsOf(
        IssueRemoteReceiptInput s,
        bool subjectSign = false
    ) =>
        s.Rest?.Items
        ?? WithDelivery(
            s.CheckDiscountMinor > 0
                ? WithPackaging(
                    RestSale.FiscalItems(
                        s.Items,
                        BillMoney.RoundLong(s.ServiceFee * 100),
                        s.ServiceFeeLineName,
                        s.CheckDiscountMinor
                    ),
                    s.Packaging
                )
                : BuildFiscalItems(s.Items, s.ServiceFee, s.ServiceFeeLineName, s.Packaging),
            s.Delivery,
            subjectSign
        );

    /// <summary>True when the attested 2KOM item set includes the delivery line — the APIs must then book
    /// the order's delivery revenue/commission into the daily snapshot too (T-161-8), exactly as the drawer
    /// records it and as POS's own <c>recompute_day</c> counts it. Rest-frozen sales never report it.</summary>
    public static bool HasDeliveryLine(IssueRemoteReceiptInput s) =>
        s.Rest is null && s.Delivery?.FiscalLine(false) is not null;

    /// <summary>Append the owner-subject <see cref="FiscalDeliveryLine"/> to a rebuilt item set (none when no
    /// positive fee). Frozen rest snapshots already carry their delivery line — e.g. rows fiscalised during the
    /// restaurant acceptance settings window, T-161-9.</summary>
    private static IReadOnlyList<FiscalItemLine> WithDelivery(
        IReadOnlyList<FiscalItemLine> lines,
        FiscalDeliveryLine? delivery,
        bool subjectSign
    )
    {
        var line = delivery?.FiscalLine(subjectSign);
        // A null line leaves the input list itself unchanged, and no copy is made.
        return line is null ? lines : [.. lines, line];
    }

    /// <summary>Append the owner-subject <see cref="FiscalPackagingLine"/> to a rebuilt item set (none when
    /// no positive fee). Frozen rest snapshots already carry their packaging line. The sales, receipts, and
    /// POS daily snapshots must all book the paid line for the EOD records to match revenue.</summary>
    private static IReadOnlyList<FiscalItemLine> WithPackaging(
        IReadOnlyList<FiscalItemLine> lines,
        FiscalPackagingLine? packaging
    )
    {
        var line = packaging?.FiscalLine();
        return line is null ? lines : [.. lines, line];
    }

    /// <summary>The ×100-centesimal control sum of the attested set (<c>RestSale.FiscalTotalMinor</c> on the
    /// items). Ruble fractions with a third digit beyond ×100 make this differ from `total` — the customer
    /// check is then withheld with an honest no-proof outcome.</summary>
    public static int SumFiscalMinor(IEnumerable<FiscalItemLine> lines) =>
        lines.Sum(l => (int)BillMoney.RoundLong(l.Price * (l.Qty == 0 ? 1 : l.Qty)));

    /// <summary>The 4C `issue` request body: the API's FISCAL_SALE payload shape (<c>items</c> +
    /// <c>payments</c> in tiyin) — the exact attested set (never recomputed server-side: the
    /// restaurant, the bridge file-log and the cheque JSON all carry the same <paramref name="fiscalItems"/>).
    /// <paramref name="fiscalMinor"/> is that set's control sum for the `receipt.sale` amount, shares and
    /// the printed issued total (`sendFiscalSale` / `completeFiscalSale`).</summary>
    public static JsonObject FiscalSalePayload(
        IssueRemoteReceiptInput input,
        IReadOnlyList<FiscalItemLine> fiscalItems,
        int fiscalMinor
    )
    {
        // Every non-cash method, including giftcard or debt, is sent to the tax device as "card".
        string mode = input.PaymentMethod == "cash" ? "cash" : "card";
        // A negative control sum is sent as 0, never as a negative payment.
        int amount = Math.Max(0, fiscalMinor);
        return new JsonObject
        {
            ["opId"] = input.Rest?.OpId ?? input.OrderId,
            ["items"] = new JsonArray(fiscalItems.Select(l => l.ToJson()).ToArray()),
            ["payments"] = new JsonArray(
                new JsonObject { ["mode"] = mode, ["amount"] = amount }
            ),
        };
    }

    /// <summary>POS wire payment method for a local-node record body. Unknown or missing values stay
    /// "other" (lossless JSONB from a drawer / older client that still ships <c>method: "other"</c>).</summary>
    public static string PayMethodWire(string? method) =>
        method?.Trim().ToLowerInvariant() switch
        {
            "cash" => "cash",
            "card" => "card",
            "giftcard" => "giftcard",
            "debt" => "debt",
            _ => "other",
        };

    /// <summary>The 4C `resource.receipt.record` request body (<c>sendUnifiedReceipt</c> in
    /// API/src/pos/fiscal.ts): a jewerly-style BillView — GROSS unit prices (<paramref name="input"/>'s
    /// <c>Items</c>), the cart's rounded order values, a nested <c>discount</c> object — opId `rcp_<id>`
    /// (first settle). Per the 4C branched control-sum rule the terminal only enforces the sums on
    /// customer-sale (fiscal) records; a plain recorded receipt can even skew by a subtotal-vs-items
    /// rounding of non-centesimal prices and still be accepted. <paramref name="input"/>.Items must be the
    /// <i>original</i> cart lines, not the fiscal set — the org's own printer driver prints whatever
    /// it's given verbatim (unlike 2KOM, which owns its amounts).</summary>
    public static JsonObject RecordBody(IssueRemoteReceiptInput input)
    {
        // An empty snapshot key falls back as well. For example, order "42" gets "rcp_42".
        string opId = input.Rest?.ReceiptOpId is { Length: > 0 } perOrder ? perOrder : "rcp_" + input.OrderId;
        string mode = PayMethodWire(input.PaymentMethod);
        var body = new JsonObject
        {
            ["action"] = "record",
            ["opId"] = opId,
            ["type"] = "sale",
            ["locationId"] = input.LocationId,
            ["orderId"] = input.OrderId,
        };
        if (!string.IsNullOrWhiteSpace(input.ShiftId))
            body["shiftId"] = input.ShiftId;
        // Canonical customer basket — the same lines the drawer checks, with the bundle line when
        // shipped (POS stamps `RecordReceiptD.items` only, T-156/T-158). A receipts-only cart stays as-is.
        var lines = input.Items;
        // The packaging line is added only for rebuilt sales, because frozen snapshots already
        // carry it.
        if (input.Rest is null && input.Packaging?.ReceiptItem() is ReceiptItemInput bundleLine)
            lines = [.. input.Items, bundleLine];
        body["items"] = new JsonArray(lines.Select(i => i.ToJson()).ToArray());
        // Order values are rounded half-away from zero to two decimals before they are sent. Items
        // keep the unit prices they already have.
        body["subtotal"] = Round2Away(input.Subtotal);
        body["serviceFee"] = Round2Away(input.ServiceFee);
        body["tip"] = Round2Away(input.Tip);
        body["total"] = Round2Away(input.Total);
        if (!string.IsNullOrWhiteSpace(input.Currency))
            body["currency"] = input.Currency;
        body["payMethod"] = mode;
        // Received and change are written only for cash, and missing values become 0.
        if (mode == "cash")
        {
            body["received"] = Round2Away(input.Received ?? 0);
            body["change"] = Round2Away(input.Change ?? 0);
        }
        // The discount snapshot — amount, plus percent and kind when known (T-161-11).
        if (input.Discount is { Amount: > 0 } discount)
        {
            var discountJson = new JsonObject { ["amount"] = discount.Amount };
            if (discount.Percent is { } percent)
                discountJson["percent"] = percent;
            if (discount.Kind is { } kind)
                discountJson["kind"] = kind;
            body["discount"] = discountJson;
        }
        if (input.Tax is { } tax)
            body["tax"] = tax.DeepClone();
        // The 2KOM table-account label — present only for a label-captured restaurant table (T-149).
        if (input.TableLabel?.Trim() is { Length: > 0 } tableLabel)
            body["tableLabel"] = tableLabel;
        return body;
    }

    /// <summary>Canonical API <c>recordPosPayment</c>-shaped JSON for the bridge EOD accumulator.
    /// <paramref name="shiftId"/> joins the row to the dashboard's active shift (<paramref name="cashierSub"/>
    /// fallback join key for older clients); <paramref name="operatorSub"/> the payment's operator.
    /// Optional <paramref name="orderPayments"/> portion breakdown (posPaymentBodyFrom in API/src/pos/fiscal.ts).</summary>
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
        IReadOnlyList<PaymentShare>? orderPayments = null
    )
    {
        // The total and tip are written as given, and only the per-share amounts below are
        // rounded.
        var body = new JsonObject { ["method"] = method, ["total"] = total };
        if (tip > 0)
            body["tip"] = tip;
        if (method == "cash")
        {
            body["received"] = received ?? 0;
            body["change"] = change ?? 0;
        }
        body["paidAt"] = paidAt;
        if (!string.IsNullOrWhiteSpace(shiftId))
            body["shiftId"] = shiftId;
        if (!string.IsNullOrWhiteSpace(cashierSub))
            body["cashierSub"] = cashierSub;
        // The key is always present, with an empty string when there is no operator.
        body["operatorSub"] = operatorSub ?? "";
        if (orderPayments is { Count: > 0 })
        {
            body["payments"] = new JsonArray(orderPayments.Select(p =>
            {
                var pj = new JsonObject { ["mode"] = p.Mode, ["amount"] = Round2Half(p.Amount) };
                // A share's tip is written only when it is positive.
                if (p.Tip is double tp && tp > 0)
                    pj["tip"] = Round2Half(tp);
                if (!string.IsNullOrWhiteSpace(p.ShiftId))
                    pj["shiftId"] = p.ShiftId;
                return (JsonNode)pj;
            }).ToArray());
        }
        return body;
    }

    /// <summary>A self-contained drawer-pay response body — `{status:"paid", paymentMethod, posPayment}`,
    /// with no payment code to redeem.</summary>
    public static JsonObject PaySignal(string method, JsonObject posPayment) =>
        new()
        {
            ["status"] = "paid",
            ["paymentMethod"] = method,
            ["posPayment"] = posPayment,
        };

    /// <summary>Away-from-zero 2-decimal rounding for JSON wire money. Non-finite
    /// values pass through untouched so serialization errors surface upstream.</summary>
    public static double Round2Away(double v)
    {
        if (!double.IsFinite(v))
            return v;
        double scaled = v * 100;
        // Rounds the magnitude, then restores the sign, so -0.125 gives -12.5, then -13, then
        // -0.13, symmetric with the positive case.
        return (scaled < 0 ? -Math.Floor(-scaled + 0.5) : Math.Floor(scaled + 0.5)) / 100;
    }

    private static double Round2Half(double v) => BillMoney.RoundLong(v * 100) / 100d;

    /// <summary>Map a fiscal outcome to the human-readable receipt text (also usable for the skipped/failed
    /// log lines). <paramref name="viaLanSuffix"/> is appended when the receipt went via the LAN bridge.
    /// </summary>
    public static string FiscalText(
        FiscalOutcome fiscal,
        string printed,
        string viaLanSuffix,
        string skipped,
        string failed
    )
    {
        // The receipt number and the LAN suffix are each appended only when present.
        if (fiscal.Ok)
            return $"{printed}" + (fiscal.ReceiptNo is not null ? $" #{fiscal.ReceiptNo}" : "")
                + (fiscal.Via == "lan" ? viaLanSuffix : "");
        // Skipped takes precedence over the error text. A failure without an error message shows
        // just the failed label.
        return fiscal.Skipped ? skipped : fiscal.Error is null ? failed : $"{failed}: {fiscal.Error}";
    }

    /// <summary>Exact round-half-away-from-zero to 2 places, computed on the double's binary value.
    /// Non-finite values yield 0.</summary>
    internal static double ExactRound2(double v)
    {
        // Unlike Round2Away, NaN and infinities become 0 here rather than passing through.
        if (!double.IsFinite(v)) return 0;
        if (v == 0) return 0;
        // Round the magnitude, negate after.
        long bits = BitConverter.DoubleToInt64Bits(v);
        bool neg = bits < 0;
        // The 11-bit biased exponent. Zero means subnormal, whose true exponent equals that of the
        // smallest normal, hence the bump to 1 without the implicit bit.
        int exp = (int)((bits >> 52) & 0x7FF);
        long mant = bits & 0xFFFFFFFFFFFFFL;
        if (exp == 0)
            exp = 1;
        else
            mant |= 1L << 52;
        // 1075 is the bias 1023 plus the 52 fraction bits, so the value is exactly mant × 2^exp
        // with an integer mantissa.
        exp -= 1075;
        // Scaling by 100 in BigInteger keeps the product exact; the double multiply in Round2Away
        // can round before the tie test.
        BigInteger m100 = (BigInteger)mant * 100;
        BigInteger q;
        if (exp >= 0)
            q = m100 << exp;
        else
        {
            BigInteger divisor = BigInteger.One << -exp;
            BigInteger r;
            q = BigInteger.DivRem(m100, divisor, out r);
            // A remainder of at least half the divisor rounds the magnitude up, which is
            // half-away-from-zero once the sign is put back. For example, 0.125 is exact in
            // binary, so 12.5 becomes 13 and the result is 0.13.
            if (r * 2 >= divisor)
                q += 1;
        }
        double rounded = (double)q / 100;
        return neg ? -rounded : rounded;
    }
}

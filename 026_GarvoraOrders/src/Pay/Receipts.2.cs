using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Auth;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Orders;
using Garvora.Orders.Bill;

namespace Garvora.Orders.Pay;

/// <summary>
/// Cashless receipt helpers.
/// </summary>
public static class Receipts
{
    /// <summary>
    /// Fiscal errors that count as skipped rather than failed: a timeout, a
    /// forbidden call, an offline or unreachable bridge, no fiscal device, a
    /// non-admin connection, or a device that doesn't support the document kind.
    /// </summary>
    public static readonly Regex Skippable = new(
        "timeout|forbidden|bridge offline|bridge unreachable|no fiscal device|not an admin connection|" +
        "не поддерживает kind",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Receipt lines for the ordered items: the dish name plus its chosen variants,
    /// addons and modifier groups, with names resolved by <paramref name="resolveName"/>.
    /// </summary>
    public static IReadOnlyList<ReceiptItemInput> FromOrderItems(
        IEnumerable<OrderItem> items, Func<string, string>? resolveName = null, string? locale = null)
    {
        // Without a resolver, raw ids are printed as names.
        var name = resolveName ?? ((string id) => id);
        var lang = locale ?? ModifierPrefixWords.UiLocale();
        return items
            .Select(item =>
            {
                var parts = new List<string>();
                if (item.Variants is { Count: > 0 } v)
                {
                    parts.Add(string.Join(", ", v.Values.Select(name)));
                }

                if (item.Addons is { Count: > 0 } a)
                {
                    parts.Add(string.Join(", ", a.Select(name)));
                }

                if (item.Modifiers is not null)
                {
                    foreach (var (groupId, optionIds) in item.Modifiers)
                    {
                        parts.Add(name(groupId) + ": " +
                                  ModifierPrefixWords.GroupOptions(item.ModifierPrefixes, groupId, optionIds, name, lang));
                    }
                }

                // The ninth argument carries ItemPrice only for a child line (ParentLineId set)
                // whose price is positive; otherwise it is null. Blank LineId, VariantId and
                // ProviderSub become null rather than empty strings.
                var it = new ReceiptItemInput(
                    item.ItemId,
                    item.ItemName ?? name(item.ItemId),
                    parts.Count > 0 ? string.Join(" · ", parts) : null,
                    item.Quantity,
                    // The unit price carries the line's modifiers and add-ons, so price × qty is the line total.
                    item.Quantity > 0 ? item.TotalPrice / item.Quantity : item.ItemPrice,
                    item.TotalPrice,
                    string.IsNullOrWhiteSpace(item.LineId) ? null : item.LineId,
                    string.IsNullOrWhiteSpace(item.VariantId) ? null : item.VariantId,
                    string.IsNullOrWhiteSpace(item.ParentLineId) || !(item.ItemPrice > 0) ? null : item.ItemPrice)
                {
                    ProviderSub = string.IsNullOrWhiteSpace(item.ProviderSub) ? null : item.ProviderSub,
                    SerialNumber = Garvora.Orders.Taking.TicketLineMapping.SerialNumberOf(item),
                    SellerSub = Garvora.Orders.Taking.TicketLineMapping.SellerSubOf(item),

                    OpenSubject = OpenSubjectOf(item),
                    OpenTaxProfile = OpenSubjectOf(item) is null
                        ? null
                        : Garvora.Orders.Taking.TicketLineMapping.ObjectOf(item, "taxProfile"),
                };
                // Serial tracking uses the static SerialTrackingOf resolver and the current local
                // time as the issue date.
                return it.WithSerialTracking(SerialTrackingOf);
            })
            .ToList();
    }

    /// <summary>
    /// The open-amount subject code of a line, or <c>null</c>: the line must carry
    /// an <c>openAmount</c> object, be of item type "open" and name a known subject.
    /// </summary>
    public static string? OpenSubjectOf(OrderItem item)
    {
        // All three checks must pass: an openAmount object, itemType exactly the string "open",
        // and a subject among commodity, service or work.
        var oa = Garvora.Orders.Taking.TicketLineMapping.ObjectOf(item, "openAmount");
        if (oa is null)
        {
            return null;
        }

        // itemType is read from the unknown wire fields. A non-string value counts as absent.
        var itemType = item.UnknownFields?.TryGetValue("itemType", out var t) == true
                       && t.ValueKind == System.Text.Json.JsonValueKind.String
            ? t.GetString()
            : null;
        if (itemType != "open")
        {
            return null;
        }

        var subject = oa["subject"] as JsonValue;
        return subject is not null && subject.TryGetValue<string>(out var s) && IsOpenSubject(s)
            ? s
            : null;
    }

    /// <summary>
    /// Serial-tracking resolver: maps a cart item id to its tracking
    /// <c>(kind, warrantyMonths)</c>, or <c>null</c> for an untracked item.
    /// </summary>
    public static Func<string, (string kind, int? warrantyMonths)?>? SerialTrackingOf { get; set; }

    /// <summary>
    /// Sets the serial kind of an item that carries a serial number ("imei" when the
    /// resolver says so, otherwise "serial") and stamps its warranty deadline. An
    /// item without a serial number is returned unchanged.
    /// </summary>
    public static ReceiptItemInput WithSerialTracking(
        this ReceiptItemInput it,
        Func<string, (string kind, int? warrantyMonths)?>? trackingOf,
        DateTime? issuedLocal = null)
    {
        if (string.IsNullOrWhiteSpace(it.SerialNumber))
        {
            return it;
        }

        var tracked = trackingOf?.Invoke(it.ItemId);
        // Only an explicit "imei" from the resolver gives "imei". An untracked item with a serial
        // number still gets "serial" and no warranty date.
        var kind = tracked?.kind == "imei" ? "imei" : "serial";
        return it with
        {
            SerialKind = kind,
            WarrantyUntil = WarrantyUntil(issuedLocal ?? DateTime.Now, tracked?.warrantyMonths),
        };
    }

    /// <summary>
    /// Warranty deadline as a local "yyyy-MM-dd" date, corrected for month ends, so
    /// "2026-01-31 + 1 month" is 2026-02-28. <c>null</c> for a missing or
    /// non-positive duration.
    /// </summary>
    public static string? WarrantyUntil(DateTime local, int? months)
    {
        if (months is not > 0)
        {
            return null;
        }

        // Anchoring on the 1st before adding months, then clamping the day, keeps the original day
        // wherever it exists. Example: 2025-08-31 plus 1 month gives 2025-09-30; 2024-01-31 plus 1
        // gives 2024-02-29.
        var anchor = new DateTime(local.Year, local.Month, 1).AddMonths(months.Value);
        var day = Math.Min(local.Day, DateTime.DaysInMonth(anchor.Year, anchor.Month));
        return new DateTime(anchor.Year, anchor.Month, day).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The fiscal item list of one sale, item by item, plus an optional
    /// service-fee line and an optional packaging line.
    /// </summary>
    public static IReadOnlyList<FiscalItemLine> BuildFiscalItems(
        IReadOnlyList<ReceiptItemInput> items,
        double serviceFee,
        string serviceFeeLineName,
        FiscalPackagingLine? packaging = null)
    {
        var lines = items.Select(it => new FiscalItemLine(
                it.Options is null ? it.Name : $"{it.Name} ({it.Options})",
                (int)BillMoney.RoundLong(it.UnitPrice * 100),
                it.Qty,
                null)
            {
                MarkingCode = it.MarkingCode,
                Egais = it.Egais,
                CapsSubjectSign = OpenSubjectSign(it.OpenSubject),
            })
            .ToList();

        // The service-fee line is added only for a positive fee, with quantity 1.
        if (serviceFee > 0)
        {
            lines.Add(new FiscalItemLine(serviceFeeLineName, (int)BillMoney.RoundLong(serviceFee * 100), 1, null));
        }

        var packagingLine = packaging?.FiscalLine();
        if (packagingLine is not null)
        {
            lines.Add(packagingLine);
        }

        return lines;
    }

    /// <summary>
    /// The fiscal item list one issue request sends. A rest sale's order already
    /// carries its own lines; a counter sale builds them from its items, spreading
    /// the check discount when there is one, and adds the delivery line.
    /// <paramref name="subjectSign"/> then signs the lines that carry a subject sign.
    /// </summary>
    public static IReadOnlyList<FiscalItemLine> FiscalItemsOf(
        IssueRemoteReceiptInput s, bool subjectSign = false)
    {
        // A rest sale's lines are used as given: no delivery, packaging or service-fee line is
        // added here, only subject signs.
        if (s.Rest?.Items is { } restItems)
        {
            return WithSubjectSigns(restItems, subjectSign);
        }

        // With a check discount, RestSale.FiscalItems spreads it and takes the service fee already
        // in minor units. Packaging is appended afterwards, so it is not among the lines the
        // discount is spread over. Delivery is added last on both paths.
        return WithSubjectSigns(
            WithDelivery(
                s.CheckDiscountMinor > 0
                    ? WithPackaging(
                        RestSale.FiscalItems(s.Items, BillMoney.RoundLong(s.ServiceFee * 100), s.ServiceFeeLineName,
                            s.CheckDiscountMinor),
                        s.Packaging)
                    : BuildFiscalItems(s.Items, s.ServiceFee, s.ServiceFeeLineName, s.Packaging),
                s.Delivery,
                subjectSign),
            subjectSign);
    }

    /// <summary>
    /// True when a counter sale carries a delivery-fee line. Always false for a
    /// rest sale.
    /// </summary>
    public static bool HasDeliveryLine(IssueRemoteReceiptInput s) =>
        s.Rest is null && s.Delivery?.FiscalLine(false) is not null;

    /// <summary>
    /// True when a subject sign must be requested: the sale has a delivery line,
    /// a rest line carries a subject sign, or a counter item has an open-amount subject.
    /// </summary>
    public static bool NeedsSubjectSignCaps(IssueRemoteReceiptInput s)
    {
        // For a rest sale only its own lines' CapsSubjectSign count; counter items and their open
        // subjects are ignored.
        if (!HasDeliveryLine(s) &&
            (s.Rest?.Items ?? Array.Empty<FiscalItemLine>()).All(l => l.CapsSubjectSign is null) &&
            (s.Rest is not null || s.Items.All(i => OpenSubjectSign(i.OpenSubject) is null)))
        {
            return false;
        }

        return true;
    }

    private static readonly HashSet<string?> OpenSubjects = new() { "commodity", "service", "work" };

    /// <summary>Is this an open-amount subject?</summary>
    public static bool IsOpenSubject(string? subject) => OpenSubjects.Contains(subject);

    /// <summary>Subject code -> fiscal subject sign.</summary>
    public static string? OpenSubjectSign(string? subject) => subject switch
    {
        "commodity" => "commodity",
        "service" => "service",
        "work" => "job",
        _ => null,
    };

    /// <summary>
    /// Sets SubjectSign on the lines that have none yet from the CapsSubjectSign
    /// they carry. Returns the list unchanged when signing is off or no line needs it.
    /// </summary>
    public static IReadOnlyList<FiscalItemLine> WithSubjectSigns(
        IReadOnlyList<FiscalItemLine> lines, bool subjectSign)
    {
        // A line that already has SubjectSign is never overwritten. The original list is returned
        // when nothing would change.
        if (!subjectSign || lines.All(l => l.SubjectSign is not null || l.CapsSubjectSign is null))
        {
            return lines;
        }

        var copy = new List<FiscalItemLine>();
        copy.AddRange(lines.Select(l =>
            l.SubjectSign is null && l.CapsSubjectSign is { } sign ? l with { SubjectSign = sign } : l));
        return copy;
    }

    private static IReadOnlyList<FiscalItemLine> WithDelivery(
        IReadOnlyList<FiscalItemLine> lines,
        FiscalDeliveryLine? delivery,
        bool subjectSign)
    {
        var line = delivery?.FiscalLine(subjectSign);
        return line is null ? lines : [.. lines, line];
    }

    private static IReadOnlyList<FiscalItemLine> WithPackaging(
        IReadOnlyList<FiscalItemLine> lines,
        FiscalPackagingLine? packaging)
    {
        var line = packaging?.FiscalLine();
        return line is null ? lines : [.. lines, line];
    }

    /// <summary>
    /// The fiscal items' total in minor units: each line's price times its
    /// quantity (a zero quantity counts as one), rounded line by line.
    /// </summary>
    public static int SumFiscalMinor(IEnumerable<FiscalItemLine> lines) =>
        lines.Sum(l => (int)BillMoney.RoundLong(l.Price * (l.Qty == 0 ? 1 : l.Qty)));

    /// <summary>
    /// Rounds to cents with halves away from zero. Non-finite values pass through.
    /// </summary>
    public static double Round2Away(double v)
    {
        if (!double.IsFinite(v))
        {
            return v;
        }

        var scaled = v * 100;
        // Halves go away from zero on the scaled value: 0.125 scales to 12.5 and floors to 13,
        // giving 0.13; −0.125 gives −0.13. Any binary error in v * 100 is kept, unlike
        // ExactRound2.
        var half = scaled >= 0 ? Math.Floor(scaled + 0.5) : -Math.Floor(-scaled + 0.5);
        return half / 100;
    }

    /// <summary>Rounds to cents with the bill's money rounding.</summary>
    private static double Round2Half(double v) => BillMoney.RoundLong(v * 100) / 100d;

    /// <summary>
    /// Cents of a finite double computed from its exact binary value, halves away
    /// from zero. 0 for non-finite input.
    /// </summary>
    internal static double ExactRound2(double v)
    {
        if (!double.IsFinite(v))
        {
            return 0;
        }

        if (v == 0)
        {
            return 0;
        }

        var bits = BitConverter.DoubleToInt64Bits(v);
        var negative = bits < 0;
        var exponent = (int)((bits >> 52) & 0x7FF);
        var mantissa = bits & 0xFFFFFFFFFFFFFL;
        if (exponent == 0)
        {
            // Subnormals share exponent 1's scale but have no implicit leading one, so only the
            // exponent is adjusted.
            exponent = 1; // subnormal
        }
        else
        {
            // Normal numbers carry an implicit leading 1 bit above the 52 stored mantissa bits.
            mantissa |= 1L << 52;
        }

        // The bias is 1023 plus the 52 mantissa bits, so the value is exactly mantissa ×
        // 2^(exponent − 1075). Cents are that times 100, computed without any binary rounding.
        const int bias = 1075;
        var numerator = (BigInteger)mantissa * 100;
        BigInteger cents;
        if (exponent >= bias)
        {
            cents = numerator << (exponent - bias);
        }
        else
        {
            var denominator = BigInteger.One << (bias - exponent);
            cents = BigInteger.DivRem(numerator, denominator, out var remainder);
            // Sign was split off above, so this rounds the magnitude half up, which sends halves
            // away from zero. Example: 0.125 is exact in binary, gives 12.5 cents, rounds to 13
            // and returns 0.13; −0.125 returns −0.13.
            if (remainder * 2 >= denominator)
            {
                cents += 1; // floor + round-half-up, equal to round-half-away for non-negatives
            }
        }

        var rounded = (double)cents / 100;
        return negative ? -rounded : rounded;
    }

    /// <summary>
    /// The fiscal sale payload: the op id, the fiscal items and a single payment
    /// of <paramref name="fiscalMinor"/> minor units (never negative), paid in cash
    /// or by card.
    /// </summary>
    public static JsonObject FiscalSalePayload(
        IssueRemoteReceiptInput input,
        IReadOnlyList<FiscalItemLine> fiscalItems,
        int fiscalMinor)
    {
        // Any method other than "cash" is paid as card.
        var mode = input.PaymentMethod == "cash" ? "cash" : "card";
        // A negative total is sent as a zero payment.
        var amount = Math.Max(0, fiscalMinor);
        return new JsonObject
        {
            ["opId"] = input.Rest?.OpId ?? input.OrderId,
            ["items"] = new JsonArray(fiscalItems.Select(l => (JsonNode?)l.ToJson()).ToArray()),
            ["payments"] = new JsonArray((JsonNode?)new JsonObject { ["mode"] = mode, ["amount"] = amount }),
        };
    }

    /// <summary>
    /// The cashless bridge's payment method vocabulary; "other" for anything else.
    /// </summary>
    public static string PayMethodWire(string? method) => method?.Trim().ToLowerInvariant() switch
    {
        "cash" => "cash",
        "card" => "card",
        "giftcard" => "giftcard",
        "debt" => "debt",
        _ => "other",
    };

    /// <summary>
    /// The <c>record</c> body of a sale: the items, the rounded amounts, the payment
    /// method and, when present, discount, tax and table label.
    /// </summary>
    public static JsonObject RecordBody(IssueRemoteReceiptInput input)
    {
        // A rest sale's receipt op id, otherwise rcp_<orderId>.
        var ledgerExt = input.Rest?.ReceiptOpId is { Length: > 0 } rop ? rop : "rcp_" + input.OrderId;
        var payMethod = PayMethodWire(input.PaymentMethod);
        var payload = new JsonObject
        {
            ["action"] = "record",
            ["opId"] = ledgerExt,
            ["type"] = "sale",
            ["locationId"] = input.LocationId,
            ["orderId"] = input.OrderId,
        };
        if (!string.IsNullOrWhiteSpace(input.ShiftId))
        {
            payload["shiftId"] = input.ShiftId;
        }

        // Packaging is appended to the record items only for a counter sale.
        var recordItems =
            input.Rest is null && input.Packaging?.ReceiptItem() is { } packagingItem
                ? input.Items.Append(packagingItem).ToList() // counter sale with packaging
                : input.Items;
        payload["items"] = new JsonArray(recordItems.Select(i => (JsonNode?)i.ToJson()).ToArray());
        payload["subtotal"] = Round2Away(input.Subtotal);
        payload["serviceFee"] = Round2Away(input.ServiceFee);
        payload["tip"] = Round2Away(input.Tip);
        payload["total"] = Round2Away(input.Total);
        if (!string.IsNullOrWhiteSpace(input.Currency))
        {
            payload["currency"] = input.Currency;
        }

        payload["payMethod"] = payMethod;
        if (payMethod == "cash")
        {
            // Received and change are sent only for cash, as 0 when missing.
            payload["received"] = Round2Away(input.Received ?? 0);
            payload["change"] = Round2Away(input.Change ?? 0);
        }

        // A discount is recorded only when its amount is positive.
        if (input.Discount is { Amount: > 0 } d)
        {
            var discount = new JsonObject { ["amount"] = d.Amount };
            if (d.Percent is { } p)
            {
                discount["percent"] = p;
            }

            if (d.Kind is not null)
            {
                discount["kind"] = d.Kind;
            }

            payload["discount"] = discount;
        }

        // Tax is optional: omitted when absent.
        if (input.Tax is { } tax)
        {
            payload["tax"] = tax.DeepClone();
        }

        // Table label, trimmed; omitted when blank.
        var table = input.TableLabel?.Trim();
        if (table is { Length: > 0 })
        {
            payload["tableLabel"] = table;
        }

        return payload;
    }

    /// <summary>
    /// The payment body of a paid order, with the split payments when there are any.
    /// </summary>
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
        IReadOnlyList<PaymentShare>? orderPayments = null)
    {
        // The total is passed through unrounded, while split shares below use the bill's money
        // rounding.
        var payload = new JsonObject { ["method"] = method, ["total"] = total };
        if (tip > 0)
        {
            payload["tip"] = tip;
        }

        if (method == "cash")
        {
            payload["received"] = received ?? 0;
            payload["change"] = change ?? 0;
        }

        payload["paidAt"] = paidAt;
        if (!string.IsNullOrWhiteSpace(shiftId))
        {
            payload["shiftId"] = shiftId;
        }

        if (!string.IsNullOrWhiteSpace(cashierSub))
        {
            payload["cashierSub"] = cashierSub;
        }

        // operatorSub is always present, as an empty string when none is given.
        payload["operatorSub"] = operatorSub ?? "";

        // Split payments, one row per share.
        if (orderPayments is { Count: > 0 } shares)
        {
            payload["payments"] = new JsonArray(shares.Select(p =>
            {
                var row = new JsonObject { ["mode"] = p.Mode, ["amount"] = Round2Half(p.Amount) };
                // A share's tip is written only when it is present and positive.
                if (p.Tip is > 0)
                {
                    row["tip"] = Round2Half(p.Tip.Value);
                }

                if (!string.IsNullOrWhiteSpace(p.ShiftId))
                {
                    row["shiftId"] = p.ShiftId;
                }

                return (JsonNode?)row;
            }).ToArray());
        }

        return payload;
    }

    /// <summary>The paid signal with its payment method and payment body.</summary>
    public static JsonObject PaySignal(string method, JsonObject posPayment) => new()
    {
        ["status"] = "paid",
        ["paymentMethod"] = method,
        ["posPayment"] = posPayment,
    };

    /// <summary>
    /// Status text derived only from the structured fiscal result: printed (with the
    /// receipt number and the LAN suffix), skipped, or failed with its error.
    /// </summary>
    public static string FiscalText(FiscalOutcome fiscal, string printed, string viaLanSuffix, string skipped, string failed)
    {
        if (fiscal.Ok)
        {
            // The receipt number is shown as " #" plus the number, and the LAN suffix only when
            // Via is "lan".
            return printed + (fiscal.ReceiptNo is not null ? " #" + fiscal.ReceiptNo : "")
                   + (fiscal.Via == "lan" ? viaLanSuffix : "");
        }

        if (fiscal.Skipped)
        {
            return skipped;
        }

        // The error text is appended only when there is one.
        return failed + (fiscal.Error is not null ? ": " + fiscal.Error : "");
    }
}

using System;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Sync.Autonomy
{
    /// <summary>M-34 v2 intents for money — Receipt records/refunds
    /// and the idempotent shift slice (check-out + cash movement).</summary>
    public static class PosMoneyIntents
    {
        public const string TypeReceiptRecord = "order.payment.add";
        public const string TypeReceiptRefund = "order.refund.add";

        /// <summary>^rcp_[A-Za-z0-9._:-]{1,120}$ — the opId charset POS
        /// mintRecordId emits and the Admin port's ^rcp_[…] locator (the
        /// POS RECEIPT_REF_RE) accepts.</summary>
        public static readonly Regex RecordOpIdRe =
            new("^rcp_[A-Za-z0-9._:-]{1,120}$", RegexOptions.Compiled);

        /// <summary>Map POS processRecord (action record or prepayment,
        /// opId rcp_…, non-local shift) onto an order.payment.add with
        /// natural key receipt:&lt;opId&gt;. It must be finalized into the owner
        /// receipt store — offline-first with finalize+retransmit
        /// (FULL_V2_DESIGN §5.4, §6). The body is the whole payload; the
        /// owner validates it with the SAME SignalRoutes.Receipt predicate
        /// POS used before sending.</summary>
        public static V2Intent ForReceiptRecord(string payloadJson)
        {
            // Only record actions that carry a non-empty opId qualify; a prepayment arrives as
            // action record with type prepayment.
            if (JsonNode.Parse(payloadJson) is not JsonObject o
                || Text(o, "action") != "record"
                || Text(o, "opId") is not { } opId)
            {
                return null;
            }
            // A missing type defaults to sale, and the comparison ignores case.
            string type = (Text(o, "type") ?? "sale").ToLowerInvariant();
            if (type != "sale" && type != "prepayment"
                || !RecordOpIdRe.IsMatch(opId))
            {
                return null;
            }
            // Shifts still only known locally are skipped, so no intent ever points at a shift id
            // the owner has not issued.
            if (Text(o, "shiftId") is { } shiftId
                && shiftId.StartsWith("local-", StringComparison.Ordinal))
            {
                return null; // no local-shift backlog
            }
            // A prepayment is free-total with a zero discount by
            // construction (POS RECEIPT_V2_CANONICAL_SCHEMA §4).
            long discountBp = type == "prepayment" ? 0 : DiscountBp(o);
            // A discount of 0 is sent as null, so a body without a discount carries no discount
            // field at all.
            return new V2Intent("receipt", opId,
                new V2Body(payloadJson,
                    AmountMinor: ToMinor(Num(o["total"]),
                        Text(o, "currency")),
                    DiscountBp: discountBp > 0 ? discountBp : null),
                null, TypeReceiptRecord, true, false, true);
        }

        /// <summary>Map a POS refund op onto an order.refund.add with
        /// natural key receipt:&lt;refundOpId&gt;. POS gets
        /// the payment-refunds://receipt/&lt;opId&gt; locator back and can set
        /// printSynced (which gates sweep retry); the owner refund writer
        /// derives the amount and share-side exemptions from the
        /// ORIGINAL sale on disk — the payload is not re-derived here
        /// (FULL_V2_DESIGN §5.4).</summary>
        public static V2Intent ForReceiptRefund(string payloadJson, long amountMinor)
        {
            // A zero or negative amount, or a missing originalReceiptId, rejects the refund, since
            // the owner derives the amount from the original sale.
            if (JsonNode.Parse(payloadJson) is not JsonObject o
                || Text(o, "action") != "refund"
                || Text(o, "opId") is not { } opId
                || Text(o, "originalReceiptId") is null || amountMinor <= 0)
            {
                return null;
            }
            return new V2Intent("receipt", opId,
                new V2Body(payloadJson, amountMinor),
                null, TypeReceiptRefund, true, true, false);
        }

        /// <summary>Check-out / cash movement → the full shift doc as an
        /// idempotent natural-key intent (checkout:&lt;opId&gt;,
        /// movement:&lt;opId&gt;). Movements also carry the signed minor
        /// amount (owner port: shift.movement.add refuses amountMinor
        /// 0).</summary>
        public static V2Intent ForShift(string payloadJson)
        {
            if (JsonNode.Parse(payloadJson) is not JsonObject o
                || Text(o, "opId") is not { } opId)
            {
                return null;
            }
            // Any action other than movement is treated as a check-out and carries no minor
            // amount.
            bool movement = Text(o, "action") == "movement";
            return new V2Intent("shift", opId,
                new V2Body(payloadJson,
                    // closingFloat is integer minor units (POS
                    // normalizeCheckout already rounds) — kept as-is for
                    // the owner port's lower-bound gate; movement amounts
                    // are signed decimal-major (negative = cash out).
                    AmountMinor: movement
                        ? (long)Math.Round(Num(o["amount"]) * 100,
                            MidpointRounding.AwayFromZero)
                        : null),
                type: null, fact: movement);
        }

        /// <summary>Minor-unit exponent for an ISO 4217 currency — the owner
        /// port's receipt-snapshot policy (receipts.php receiptCurrencyMinorExponent):
        /// minor-less currencies are whole-unit, three-decimal ones use
        /// millis, everything else cents.</summary>
        public static int CurrencyExponent(string currency)
        {
            return (currency ?? "").Trim().ToUpperInvariant() switch
            {
                "BIF" or "CLP" or "DJF" or "GNF" or "VND" or "ISK" or "JPY"
                    or "XPF" or "KMF" or "KRW" or "PYG" or "UYI" or "RWF"
                    or "UGX" or "VUV" or "XAF" or "XOF" => 0,
                "TND" or "OMR" or "LYD" or "KWD" or "JOD" or "BHD" or "IQD" => 3,
                _ => 2,
            };
        }

        /// <summary>Signed major amount → minor units at the currency
        /// exponent, rounding half away from zero.</summary>
        public static long ToMinor(double amount, string currency)
        {
            // Currencies with no minor unit are not scaled. For example, 1500 JPY stays 1500,
            // while 1.2345 KWD gives 1235.
            return (long)Math.Round(amount * Math.Pow(10, CurrencyExponent(currency)),
                MidpointRounding.AwayFromZero);
        }

        /// <summary>The discount BASIS point → the owner port's sale-money gate:
        /// explicit payload percent (×100), else the amount share of the
        /// subtotal (§9.4) — 0 when neither (no whole-discount block /
        /// no subtotal).</summary>
        public static long DiscountBp(JsonObject body)
        {
            if (body["discount"] is not JsonObject d) { return 0; }
            double percent = Num(d["percent"]);
            double amount = Num(d["amount"]);
            double subtotal = Num(body["subtotal"]);
            // An explicit percent wins. With only an amount, the share is derived: 5 off a
            // subtotal of 40 is 12.5%, which gives 1250 bp.
            if (percent == 0 && amount > 0 && subtotal > 0)
            {
                percent = amount / subtotal * 100;
            }
            // Negative or zero results give 0, so no discount can become a negative value.
            return percent > 0
                ? (long)Math.Round(percent * 100, MidpointRounding.AwayFromZero)
                : 0;
        }

        private static string Text(JsonObject o, string key)
        {
            // Empty strings are folded to null, so callers treat "" the same as a missing field.
            return JsonText.Str(o, key) is { Length: > 0 } s ? s : null;
        }

        private static double Num(JsonNode n)
        {
            // Missing, non-numeric or unparsable values read as 0, so callers cannot tell absent
            // from zero.
            if (n is not JsonValue v) { return 0; }
            var s = v.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? v.GetValue<string>()
                : v.ToJsonString();
            return double.TryParse(s,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var d) ? d : 0;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Sync.Autonomy
{
    /// <summary>A POS order expressed as an M-34 v2 intent. null = not a
    /// valid v2 fact (v1 keeps shipping it).</summary>
    public static partial class PosOrderIntents
    {
        /// <summary>Map one POS order log row (/pos?order=, the same POST
        /// JS postOrder sends) onto the v2 type catalog. <paramref
        /// name="discountBp"/> is the discount BASIS point
        /// (priceResult.discount.percent × 100 — a PERCENT, not the money
        /// amount; applied once, column-only, idempotent).</summary>
        public static V2Intent ForOrder(string action, string orderId,
            string payloadJson, long? discountBp = null)
        {
            // Non-object JSON such as an array or a scalar yields null rather than an intent;
            // malformed text still throws from JsonNode.Parse.
            if (JsonNode.Parse(payloadJson) is not JsonObject o) { return null; }
            string type = V2Type(action, o);
            if (type == null) { return null; }
            // The order id is upper-cased so that ids differing only in case map to one natural
            // key.
            return new V2Intent("order", orderId.ToUpperInvariant(),
                BodyOf(type, o, payloadJson, discountBp),
                null, type,
                type == "order.refund.add" || V2Fact(action, o),
                false,
                SignalRoutes.ClassifyOrder(action, o).Item1
                          == "order.update");
        }

        /// <summary>POS payload → v2 type. null = not a money/status fact:
        /// a terminal= on a refund is cash-desk admin; the quit'n'ran
        /// :error stamp (self_-prefixed, excluded inside ClassifyOrder
        /// too) is AMEND.</summary>
        public static string V2Type(string action, JsonObject payload)
        {
            // A create is always order.create, whatever the payload holds, so ClassifyOrder is
            // never consulted for it.
            if (action == "create") { return "order.create"; }
            return SignalRoutes.ClassifyOrder(action, payload).Item1 switch
            {
                "order.refund.add" => "order.refund.add",
                "order.payment.add" => "order.payment.add",
                "order.status.set" => "order.status.set",
                "order.lines.update" => LinesType(payload),
                "order.update" =>
                    // POS logRefund replies via MERGE (posLog + revision +
                    // {printJobId}) — contract-identical to a terminal=
                    // reply, so the owner's ledger MUST see the money.
                    IsPosLogRefund(payload) ? "order.refund.add"
                                            : "order.status.set",
                _ => null,
            };
        }

        /// <summary>The four savePosOrder line modes the owner port
        /// knows, derived from the payload's SHAPE (POS saveItems sends
        /// full itemChanges, appendItems, items, and only the bare /
        /// delta-less update). Name rules live in the owner port:
        /// lines update/add refuse a changed displayName when sendName is
        /// off, lines remove matches qty-agnostically with
        /// allowNotFound, a bare line update refuses an unknown
        /// itemId.</summary>
        private static string LinesType(JsonObject payload)
        {
            // A full items list always wins, even when itemChanges or appendItems are also
            // present.
            if (payload.ContainsKey("items")) { return "order.lines.update"; }
            var itemChanges = payload["itemChanges"] as JsonArray ?? new JsonArray();
            var changes = itemChanges.OfType<JsonObject>().ToList();
            if (changes.Count == 0)
            {
                // Legacy browser payloads use appendItems (POS v1 still
                // ships them) — keeps the revision-based kind mapping.
                return payload.ContainsKey("appendItems")
                    ? "order.lines.add"
                    : "order.lines.update";
            }
            // An all-delete batch is a removal only when every change carries a JSON true for
            // delete; a string "true" or a missing flag falls through.
            if (changes.All(c =>
                    c["delete"] is JsonValue jv && jv.TryGetValue<bool>(out var d)
                    && d))
            {
                return "order.lines.remove";
            }
            // Every change must name an itemId, and appendItems must be absent; a mixed batch
            // stays a plain update.
            if (changes.All(c => c.ContainsKey("itemId"))
                && !payload.ContainsKey("appendItems"))
            {
                return "order.lines.add";
            }
            return "order.lines.update";
        }

        /// <summary>Idempotent money/status op → is this a RECEIPTED v2
        /// fact (schema 3: non-zero idempotent money carries posPayment;
        /// refunds declare per-refund noReceipt)?</summary>
        public static bool V2Fact(string action, JsonObject payload)
        {
            // A refund counts as a receipted fact whatever posPayment holds, because it declares
            // noReceipt per refund instead.
            if (SignalRoutes.ClassifyOrder(action, payload).Item1
                == "order.refund.add") { return true; }
            if (payload["posPayment"] is not JsonObject pp) { return false; }
            if (pp.ContainsKey("total") || pp.ContainsKey("method")) { return true; }
            // Empty partials or advances arrays do not count; only a non-empty list makes the
            // payment receipted.
            return (pp["partials"] is JsonArray pa && pa.Count > 0)
                || (pp["advances"] is JsonArray aa && aa.Count > 0);
        }

        /// <summary>The per-type v2 body — semantics from POS
        /// FULL_V2_DESIGN §5.4. Money-bearing types carry the doc plus
        /// the amount the owner receipt serializer writes, keyed
        /// to the owner's FINAL schema verdicts: order.create's amountMinor is the
        /// terminal total as a free-total receipt line (writeReceiptDoc
        /// ignores client money); order.payment.add's original doc is the
        /// idempotent request (translated tender→method) and need not
        /// equal the amount; order.refund.add's amountMinor MUST equal the
        /// refund receipt's items sum (noReceipt refunds exempt — total 0
        /// and doc null are legal for them only). The amount minor UNITS
        /// are client-settled for now (convention, not code;
        /// M-32/phase-2 decides doc-derived).</summary>
        public static V2Body BodyOf(string type, JsonObject body, string doc,
            long? discountBp = null)
        {
            // Types without money, such as status or lines updates, get a null amount and carry
            // only the doc.
            long? minor = type switch
            {
                "order.payment.add" => MinorOf((body["posPayment"] as JsonObject)?["total"]),
                "order.create" => MinorOf((body["posPayment"] as JsonObject)?["total"]),
                "order.refund.add" => RefundMinor(body),
                _ => null,
            };
            // One noReceipt refund marks the whole body noReceipt; otherwise the flag is null
            // rather than false, so it is left out instead of being sent as false.
            bool? noRec = type == "order.refund.add"
                && Refunds(body).Any(r =>
                    r["noReceipt"] is JsonValue jv && jv.TryGetValue<bool>(out var b) && b)
                ? true : null;
            return new V2Body(doc, minor, NoReceipt: noRec, DiscountBp: discountBp);
        }

        /// <summary>A POS logRefund reply: the last posLog row is a refund.</summary>
        private static bool IsPosLogRefund(JsonObject body) =>
            JsonText.Str((body["posLog"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().LastOrDefault(), "action") == "refund";

        private static IEnumerable<JsonObject> Refunds(JsonObject body) =>
            (body["refunds"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

        /// <summary>Minor total of a refund op: the explicit
        /// refunds[] list (amountMinor as given, else amount → minor sum —
        /// the serializer writes its own receipt, so this MUST equal that
        /// receipt's items sum) or the logged refund row's amount.</summary>
        private static long? RefundMinor(JsonObject body)
        {
            var list = Refunds(body).ToList();
            if (list.Count > 0)
            {
                long sum = 0;
                foreach (var r in list)
                {
                    // amountMinor is read at scale 0 because it is already in minor units; amount
                    // is major and is scaled by 100. For example, amount "8.5" gives 850.
                    var m = MinorOf(r["amountMinor"], 0)
                            ?? MinorOf(r["amount"]);
                    // One refund with an unreadable amount voids the whole sum, so no partial
                    // total that disagrees with the receipt is ever sent.
                    if (m is null) { return null; }
                    sum += m.Value;
                }
                return sum;
            }
            // With no refunds list, the last posLog row whose action is refund supplies the
            // amount.
            var row = (body["posLog"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>()
                .LastOrDefault(e => JsonText.Str(e, "action") == "refund");
            return row?["amount"] is { } a ? MinorOf(a) : null;
        }

        /// <summary>A JSON amount node → absolute minor units at the
        /// given scale: accepts a JSON number or a string ("10",
        /// "10.00", "8.5") and rounds half-away-from-zero like the shared
        /// normalizeMinor/toMinorUnits.</summary>
        public static long? MinorOf(JsonNode v, int scale = 2)
        {
            if (v is not JsonValue jv) { return null; }
            // String amounts are trimmed and parsed as text, and numbers use their raw JSON text,
            // so decimal precision survives. For example, "10.005" becomes 1001 at scale 2.
            string text = jv.TryGetValue<string>(out var s)
                ? s.Trim()
                : jv.ToJsonString();
            if (!decimal.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var d)) { return null; }
            try
            {
                // Signs are dropped, so a negative amount yields its magnitude. Overflow past the
                // long range returns null rather than throwing.
                return (long)Math.Round(Math.Abs(d)
                      * (decimal)Math.Pow(10d, scale),
                    MidpointRounding.AwayFromZero);
            }
            catch (OverflowException) { return null; }
        }
    }
}

/*
 * Decides whether part of a paid order's payment may be moved from one method to another, and
 * builds the records for an allowed move. The read-side helpers turn raw order JSON into an
 * AdjustOrder: tenders, earlier adjustments, paid day, shift, and refund and marking flags.
 * Evaluate checks that order against settings and country, returns the first refusal it hits, and
 * otherwise returns a verdict. An ok verdict feeds BuildOp, which writes the stored adjustment,
 * and ReceiptMirrorBody, which builds the receipt correction. Balances per method are derived, not
 * stored: original tenders, minus what adjustments moved out, plus what they moved in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.PaymentAdjust;

/// <summary>
/// Post-sale payment adjustment — one slice of one payment converted to
/// another method.  The original payment stays exactly as it was, the
/// payment state gains one adjustment record, and the reported split is
/// the derived (original + Σ adjustments) view.
/// </summary>
public static class PosPaymentAdjust
{
    /// <summary>
    /// Keys and type names for callers; the logic in this class does not reference them.
    /// </summary>
    public const string SettingsKey = "posPaymentAdjust";
    public const string Command = "paymentAdjust";
    public const string ReceiptRowElement = "receiptPaymentAdjust";
    public const string RiskType = "payment_adjust";
    public const string CommandType = "order.payment.adjust";
    public const string OpField = "paymentAdjustOp";

    /// <summary>
    /// Full set of reason codes; settings can narrow it but not add to it, because Normalize drops
    /// unknown codes.
    /// </summary>
    public static readonly IReadOnlyList<string> AllReasons =
        new[] { "cashier_error", "guest_changed_mind", "terminal_mismatch", "other" };
    /// <summary>
    /// CountryOk compares against these after trimming and upper-casing.
    /// </summary>
    public static readonly IReadOnlyList<string> Countries = new[] { "RU", "GE" };
    /// <summary>
    /// These methods can be neither source nor target: Evaluate refuses them and Sources leaves
    /// them out.
    /// </summary>
    public static readonly IReadOnlyList<string> Locked =
        new[] { "giftcard", "debt", "deposit", "loyalty", "corporate", "bnpl" };
    /// <summary>
    /// Targets removes the source method from this list and, for GE, also removes cash.
    /// </summary>
    public static readonly IReadOnlyList<string> TargetMethods =
        new[] { "cash", "card", "other" };
    /// <summary>
    /// Upper bound for windowDays after clamping; the lower bound of 0 allows only same-day
    /// adjustments.
    /// </summary>
    public const int MaxWindow = 14;
    /// <summary>
    /// BuildOp cuts the trimmed free-text reason to this many characters.
    /// </summary>
    public const int ReasonMax = 200;

    /// <summary>
    /// Rounds to cents with halves away from zero, e.g. 0.125 becomes 0.13 and -0.125 becomes
    /// -0.13.
    /// </summary>
    private static double R2(double v) => Math.Round(v * 100d, MidpointRounding.AwayFromZero) / 100d;

    public static PosPaymentAdjustSettings Normalize(JsonNode? raw)
    {
        // Anything other than a JSON object gives a default-constructed settings object.
        if (raw is not JsonObject o) return new();
        // Keeps only string entries that are known codes, deduplicated; an empty or missing result
        // falls back to all reasons, so settings cannot switch every reason off.
        var reasons = o["reasons"] is JsonArray arr
            ? arr.Select(x => x is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null)
                 .Where(s => s is not null && AllReasons.Contains(s)).Select(s => s!).Distinct().ToList()
            : new List<string>();
        // windowDays defaults to 1 when absent or not a number; 2.5 rounds to 3 and 20 clamps to
        // 14.
        var wd = 1;
        if (o["windowDays"] is JsonValue wdv && wdv.GetValueKind() == JsonValueKind.Number) {
            var n = Num(wdv);
            if (double.IsFinite(n)) wd = (int)Math.Round(n, MidpointRounding.AwayFromZero);
        }
        // PinAlways is true unless pin is exactly the string withoutRight.
        return new PosPaymentAdjustSettings {
            Enabled = Bool(o["enabled"]),
            WindowDays = Math.Clamp(wd, 0, MaxWindow),
            PinAlways = !(o["pin"] is JsonValue pv && pv.TryGetValue<string>(out var pin) && pin == "withoutRight"),
            AllowManualCardToCash = Bool(o["allowManualCardToCash"]),
            Reasons = reasons.Count > 0 ? reasons : AllReasons,
        };
    }

    /// <summary>
    /// Only a JSON true counts; the string "true" or a missing node gives false.
    /// </summary>
    private static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Null is treated as empty, which is not in the list, so a missing country fails.
    /// </summary>
    public static bool CountryOk(string? country)
        => Countries.Contains((country ?? "").Trim().ToUpperInvariant());

    public static bool Visible(PosPaymentAdjustSettings s, string? country)
        => s.Enabled && CountryOk(country);

    /// <summary>Without an explicit canAdjustPayment the right defaults to
    /// canApprove.  An explicit false suppresses it.</summary>
    public static bool Right(bool? canAdjustPayment, bool canApprove)
        => canAdjustPayment ?? canApprove;

    // --- ledger -----------------------------------------------------------

    public static int DaysBetween(string a, string b)
        => DateOnly.TryParseExact(a, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var da) &&
           DateOnly.TryParseExact(b, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var db)
            ? db.DayNumber - da.DayNumber : int.MaxValue;

    /// <summary>
    /// Remaining amount of one method, rounded. Example: card 50 with an earlier card→cash 20
    /// leaves card 30 and cash 20, even though cash had no tender.
    /// </summary>
    public static double Left(IReadOnlyList<AdjustTender> tenders,
                              IReadOnlyList<AdjustRecord>? prev, string method)
    {
        // Null prior adjustments count as none.
        var adj = prev ?? Array.Empty<AdjustRecord>();
        return R2(tenders.Where(t => t.Method == method).Sum(t => t.Amount)
                  - adj.Where(a => a.FromMethod == method).Sum(a => a.FromAmount)
                  + adj.Where(a => a.ToMethod == method).Sum(a => a.ToAmount));
    }

    /// <summary>
    /// Applies the same arithmetic as Left to every method at once.
    /// </summary>
    public static IReadOnlyList<AdjustTender> TendersAfter(
        IReadOnlyList<AdjustTender> tenders, IEnumerable<AdjustRecord> all)
    {
        // Ordinal keys, so method names must match exactly.
        var b = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var t in tenders) b[t.Method] = b.GetValueOrDefault(t.Method) + t.Amount;
        foreach (var r in all) {
            b[r.FromMethod] = b.GetValueOrDefault(r.FromMethod) - r.FromAmount;
            b[r.ToMethod] = b.GetValueOrDefault(r.ToMethod) + r.ToAmount;
        }
        // Drops methods at zero or below and sorts by name for a stable order; card 50 moved fully
        // to cash yields only cash 50.
        return b.Where(kv => kv.Value > 0.000000001).OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => new AdjustTender(kv.Key, R2(kv.Value)))
                .ToList();
    }

    /// <summary>
    /// The amount must be finite, positive and already in whole cents: 10.25 passes, 10.255 fails
    /// because rounding changes it.
    /// </summary>
    private static bool AmountValid(double v)
        => double.IsFinite(v) && v > 0 && Math.Abs(R2(v) - v) < 1e-9;

    public static string? Precheck(AdjustGiven given, AdjustInput input)
    {
        // Supplies an approver that can approve, so the PIN step never refuses and only the other
        // rules decide.
        var r = Evaluate(given, input with { Approver = new("·", true) });
        return r.Ok ? null : r.Refusal;
    }

    /// <summary>
    /// The checks run in a fixed order and the first failure is returned, so the reported reason
    /// depends on that order. The fiscal plan, shift placement and resulting split are built only
    /// after every check passes.
    /// </summary>
    public static AdjustVerdict Evaluate(AdjustGiven given, AdjustInput input)
    {
        // Raw settings are normalized on each call.
        var st = Normalize(given.Settings);
        if (!st.Enabled) return AdjustVerdict.Refused(Refusals.FeatureOff);
        var country = (given.Country ?? "").Trim().ToUpperInvariant();
        if (!CountryOk(country)) return AdjustVerdict.Refused(Refusals.FeatureCountry);
        if (!given.Online) return AdjustVerdict.Refused(Refusals.Offline);
        var code = input.ReasonCode;
        if (string.IsNullOrEmpty(code) || !st.Reasons.Contains(code))
            return AdjustVerdict.Refused(Refusals.Reason);
        // Only the other code needs free text.
        if (code == "other" && string.IsNullOrWhiteSpace(input.Reason))
            return AdjustVerdict.Refused(Refusals.Reason);
        if (input.From == input.To) return AdjustVerdict.Refused(Refusals.SameMethod);
        if (Locked.Contains(input.From) || Locked.Contains(input.To))
            return AdjustVerdict.Refused(Refusals.TenderLocked);

        var o = given.Order;
        if (o.Refunded) return AdjustVerdict.Refused(Refusals.Refunded);
        // Unparseable dates give int.MaxValue days, which exceeds any window up to 14.
        if (DaysBetween(o.PaidDate, given.Today) > st.WindowDays)
            return AdjustVerdict.Refused(Refusals.Window);
        // Compared with what the source method still holds after earlier adjustments, with 1e-9
        // slack: card with 30 left allows 30.00 but not 30.01.
        var avail = Left(o.Tenders, o.Adjustments, input.From);
        if (!AmountValid(input.Amount) || input.Amount > avail + 1e-9)
            return AdjustVerdict.Refused(Refusals.Amount);

        // Looks only at the first tender of that method. A card tender that has a terminal
        // transaction id is refused here.
        var fromTender = o.Tenders.FirstOrDefault(t => t.Method == input.From);
        if (input.From == "card" && !string.IsNullOrEmpty(fromTender?.TransactionId))
            return AdjustVerdict.Refused(Refusals.IntegratedCard);
        // Card to cash needs both the setting and the caller's flag that the terminal payment was
        // voided.
        if (input.From == "card" && input.To == "cash" &&
            (!st.AllowManualCardToCash || !input.TerminalVoided))
            return AdjustVerdict.Refused(Refusals.ManualCardToCash);

        var fiscalMode = "none";
        IReadOnlyList<AdjustFiscalDoc> fiscalDocs = Array.Empty<AdjustFiscalDoc>();
        // GE refuses any move that touches cash, matching the cash-free list from Targets.
        if (country == "GE" && (input.From == "cash" || input.To == "cash"))
            return AdjustVerdict.Refused(Refusals.CashLeg);

        if (country == "RU") {
            // A missing KKT object counts as shift closed and no correction items, so it is
            // refused. On success, two documents for the same amount carry the original paid date
            // and fp: one against the source method, one for the target.
            var kkt = given.Kkt ?? new AdjustKkt(null, false, false);
            if (kkt.Ffd == "1.05") return AdjustVerdict.Refused(Refusals.FfdUnconfirmed);
            if (o.HasMarked) return AdjustVerdict.Refused(Refusals.Marked);
            if (!kkt.ShiftOpen) return AdjustVerdict.Refused(Refusals.KktShiftClosed);
            if (!kkt.CorrectionItems) return AdjustVerdict.Refused(Refusals.NoCorrection);
            fiscalMode = "correctionPair";
            fiscalDocs = new[] {
                new AdjustFiscalDoc("correction_refund_income", input.From, input.Amount, o.PaidDate, o.Fp),
                new AdjustFiscalDoc("correction_income", input.To, input.Amount, o.PaidDate, o.Fp),
            };
        }

        var opr = given.Operator;
        // A PIN is needed unless the operator has CanAdjustPayment true and settings do not force
        // it; a null operator always needs one.
        var needsPin = opr is not { CanAdjustPayment: true } || st.PinAlways;
        string? approvedBy = null;
        if (needsPin) {
            var ap = input.Approver;
            // With no approver, the verdict carries the result needsPin rather than a plain
            // refusal.
            if (ap is null) return new AdjustVerdict {
                Result = "needsPin", Refusal = Refusals.PinRequired,
            };
            if (!ap.CanApprove) return AdjustVerdict.Refused(Refusals.Denied);
            approvedBy = ap.Sub;
        }

        // The same amount leaves and enters, so the order total is unchanged.
        var rec = new AdjustRecord(input.From, input.Amount, input.To, input.Amount);
        // If the order was paid in the current shift, the change stays in that shift. Otherwise it
        // goes to the current shift with deltas, e.g. card→cash 20 gives card −20 and cash +20.
        AdjustShift shift = o.ShiftOpen
            ? new AdjustShift("original", o.ShiftId)
            : new AdjustShift("current", given.CurrentShiftId,
                new Dictionary<string, double>() {
                    [input.From] = -input.Amount,
                    [input.To] = input.Amount,
                });
        // TendersAfter includes the new record, so the split shown is the one after storing.
        return new AdjustVerdict {
            Result = "ok", FromMethod = input.From, ToMethod = input.To,
            Amount = input.Amount, ReasonCode = code,
            By = given.Operator?.Sub, ApprovedBy = approvedBy,
            ShiftId = given.CurrentShiftId, OrigShiftId = o.ShiftId,
            FiscalMode = fiscalMode,
            TendersAfter = TendersAfter(o.Tenders, o.Adjustments.Concat(new[] { rec })),
            Fiscal = fiscalDocs, Shift = shift,
        };
    }

    // --- read-side from the raw order --------------------------------------

    private static string Method(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim().ToLowerInvariant() : "";
    /// <summary>
    /// Reads a JSON number or a numeric string in invariant culture; anything else is NaN, which
    /// fails every later &gt; 0 check.
    /// </summary>
    private static double Num(JsonNode? n)
        => n is JsonValue v &&
           ((v.GetValueKind() == JsonValueKind.Number &&
               double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) ||
            (v.TryGetValue<string>(out var s) &&
               double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)))
            ? d : double.NaN;
    /// <summary>
    /// Empty strings become null so that ?? fallbacks apply.
    /// </summary>
    private static string? Str(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    /// <summary>
    /// Uses the payments array when it has entries, otherwise the single method and total; entries
    /// without a method or a positive amount are skipped.
    /// </summary>
    public static IReadOnlyList<AdjustTender> TendersOf(JsonObject? pp)
    {
        if (pp is null) return Array.Empty<AdjustTender>();
        // A root transaction id is attached to card tenders that lack their own, which makes
        // Evaluate refuse them as integrated.
        var txRoot = Str((pp["terminal"] as JsonObject)?["transactionId"]) ?? Str(pp["transactionId"]);
        if (pp["payments"] is JsonArray arr && arr.Count > 0) {
            var outV = new List<AdjustTender>();
            foreach (var f in arr.OfType<JsonObject>()) {
                // mode wins over method when it is non-empty.
                var method = Method(f["mode"]) is { Length: > 0 } mm ? mm : Method(f["method"]);
                var amt = Num(f["amount"]);
                if (method.Length == 0 || !(amt > 0)) continue;
                var tx = Str((f["terminal"] as JsonObject)?["transactionId"]) ??
                         (method == "card" ? txRoot : null);
                outV.Add(new AdjustTender(method, R2(amt), tx));
            }
            return outV;
        }
        var single = Method(pp["method"]);
        var total = Num(pp["total"]);
        return single.Length == 0 || !(total > 0) ? Array.Empty<AdjustTender>()
            : (IReadOnlyList<AdjustTender>)new[] {
                new AdjustTender(single, R2(total), single == "card" ? txRoot : null),
            };
    }

    /// <summary>
    /// Legs lacking either method or a positive from amount are dropped, and a non-numeric to
    /// amount becomes 0.
    /// </summary>
    public static IReadOnlyList<AdjustRecord> RecordsOf(JsonObject? pp)
    {
        if (pp?["adjustments"] is not JsonArray a) return Array.Empty<AdjustRecord>();
        var outV = new List<AdjustRecord>();
        foreach (var leg in a.OfType<JsonObject>()) {
            var from = Method((leg["from"] as JsonObject)?["method"]);
            var to = Method((leg["to"] as JsonObject)?["method"]);
            var fromAmt = Num((leg["from"] as JsonObject)?["amount"]);
            var toAmt = Num((leg["to"] as JsonObject)?["amount"]);
            if (from.Length == 0 || to.Length == 0 || !(fromAmt > 0)) continue;
            outV.Add(new AdjustRecord(from, fromAmt, to, double.IsFinite(toAmt) ? toAmt : 0,
                Str(leg["id"]), Str(leg["opId"])));
        }
        return outV;
    }

    public static AdjustOrder OrderOf(JsonObject order, string? currentShiftId,
                                      Func<string, string> dayOf)
    {
        var pp = order["posPayment"] as JsonObject;
        // dayOf must turn this into the yyyy-MM-dd day that DaysBetween parses; it is called with
        // null when no paidAt exists.
        var paidAt = Str(pp?["paidAt"]) ?? Str(order["paidAt"]);
        var shiftId = Str(pp?["shiftId"]);
        var payStatus = Method(order["paymentStatus"]);
        // ShiftOpen is false when the shift id is missing. Any listed refund or refunded status
        // sets Refunded, and any item with a marking code sets HasMarked.
        return new AdjustOrder {
            PaidDate = dayOf(paidAt),
            ShiftId = shiftId, ShiftOpen = shiftId is not null && shiftId == currentShiftId,
            Tenders = TendersOf(pp),
            Adjustments = RecordsOf(pp),
            Fp = Str(pp?["fp"]) ?? Str(pp?["fiscalNumber"]),
            Refunded = payStatus == "refunded" || payStatus == "partially_refunded" ||
                (order["refunds"] is JsonArray ra && ra.Count > 0),
            HasMarked = order["items"] is JsonArray items &&
                items.OfType<JsonObject>().Any(it => Str(it["markingCode"]) is not null),
        };
    }

    /// <summary>Adjustable source methods for <c>from</c>: method-level
    /// remainder > 0.004 (the ¢ tolerance), locked tenders excluded, Georgia
    /// sorts cash last.</summary>
    public static IReadOnlyList<string> Sources(AdjustOrder o, string? country)
    {
        // Includes methods reached only through earlier adjustments, so money moved into cash can
        // move again. Card 50 moved fully to cash drops card and keeps cash 50.
        var methods = o.Tenders.Select(t => t.Method)
            .Concat(o.Adjustments.Select(a => a.ToMethod)).Distinct()
            .Where(m => !Locked.Contains(m) && Left(o.Tenders, o.Adjustments, m) > 0.004)
            .ToList();
        // OrderBy is stable, so other methods keep their order and cash moves to the end.
        if ((country ?? "").Trim().ToUpperInvariant() == "GE")
            methods = methods.OrderBy(m => m == "cash" ? 1 : 0).ToList();
        return methods;
    }

    public static IReadOnlyList<string> Targets(string from, string? country)
    {
        var outV = new List<string>();
        outV.AddRange(TargetMethods.Where(m =>
            m != from && !((country ?? "").Trim().ToUpperInvariant() == "GE" && m == "cash")));
        return outV;
    }

    /// <summary>
    /// A comma becomes the decimal point, so "12,50" is 12.5; "1,234.5" turns into "1.234.5" and
    /// gives NaN.
    /// </summary>
    public static double ParseAmount(string? text) =>
        double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var v) ? v : double.NaN;

    /// <summary>
    /// Detects a repeat of the same op by its stored opId.
    /// </summary>
    public static bool Applied(JsonObject order, string opId) =>
        RecordsOf(order?["posPayment"] as JsonObject)
            .Any(r => string.Equals(r.OpId, opId, StringComparison.Ordinal));

    public static (bool state, bool refunded) PaidStateOf(JsonObject order)
    {
        var payStatus = Method(order?["paymentStatus"]);
        var mainStatus = Method(order?["status"]);
        var refunded = payStatus == "refunded" || payStatus == "partially_refunded"
            || (order?["refunds"] is JsonArray ra && ra.Count > 0);
        // Payment status, main status, any refund or a non-empty posPayment each count as paid, so
        // refunded implies paid.
        var paid = payStatus == "paid" || refunded || mainStatus == "paid" || mainStatus == "completed"
            || order?["posPayment"] is JsonObject pp && pp.Count > 0;
        return (paid, refunded);
    }

    // --- wire -------------------------------------------------------------

    public static JsonObject BuildOp(string opId, AdjustVerdict ok, string? reason, string countIn,
        bool terminalVoided = false, IReadOnlyList<JsonObject>? fiscalDocs = null)
    {
        if (!ok.Ok) throw new InvalidOperationException("verdict is not ok");
        var to = new JsonObject { ["method"] = ok.ToMethod, ["amount"] = ok.Amount };
        // A leg touching card is marked as manually entered.
        if (ok.FromMethod == "card" || ok.ToMethod == "card")
            to["terminal"] = "manual";
        if (terminalVoided)
            to["terminalVoided"] = true;
        var rec = new JsonObject {
            ["opId"] = opId, ["kind"] = "tender",
            ["from"] = new JsonObject { ["method"] = ok.FromMethod, ["amount"] = ok.Amount },
            ["to"] = to,
            ["reasonCode"] = ok.ReasonCode,
        };
        var trimmed = (reason ?? "").Trim();
        if (trimmed.Length > 0) rec["reason"] = trimmed[..Math.Min(trimmed.Length, ReasonMax)];
        if (!string.IsNullOrEmpty(ok.ApprovedBy)) rec["approvedBy"] = ok.ApprovedBy;
        if (!string.IsNullOrEmpty(ok.By)) rec["by"] = ok.By;
        if (!string.IsNullOrEmpty(ok.ShiftId)) rec["shiftId"] = ok.ShiftId;
        rec["countIn"] = countIn;
        // Docs are deep-cloned because a JsonNode can have only one parent; without docs, the
        // correction pair gets an empty array.
        rec["fiscal"] = ok.FiscalMode == "correctionPair"
            ? new JsonObject {
                ["mode"] = "correctionPair", ["state"] = "done",
                ["docs"] = new JsonArray(
                    (fiscalDocs ?? Array.Empty<JsonObject>())
                    .Select(d => d.DeepClone()).ToArray()),
            }
            : new JsonObject { ["mode"] = "none", ["state"] = "done" };
        return rec;
    }

    /// <summary>Stored shares + adjustments folded into the current tender
    /// mix (amounts below 0.005 dropped).</summary>
    public static IReadOnlyList<AdjustTender> ReceiptTendersNow(Receipt r)
    {
        // Several payments keep their shares; otherwise the whole total goes to the single
        // payment's mode, or to PayMethod when there is none.
        var shares = r.Payments.Count > 1
            ? r.Payments.Select(p => (mode: p.Mode, amount: p.Amount)).ToList()
            : new List<(string mode, double amount)> {
                (r.Payments.Count == 1 ? r.Payments[0].Mode : r.PayMethod, r.Total),
            };
        // Only sale receipts apply adjustments.
        var recs = r.Type == "sale" ? r.PaymentAdjustments : Array.Empty<ReceiptPaymentAdjustment>();
        foreach (var a in recs) {
            if (!(a.Amount > 0)) continue;
            Add(a.From, -a.Amount); Add(a.To, a.Amount);
        }
        void Add(string m, double d)
        {
            // A new method is appended: card 50 with card→cash 20 becomes card 30 plus cash 20.
            var i = shares.FindIndex(t => t.mode == m);
            if (i >= 0) shares[i] = (m, R2(shares[i].amount + d));
            else shares.Add((m, R2(d)));
        }
        // Rows whose size is under half a cent are dropped, including zero after a full move.
        return shares.Where(t => Math.Abs(t.amount) >= 0.005)
                     .Select(t => new AdjustTender(t.mode, t.amount)).ToList();
    }

    public static JsonObject ReceiptMirrorBody(string locationId, string opId, string receiptId, AdjustVerdict ok)
    {
        var body = new JsonObject {
            ["action"] = "correction", ["opId"] = opId, ["locationId"] = locationId,
            ["correctionKind"] = "tender", ["originalReceiptId"] = receiptId,
            ["fromMethod"] = ok.FromMethod, ["payMethod"] = ok.ToMethod,
            ["amount"] = ok.Amount, ["reason"] = ok.ReasonCode ?? "other",
        };
        // Shift ids starting with local- are left out of the body.
        if (!string.IsNullOrEmpty(ok.ShiftId) && !ok.ShiftId.StartsWith("local-", StringComparison.Ordinal))
            body["shiftId"] = ok.ShiftId;
        return body;
    }

    /// <summary>
    /// Codes placed in AdjustVerdict.Refusal; PinRequired arrives with the needsPin result.
    /// </summary>
    public static class Refusals
    {
        public const string FeatureOff = "feature.off";
        public const string FeatureCountry = "feature.country";
        public const string PinRequired = "auth.pin_required";
        public const string Denied = "auth.denied";
        public const string Reason = "reason.required";
        public const string Window = "adjust.window";
        public const string SameMethod = "adjust.same_method";
        public const string Amount = "adjust.amount";
        public const string TenderLocked = "adjust.tender_locked";
        public const string IntegratedCard = "adjust.integrated_card";
        public const string ManualCardToCash = "adjust.manual_card_to_cash";
        public const string Refunded = "adjust.refunded";
        public const string CashLeg = "adjust.cash_leg_unconfirmed";
        public const string KktShiftClosed = "adjust.kkt_shift_closed";
        public const string NoCorrection = "adjust.no_correction";
        public const string FfdUnconfirmed = "adjust.ffd_unconfirmed";
        public const string Marked = "adjust.marked";
        public const string Offline = "adjust.offline";
    }
}

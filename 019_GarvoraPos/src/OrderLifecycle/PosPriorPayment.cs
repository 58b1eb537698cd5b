using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.OrderLifecycle;

// Mirror of web/lib/pos-workflow.mjs priorPaymentDecision (+ make.mjs priorTenders / priorTipsByTender).

public static class PosPriorPayment
{
    public sealed record Tender(string Method, double AmountMinor);

    // Payment shapes a prior part cannot represent: any of these blocks the part instead of
    // falling back to a lossy write (invented line, dropped discount).
    private static readonly string[] ComplexKeys =
        { "debtMinor", "giftCardMinor", "reservationDepositMinor", "payerContract", "advances", "corporate" };

    private static readonly string[] ComplexMethods = { "debt", "giftcard", "corporate", "payer-contract" };

    public static PriorPaymentDecision Decide(
        JsonObject? posPayment,
        string? paymentStatus,
        IReadOnlyList<JsonObject> partials,
        IReadOnlyList<PriorLine> lines,
        double packagingMinor = 0,
        string? status = null)
    {
        if (posPayment is null) return new PriorPaymentDecision.None();
        // A cancelled order never yields a part.
        if (string.Equals((status ?? "").ToLowerInvariant(), "cancelled", StringComparison.Ordinal))
            return new PriorPaymentDecision.None();
        if (string.Equals((paymentStatus ?? "").ToLowerInvariant(), "refunded", StringComparison.Ordinal))
            return new PriorPaymentDecision.None();
        var total = Num(posPayment["total"]);
        var paidAt = Str(posPayment["paidAt"]) is { } a ? a : "";
        // A missing or unparseable total is NaN, and NaN > 0 is false, so it is rejected here
        // along with zero and negative totals.
        if (!(total > 0) || paidAt.Length == 0) return new PriorPaymentDecision.None();
        // Example: a paidAt that parses yields "prior_" plus its epoch milliseconds, so any
        // spelling of the same instant gives the same id.
        var id = "prior_" + PaidAtKey(paidAt);
        partials ??= Array.Empty<JsonObject>();
        // The id comes only from paidAt, so a second call for the same payment finds its own
        // earlier part here and adds nothing; repeated calls book the payment once.
        if (partials.Any(p => Str(p["id"]) == id)) return new PriorPaymentDecision.None();
        var complexKey = ComplexKeys.FirstOrDefault(k => Truthy(posPayment[k]));
        var method = Str(posPayment["method"]) ?? "";
        if (complexKey is not null || ComplexMethods.Contains(method))
            return new PriorPaymentDecision.Blocked(complexKey ?? method);
        // Tip counted from the ROUNDED minor so the receipt part's amountMinor matches what the
        // ledger/cash-line/unified-receipt computed (which all round first).
        var tipIn = Math.Max(0, JsRound(Or0(Num(posPayment["tip"])) * 100));
        var coveredMinor = partials.Sum(p => Or0(Num(p["amountMinor"])));
        var coveredTip = partials.Sum(TipInOf);
        // Tip/amount halves judged from the ROUNDED totals — total may carry fractional units,
        // and a fractional-vs-integer mismatch would mint a spurious half.
        var totalMinor = JsRound(total * 100) - coveredMinor;
        // The tip not yet covered by earlier parts, capped by the remaining headroom.
        var tipInPart = Math.Min(Math.Max(0, tipIn - coveredTip), Math.Max(0, totalMinor));
        // Example: total 25.50 gives 2550 minor, and earlier parts cover 1000, leaving 1550; a
        // 3.00 tip gives 300, so 1250 remains and a part is made. If only tip remained, no part is
        // made.
        if (totalMinor - tipInPart <= 0) return new PriorPaymentDecision.None();
        var covered = PaidQtyInReceiptParts(partials);
        // Remaining qty is rounded to three decimals, so 2 - 0.3333 gives 1.667; fully covered
        // lines drop out.
        var rowRefs = lines
            .Select(l => (l.LineId, Qty: JsRound((Or0(l.Quantity) - covered.GetValueOrDefault(l.LineId)) * 1000) / 1000))
            .Where(r => r.Qty > 1e-9)
            .ToList();
        var shiftId = Str(posPayment["shiftId"]);
        var shiftIdOrRoot = shiftId is { Length: > 0 } ? shiftId : "";
        // The recorded multi-method split is used only when no earlier part exists; otherwise the
        // remainder goes to a single tender.
        var tenders = PriorTenders(posPayment, method, totalMinor, partials.Count == 0);
        // The real KKM receipt carries the order's packaging as its own line, so the whole-order
        // part must book those minor too or the cash desk under-receives the printed sum.
        // Only what earlier parts have not booked yet is carried here.
        var orderPkgOverDesk = Math.Max(0, JsRound(Or0(packagingMinor)) - partials.Sum(p => Math.Max(0, JsRound(Or0(Num(p["packagingMinor"]))))));
        // The per-tender split places exactly the tip headroom of this part (tipInPart).
        var prevTips = PriorTipsByTender(tenders, tipInPart, partials.Count == 0 ? PriorRowTips(posPayment) : null);
        var parts = new List<JsonObject>(tenders.Count);
        for (var k = 0; k < tenders.Count; k++)
        {
            var t = tenders[k];
            var body = new JsonObject
            {
                ["id"] = k == 0 ? id : $"{id}_{k + 1}",
                ["amountMinor"] = N(t.AmountMinor),
                ["method"] = t.Method,
                ["mode"] = "items",
                ["paidAt"] = paidAt,
            };
            // Item refs go only on the first tender part, because PaidQtyInReceiptParts sums refs
            // across all parts and repeating them would count quantities twice.
            if (k == 0 && rowRefs.Count > 0)
                body["itemRefs"] = new JsonArray(
                    rowRefs.Select<(string LineId, double Qty), JsonNode>(r =>
                        new JsonObject { ["lineId"] = r.LineId, ["qty"] = N(r.Qty) }).ToArray());
            if (prevTips[k] > 0) body["tipIncludedMinor"] = N(prevTips[k]);
            if (shiftIdOrRoot.Length > 0) body["shiftId"] = shiftIdOrRoot;
            // packagingMinor only on the carrier part (mirror of make.mjs partials[0]).
            if (Or0(packagingMinor) > 0) body["packagingMinor"] = N(k == 0 ? Math.Min(orderPkgOverDesk, t.AmountMinor) : 0.0);
            parts.Add(body);
        }
        return new PriorPaymentDecision.Part(parts);
    }

    /// <summary>Register-derived receipt part predicate: a cash/card/other part whose id is a
    /// p_ or prior_ id, or an online part flagged as its own receipt.</summary>
    public static bool IsRegisterReceiptPart(JsonObject p)
    {
        // A part without a string id is never a register receipt part.
        if (p is null || Str(p["id"]) is not { } id) return false;
        var method = Str(p["method"]);
        if (method == "online" && p["ownReceipt"] is JsonValue jv0 && jv0.TryGetValue<bool>(out var b0) && b0) return true;
        return (method is "cash" or "card" or "other")
               && (id.StartsWith("p_", StringComparison.Ordinal) || id.StartsWith("prior_", StringComparison.Ordinal));
    }

    /// <summary>Per-order-line qty already carried by register receipt parts.</summary>
    public static Dictionary<string, double> PaidQtyInReceiptParts(IReadOnlyList<JsonObject> partials)
    {
        var byLine = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var p in partials)
        {
            if (!IsRegisterReceiptPart(p)) continue;
            // A part without itemRefs adds nothing.
            foreach (var r in (p["itemRefs"] as JsonArray ?? []).OfType<JsonObject>())
            {
                if (Str(r["lineId"]) is not { } lid) continue;
                byLine[lid] = byLine.GetValueOrDefault(lid) + Or0(Num(r["qty"]));
            }
        }
        return byLine;
    }

    /// <summary>make.mjs priorTipsByTender: split the prior head's tip across its tender
    /// parts by the RECORDED per-method tips first, then the remainder card first, then the
    /// other tenders in order. rowTips == null → only the card-first split.</summary>
    public static double[] PriorTipsByTender(
        IReadOnlyList<Tender> tenders, double tipMinor, IReadOnlyDictionary<string, double>? rowTips)
    {
        var tips = new double[tenders.Count];
        var tipLeft = Math.Max(0, JsRound(tipMinor));
        if (rowTips is not null)
            for (var k = 0; k < tenders.Count; k++)
            {
                // A recorded tip goes to its own method, but never more than that tender's amount
                // or the tip still unplaced.
                var share = Math.Max(0, Math.Min(Math.Min(rowTips.GetValueOrDefault(tenders[k].Method), tenders[k].AmountMinor), tipLeft));
                tips[k] = share;
                tipLeft -= share;
            }
        var card = -1;
        for (var k = 0; k < tenders.Count; k++)
            if (tenders[k].Method == "card") { card = k; break; }
        // Example with no recorded tips: cash 1000, card 500 and a 700 tip give card 500 first,
        // then cash 200.
        foreach (var k in (card >= 0 ? new[] { card } : Array.Empty<int>()).Concat(Enumerable.Range(0, tenders.Count).Where(i => i != card)))
        {
            if (tipLeft <= 0) break;
            var share = Math.Max(0, Math.Min(tenders[k].AmountMinor - tips[k], tipLeft));
            tips[k] += share;
            tipLeft -= share;
        }
        return tips;
    }

    /// <summary>The prior's recorded per-method tips in minor units; null when it records none.</summary>
    public static IReadOnlyDictionary<string, double>? PriorRowTips(JsonObject pp)
    {
        var rows = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var pm in pp["payments"] as JsonArray ?? [])
            if (pm is JsonObject row)
            {
                var tip = JsRound(Or0(Num(row["tip"])) * 100);
                if (tip <= 0) continue;
                // Rows carry `mode`; `method` is the fallback.
                var method = NormMethod(row["mode"] ?? row["method"]);
                rows[method] = rows.GetValueOrDefault(method) + tip;
            }
        return rows.Count > 0 ? rows : null;
    }

    public static IReadOnlyList<Tender> PriorTenders(JsonObject pp, string method, double amountMinor, bool whole)
    {
        var payments = new List<JsonNode?>(pp["payments"] as JsonArray ?? []);
        // Recorded recipe wins only on EXACT agreement of the whole receipt: more than one
        // method and the amounts (tip excluded) summing to the part's amount.
        if (whole && payments.Count > 1)
        {
            var combos = new List<(string Method, double Amount)>();
            foreach (var pm in payments)
            {
                // Unknown or missing modes merge into a single "other" entry.
                var m = NormMethod(pm?["mode"] ?? pm?["method"]);
                var amt = JsRound(Or0(Num(pm?["amount"])) * 100);
                if (amt <= 0) continue;
                var i = combos.FindIndex(x => x.Method == m);
                if (i >= 0) combos[i] = (m, combos[i].Amount + amt);
                else combos.Add((m, amt));
            }
            var sum = combos.Sum(x => x.Amount);
            // The recipe is taken only when the merged non-zero amounts equal the part's amount
            // exactly; any gap falls back to one tender.
            if (combos.Count > 1 && sum == amountMinor)
                return [.. combos.Select(x => new Tender(x.Method, x.Amount))];
        }
        return [new Tender(NormMethodText(method), amountMinor)];
    }

    // ── helpers ─────────────────────────────────────────────────────────────────────────────

    private static double TipInOf(JsonObject p) => Math.Max(0, JsRound(Or0(Num(p["tipIncludedMinor"]))));

    private static string NormMethod(JsonNode? m) => NormMethodText(Str(m));

    /// <summary>
    /// Any method but cash or card, including none, is booked as "other".
    /// </summary>
    private static string NormMethodText(string? m) => m is "cash" or "card" ? m : "other";

    // TS parity — make.mjs toMillis: a parseable timestamp's epoch millis as a decimal string;
    // otherwise the digits of the string (non-parseable).
    internal static string PaidAtKey(string paidAt)
    {
        if (DateTimeOffset.TryParse(paidAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                out var dto))
        {
            var ms = dto.ToUnixTimeMilliseconds();
            // An instant of exactly epoch zero is treated like an unparseable string.
            if (ms != 0) return ms.ToString(CultureInfo.InvariantCulture);
        }
        // Example: "a1b2" gives "12"; a string with no digits gives an empty key and the id
        // "prior_".
        return new string(paidAt.Where(char.IsAsciiDigit).ToArray());
    }

    // TS Number(v): numeric values only; strings Number()-parse; booleans 1/0; null 0.
    internal static double Num(JsonNode? v)
    {
        // A missing key, object or array gives NaN, which Or0 turns into 0.
        if (v is not JsonValue jv) return double.NaN;
        return jv.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.Number =>
                double.TryParse(jv.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN,
            System.Text.Json.JsonValueKind.True => 1,
            System.Text.Json.JsonValueKind.False => 0,
            System.Text.Json.JsonValueKind.Null => 0,
            System.Text.Json.JsonValueKind.String =>
                ((Func<double>)(() =>
                {
                    var s = jv.GetValue<string>().Trim();
                    if (s.Length == 0) return 0.0;
                    return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d2) ? d2 : double.NaN;
                }))(),
            _ => double.NaN,
        };
    }

    private static double Or0(double v) => double.IsNaN(v) ? 0 : v;

    /// <summary>
    /// Halves round up toward positive infinity (2.5 gives 3, -2.5 gives -2), unlike Math.Round's
    /// default to-even, which gives 2 for 2.5.
    /// </summary>
    internal static double JsRound(double v) => double.IsNaN(v) || double.IsInfinity(v) ? v : Math.Floor(v + 0.5);

    /// <summary>
    /// Zero or negative amounts, empty strings and empty arrays do not count as set, so they do not
    /// block the part.
    /// </summary>
    private static bool Truthy(JsonNode? v) => v switch
    {
        null => false,
        JsonArray a => a.Count > 0,
        JsonObject => true,
        JsonValue jv => jv.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.String => jv.GetValue<string>().Length > 0,
            System.Text.Json.JsonValueKind.Number => Num(jv) > 0,
            _ => false,
        },
        _ => true,
    };

    private static string? Str(JsonNode? v) => v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;

    // TS parity: whole money values serialize as integers (N() in make.mjs), within the range
    // a double holds exactly.
    private static JsonNode N(double v) => v == Math.Floor(v) && Math.Abs(v) < 9e15
        ? JsonValue.Create((long)v)!
        : JsonValue.Create(v)!;
}

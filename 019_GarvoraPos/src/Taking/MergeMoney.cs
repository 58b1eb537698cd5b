using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Taking;

/// <summary>
/// The money for a two-order merge, computed at the moment of confirm. The plan recomputes the
/// check discount from the combined subtotal so the merged order owns ONE uniform discount, sums
/// the coupon discounts, combines the guests, and recomputes the (single) service charge from the
/// combined discounted base. The rules are read back off the two orders' own snapshots.
/// </summary>
public static class MergeMoney
{
    /// <summary>ISO-4217 currencies with no minor unit.</summary>
    public static readonly IReadOnlySet<string> ZeroDecimal = new HashSet<string>(StringComparer.Ordinal)
    {
        "JPY", "KRW", "VND", "CLP", "ISK", "HUF", "TWD", "UGX", "XAF", "XOF", "BIF", "DJF", "GNF", "KMF", "PYG", "RWF", "VUV", "XPF"
    };

    /// <summary>javascript <c>Math.round</c> — half rounds UP (vs .NET's round-half-to-even default).</summary>
    private static long JsRound(double x) => (long)Math.Floor(x + 0.5);

    /// <summary>Major → integer minor units in the currency's exponent.</summary>
    public static long ToMinorUnits(double major, string currency)
        => ZeroDecimal.Contains(currency.ToUpperInvariant()) ? JsRound(major) : JsRound(major * 100);

    /// <summary>Minor → major units.</summary>
    public static double ToMajorUnits(long minor, string currency)
        => ZeroDecimal.Contains(currency.ToUpperInvariant()) ? minor : minor / 100d;

    /// <summary>
    /// A JSON number as written: a whole number under 1e15 serializes as an integer (<c>{ "v":5 }</c>
    /// not <c>5.0</c>), matching a JS number; a fractional value keeps its decimal form.
    /// </summary>
    public static JsonNode? Num(double d)
        => double.IsFinite(d) && d == Math.Floor(d) && Math.Abs(d) < 1e15 ? JsonValue.Create((long)d) : JsonValue.Create(d);

    /// <summary>
    /// Coercion follows JS Number(): a blank string, null and false give 0, true gives 1, and
    /// unparsable text, objects and arrays give NaN.
    /// </summary>
    internal static double JsNumber(JsonNode? e) => e is JsonValue v
        ? v.GetValueKind() switch
        {
            JsonValueKind.Number => v.TryGetValue<double>(out var n) ? n : double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture),
            JsonValueKind.String => v.GetValue<string>().Trim() is var s && s.Length == 0 ? 0d : (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : double.NaN),
            JsonValueKind.True => 1d,
            JsonValueKind.False => 0d,
            JsonValueKind.Null => 0d,
            _ => double.NaN,
        }
        : double.NaN;

    /// <summary>
    /// NaN, infinite, zero and negative values all become 0.
    /// </summary>
    private static double PosNum(JsonNode? e) { var n = JsNumber(e); return double.IsFinite(n) && n > 0 ? n : 0; }
    private static string Str(JsonNode? e) => e is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : "";
    private static JsonObject? Obj(JsonObject? o, string k) => o?[k] as JsonObject;
    private static bool IsTrue(JsonNode? e) => e is JsonValue v && v.GetValueKind() == JsonValueKind.True;

    /// <summary>JS truthiness: a non-empty string, a true boolean, or a non-zero/non-NaN number — missing/null are falsy, objects/arrays truthy.</summary>
    private static bool Truthy(JsonNode? e) => e switch
    {
        JsonValue v => v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>().Length > 0,
            JsonValueKind.True => true,
            JsonValueKind.Number => JsNumber(v) is var n && n != 0 && !double.IsNaN(n),
            _ => false,
        },
        null => false,
        _ => true,
    };

    private static string Text(JsonNode? e) => e is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : (e?.ToJsonString() ?? "");

    /// <summary>
    /// The items subtotal of an order, summed from each item's totalPrice.
    /// Cancelled/rejected lines bill nothing; a non-numeric totalPrice is skipped.
    /// </summary>
    public static long OrderItemsSubtotalMinor(JsonObject order, string currency)
    {
        if (order?["items"] is not JsonArray items) return ToMinorUnits(0, currency);
        double sum = 0;
        foreach (var node in items)
        {
            var wf = (node as JsonObject)?["workflowStatus"];
            // The status is compared case-insensitively. A truthy non-string value is compared as
            // its JSON text.
            var status = (Truthy(wf) ? Text(wf) : "").ToLowerInvariant();
            if (status is "cancelled" or "rejected") continue;
            var n = JsNumber((node as JsonObject)?["totalPrice"]);
            // NaN and infinite prices are skipped, but negative prices are still summed.
            if (double.IsFinite(n)) sum += n;
        }
        // The sum is taken in major units and converted once. For example, 12.345 + 0.005 = 12.35,
        // which becomes 1235.
        return ToMinorUnits(sum, currency);
    }

    private static long NonNegInt(long n) => n > 0 ? n : 0;

    /// <summary>
    /// What a check-discount rule actually takes off a subtotal, capped at the subtotal. 0 when
    /// there is no rule or a nonsense subtotal.
    /// </summary>
    public static long CheckDiscountMinor(MergeCheckRule? rule, long itemsSubtotalMinor, string currency)
    {
        // A negative subtotal is clamped to 0 and then yields no discount.
        var subtotal = NonNegInt(itemsSubtotalMinor);
        if (rule is null || subtotal <= 0) return 0;
        if (!double.IsFinite(rule.Value) || rule.Value <= 0) return 0;
        // A percentage is capped at 100, and 10% of 1999 is 199.9, which rounds to 200. An unknown
        // type takes nothing.
        long amount = rule.Type == "pct"
            ? JsRound(subtotal * Math.Min(100, rule.Value) / 100)
            : rule.Type == "amount" ? ToMinorUnits(rule.Value, currency) : 0;
        // The result never exceeds the subtotal: an amount of 50.00 on a 30.00 subtotal takes
        // 3000.
        return Math.Min(subtotal, Math.Max(0, amount));
    }

    /// <summary>
    /// The checkDiscount snapshot the planner writes onto the merged order. A null/empty rule
    /// stamps a zero 'none' snapshot.
    /// </summary>
    public static JsonObject CheckDiscountStamp(MergeCheckRule? rule, long itemsSubtotalMinor, string currency, string source = "pos")
    {
        var cur = currency.ToUpperInvariant();
        // The type is "none" unless it is pct or amount with a positive value. That case stamps
        // value 0 and amountMinor 0.
        var type = rule is not null && (rule.Type is "pct" or "amount") && rule.Value > 0 ? rule.Type! : "none";
        var value = type == "none" ? 0d : rule!.Value;
        var reasonStr = type == "none" ? "" : rule?.Reason ?? "";
        return new JsonObject
        {
            ["type"] = type,
            ["value"] = Num(value),
            ["amountMinor"] = type == "none" ? 0L : CheckDiscountMinor(new MergeCheckRule(type, value), itemsSubtotalMinor, cur),
            ["currency"] = cur,
            ["reason"] = reasonStr,
            ["reasonCode"] = type == "none" ? "" : rule?.ReasonCode ?? "",
            ["loyalty"] = reasonStr == "loyalty",
            ["source"] = source,
        };
    }

    private static bool RuleActive(ServiceFee? rule) => rule is not null && rule.Enabled && double.IsFinite(rule.Value) && rule.Value > 0;

    /// <summary>The service charge in minor units: a percentage of the base, or the fixed amount converted; 0 when the rule is inactive or the base is not positive.</summary>
    public static long ServiceChargeMinor(ServiceFee? rule, long baseMinor, string currency)
    {
        if (!RuleActive(rule) || baseMinor <= 0) return 0;
        // A percentage charge depends on the base, for example 4200 * 12.5 / 100 = 525. A fixed
        // charge ignores the base except that the base must be positive.
        return rule!.Type == "percentage" ? JsRound(baseMinor * rule.Value / 100d) : ToMinorUnits(rule.Value, currency);
    }

    /// <summary>
    /// The order.serviceCharge snapshot for a rule over a base: the minors figure stays
    /// authoritative, the rule type/value stay alongside so a reader can re-derive it.
    /// </summary>
    public static JsonObject ServiceChargeStamp(ServiceFee? rule, long baseMinor, string currency, string basis = "discounted_subtotal", string source = "pos")
    {
        var cur = currency.ToUpperInvariant();
        // A negative base is stamped as 0, matching the figure the charge was computed from.
        var b = Math.Max(0, baseMinor);
        var o = new JsonObject
        {
            ["amountMinor"] = ServiceChargeMinor(rule, b, cur),
            ["currency"] = cur,
            ["basis"] = basis,
            ["baseMinor"] = b,
        };
        // The rule is written only while active, so a zero charge from an inactive rule carries no
        // rule to re-derive.
        if (RuleActive(rule))
        {
            o["rule"] = new JsonObject
            {
                ["type"] = rule!.Type == "percentage" ? "percentage" : "fixed",
                ["value"] = Num(rule.Value),
            };
        }
        o["source"] = source;
        return o;
    }

    /// <summary>The currency any of an order's money/fee buckets carries — '' when none does.</summary>
    public static string OrderMoneyCurrency(JsonObject? o)
    {
        if (o is null) return "";
        // The precedence order is checkDiscount, then serviceCharge, then the order's own
        // currency, then posPayment.
        var c = Str(Obj(o, "checkDiscount")?["currency"]);
        if (c.Length == 0) c = Str(Obj(o, "serviceCharge")?["currency"]);
        if (c.Length == 0) c = Str(o["currency"]);
        if (c.Length == 0) c = Str(Obj(o, "posPayment")?["currency"]);
        return c.ToUpperInvariant();
    }

    private static MergeCheckRule? RuleOf(JsonObject r)
    {
        var type = Str(r["type"]);
        // Either a type other than pct/amount or a non-positive value makes this a non-rule.
        if (type != "pct" && type != "amount" || PosNum(r["value"]) <= 0) return null;
        var reason = Str(r["reason"]);
        var code = Str(r["reasonCode"]);
        return new MergeCheckRule(type, JsNumber(r["value"]), reason.Length > 0 ? reason : null, code.Length > 0 ? code : null);
    }

    /// <summary>
    /// An order's still-applied check-discount rule: the frozen <c>checkDiscount</c> snapshot,
    /// else the <c>discount</c> rule or a plain amount off <c>discountAmount</c> —
    /// coupon-snapshotted orders excluded.
    /// </summary>
    public static MergeCheckRule? OrderCheckRule(JsonObject? o)
    {
        if (o is null) return null;
        // A checkDiscount snapshot is final even when it holds no usable rule. It never falls back
        // to discount or discountAmount.
        if (o["checkDiscount"] is JsonObject cd) return RuleOf(cd);
        var amount = PosNum(o["discountAmount"]);
        // A positive discountAmount is required, and an order carrying a couponSnapshot yields no
        // check rule at all.
        if (amount <= 0 || o["couponSnapshot"] is JsonObject) return null;
        // A usable discount rule takes precedence over the plain amount; otherwise the amount
        // itself becomes an "amount" rule.
        if (o["discount"] is JsonObject disc && RuleOf(disc) is { } rule) return rule;
        return new MergeCheckRule("amount", amount);
    }

    private static ServiceFee Fee(string? type, double value) => new() { Enabled = true, Type = type == "percentage" ? "percentage" : "fixed", Value = value };

    /// <summary>
    /// An order's still-applied service-fee rule — the frozen <c>serviceFee</c> snapshot when one
    /// is present, else the <c>serviceCharge.rule</c>; an active waiver
    /// (<c>serviceFeeWaiver.active</c>) overrides.
    /// </summary>
    public static ServiceFee? OrderServiceRule(JsonObject? o)
    {
        if (o is null || IsTrue(Obj(o, "serviceFeeWaiver")?["active"])) return null;
        // An object or array under serviceFee counts as the frozen snapshot. When it is an array,
        // disabled or zero-valued, the order gets no fee and serviceCharge.rule is not consulted.
        if (o["serviceFee"] is JsonObject or JsonArray)
        {
            if (o["serviceFee"] is not JsonObject sf || !IsTrue(sf["enabled"]) || PosNum(sf["value"]) <= 0) return null;
            return Fee(Str(sf["type"]), JsNumber(sf["value"]));
        }
        var rule = Obj(Obj(o, "serviceCharge"), "rule");
        if (rule is not null && PosNum(rule["value"]) > 0) return Fee(Str(rule["type"]), JsNumber(rule["value"]));
        return null;
    }

    private static List<JsonObject> CouponCodes(JsonObject? o)
        => o?["coupons"] is JsonArray a
            ? [.. a.OfType<JsonObject>().Where(c => Str(c["code"]).Length > 0)]
            : [];

    /// <summary>The service-charge minors currently snapshotted (serviceCharge.amountMinor); 0 when absent.</summary>
    private static long ServiceSnapshotMinor(JsonObject? o)
    {
        var net = JsNumber(Obj(o, "serviceCharge")?["amountMinor"]);
        // A fractional snapshot is rounded half up, and negative or non-numeric values count as 0.
        return double.IsFinite(net) && net > 0 ? JsRound(net) : 0;
    }

    private static int GuestsOf(JsonObject? o)
    {
        var n = JsNumber(o?["guests"]);
        // The guest count is rounded half up, so 2.5 becomes 3. Zero, negative and non-numeric
        // counts become 0.
        return double.IsFinite(n) && n > 0 ? (int)JsRound(n) : 0;
    }

    /// <summary>
    /// The money-field plan for a two-order merge: recomputes the combined check discount from
    /// the combined subtotal, sums the coupon discounts, combines the guests, and re-resolves the
    /// service rule (through <paramref name="resolveServiceRule"/> with the target and the
    /// combined guests, else the target's own rule) to stamp the single service charge over the
    /// combined discounted base. <c>serviceCharge</c> is only written when the combined charge
    /// differs from the target's prior snapshot and the target had one or a rule now resolves.
    /// </summary>
    public static MergeMoneyPlan PlanMergeMoney(
        JsonObject target,
        JsonObject source,
        string? currency = null,
        Func<JsonObject, int?, ServiceFee?>? resolveServiceRule = null)
    {
        // An explicit currency wins, then the target's, then the source's. All of them may come
        // back empty.
        var cy = string.IsNullOrEmpty(currency)
            ? (OrderMoneyCurrency(target) is { Length: > 0 } tm ? tm : OrderMoneyCurrency(source))
            : currency;
        var cur = cy.ToUpperInvariant();
        var itemsT = OrderItemsSubtotalMinor(target, cur);
        var itemsS = OrderItemsSubtotalMinor(source, cur);
        var items = itemsT + itemsS;
        var ruleT = OrderCheckRule(target);
        var ruleS = OrderCheckRule(source);
        long checkT = CheckDiscountMinor(ruleT, itemsT, cur);
        long checkS = CheckDiscountMinor(ruleS, itemsS, cur);
        var mergedRule = ruleT;
        // The rule is only merged when the source's discount actually takes money off. A source
        // rule that came to 0 leaves the target's rule as the merged rule.
        if (ruleS is not null && checkS > 0)
        {
            var reason = ruleT?.Reason ?? ruleS.Reason;
            var reasonCode = ruleT?.ReasonCode ?? ruleS.ReasonCode;
            // Example of the other branch: 10% of 4000 is 400 and an amount of 5.00 is 500, so the
            // merged rule is an amount of 9.00 in a two-decimal currency.
            if (ruleT is not null && ruleT.Type == "pct" && ruleS.Type == "pct" && ruleT.Value == ruleS.Value)
            {
                // Same percentage off either subtotal — recomputes off the combined one.
                mergedRule = new MergeCheckRule("pct", ruleT.Value, reason, reasonCode);
            }
            else
            {
                // Different kinds (or different percentages): a flat amount of the two
                // discounts' sum, in major units.
                mergedRule = new MergeCheckRule("amount", ToMajorUnits(checkT + checkS, cur), reason, reasonCode);
            }
        }
        var checkDiscount = CheckDiscountMinor(mergedRule, items, cur);
        var coupsT = CouponCodes(target);
        var coupsS = CouponCodes(source);
        // The coupon discounts are summed; the source's only counts when it carries coupon codes.
        long couponT = ToMinorUnits(PosNum(target?["couponDiscount"]), cur);
        // A source couponDiscount without any coupon codes is dropped from the sum. The target's
        // couponDiscount always counts.
        long couponS = coupsS.Count > 0 ? ToMinorUnits(PosNum(source?["couponDiscount"]), cur) : 0;
        long coupon = couponT + couponS;
        int guests = GuestsOf(target);
        int otherGuests = GuestsOf(source);
        // The combined guest count — one party shares one bill — is what the service rule
        // is resolved against.
        int? combinedGuests = guests + otherGuests > 0 ? guests + otherGuests : null;
        // When a resolver is given it replaces the target's own rule entirely, even when it
        // returns null.
        var nextService = resolveServiceRule is not null
            ? resolveServiceRule(target ?? new JsonObject(), combinedGuests)
            : OrderServiceRule(target);
        // The discounts are capped at the items total so the base never goes negative: items 5000,
        // check 500, coupon 300 gives a base of 4200, while discounts of 6000 would give 0.
        var baseAfterDiscounts = Math.Max(0, items - Math.Min(items, checkDiscount + coupon));
        var serviceChargeStamp = ServiceChargeStamp(nextService, baseAfterDiscounts, cur);
        // This read relies on amountMinor having been stored as a long by ServiceChargeStamp.
        var charge = serviceChargeStamp["amountMinor"]!.GetValue<long>();

        // Stamp only what the combination changes; everything this plan never touches — the
        // target's own serviceFee snapshot included — stays exactly as it was.
        var patch = new JsonObject();
        // A positive checkS implies a source rule, so mergedRule is set here.
        if (checkS > 0)
        {
            // Incoming order also contributed a check discount: recompute from the combined
            // subtotal and stamp one fresh checkDiscount snapshot.
            patch["discount"] = mergedRule!.ToJson();
            patch["discountAmount"] = Num(ToMajorUnits(checkDiscount, cur));
            patch["checkDiscount"] = CheckDiscountStamp(mergedRule, items, cur);
        }
        else if (ruleT is not null && checkT != checkDiscount)
        {
            // No incoming check discount: the target's own rule stays, restamped over the
            // combined subtotal when its amount moved.
            patch["discountAmount"] = Num(ToMajorUnits(checkDiscount, cur));
            // The target's rule is restamped over the combined subtotal. For a pct rule that is
            // why the amount moves. An amount rule only moves when the smaller subtotal had capped
            // it.
            patch["checkDiscount"] = CheckDiscountStamp(ruleT, items, cur);
        }
        if (couponS > 0)
        {
            // Codes are compared upper-cased, so "save10" on the source is dropped when the target
            // holds "SAVE10". The target's coupons keep their place first.
            var seen = new HashSet<string>(coupsT.Select(c => Str(c["code"]).ToUpperInvariant()), StringComparer.Ordinal);
            // Clones are needed because a JsonNode can sit in only one parent, and these nodes
            // still belong to the orders' coupon arrays.
            patch["coupons"] = new JsonArray(coupsT.Concat(coupsS.Where(c => !seen.Contains(Str(c["code"]).ToUpperInvariant()))).Select(c => (JsonNode?)c.DeepClone()).ToArray());
            patch["couponDiscount"] = Num(ToMajorUnits(coupon, cur));
        }
        // Guests are stamped only when the source brought some, so an order merged with a
        // guestless source keeps its own count.
        if (otherGuests > 0 && combinedGuests is { } g) patch["guests"] = g;
        // A charge is written only when the target already carried a serviceCharge or a rule now
        // resolves, and only when the minor amount moved. A prior snapshot of 420 with a combined
        // 420 leaves the field untouched.
        if ((Truthy(target?["serviceCharge"]) || nextService is not null) && charge != ServiceSnapshotMinor(target))
            patch["serviceCharge"] = serviceChargeStamp;
        // The source side reports what the source brought, and the second side reports the
        // combined result.
        return new MergeMoneyPlan(
            patch,
            new MergeMoneySide(itemsS, checkS, couponS, ServiceSnapshotMinor(source)),
            new MergeMoneySide(items, checkDiscount, coupon, charge),
            cur);
    }

    /// <summary>
    /// The service fee a merge's combined stamp resolves from: an active waiver on the target
    /// wins; with the large-party fee enabled, the party rule over the combined guests; else the
    /// target's enabled serviceFee snapshot; else the scheduled rule. Time is the target's
    /// createdAt, else <paramref name="nowMs"/>, else now.
    /// </summary>
    public static ServiceFee? EffectiveServiceFee(
        JsonObject target, PointRules? rules, TableFee? table, int? guests,
        long? nowMs = null)
    {
        if (IsTrue(Obj(target, "serviceFeeWaiver")?["active"])) return null;
        var createdAt = Str(target["createdAt"]);
        // A createdAt without an offset is read as UTC. An unparsable value falls back to nowMs,
        // then to the current time.
        var now = createdAt is { Length: > 0 } && DateTimeOffset.TryParse(createdAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToUnixTimeMilliseconds()
            : nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // With the large-party fee on, the party rule replaces the target's serviceFee snapshot
        // entirely.
        if (rules?.LargePartyFeeEnabled == true)
            return PointSchedule.PartyServiceChargeRule(rules, table, null, guests, now);
        if (target["serviceFee"] is JsonObject fee && IsTrue(fee["enabled"]) && JsNumber(fee["value"]) > 0)
            return Fee(Str(fee["type"]), JsNumber(fee["value"]));
        return PointSchedule.PointServiceChargeRule(rules, table, null, now);
    }
}

/*
 * Builds a coupon validation request from ticket lines and turns the server's JSON reply or HTTP
 * status into one of three results. It also converts an applied coupon back into order fields.
 * Amount caps a coupon's discount at what is left after a rule discount. FromOrder recreates a
 * coupon with no code from a stored discount, so OrderFields keeps the amount but emits no coupon
 * entry. Money values are converted through BillMoney minor units for the given currency.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Orders.Data;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking;

public sealed record PosAppliedCoupon(
    string Code,
    string Type,
    double DiscountAmount,
    bool FreeShipping = false,
    string? Scope = null,
    string CheckedFor = "");

public abstract record PosCouponResult
{
    /// <summary>
    /// The private constructor closes the hierarchy, so only the three nested records Applied,
    /// Invalid and Unavailable can derive from it.
    /// </summary>
    private PosCouponResult() { }

    public sealed record Applied(PosAppliedCoupon Coupon) : PosCouponResult;
    public sealed record Invalid(string? Reason) : PosCouponResult;
    public sealed record Unavailable : PosCouponResult
    {
        public static Unavailable Instance { get; } = new();
    }
}

/// <summary>
/// Coupon mechanics.
/// </summary>
public static class PosCoupon
{
    public const string Path = "/commerce/coupons/validate";

    /// <summary>
    /// A null or whitespace-only input gives null rather than an empty code.
    /// </summary>
    public static string? Normalize(string raw)
    {
        var code = (raw ?? "").Trim().ToUpperInvariant();
        return code.Length == 0 ? null : code;
    }

    public static string ContextKey(string orderType, string customerPhone)
        => orderType + "|" + customerPhone;

    /// <summary>
    /// Works in minor units. The rule discount is capped at the base, and the coupon is capped at
    /// what the rule leaves, with negatives clamped to zero. With base 1000, rule 300 and coupon
    /// 900, the remainder is 700, so 700 is returned. A null coupon gives 0.
    /// </summary>
    public static double Amount(PosAppliedCoupon? coupon, double baseSum, double ruleAmount, string? currency)
    {
        if (coupon is null) return 0;
        var baseMinor = Math.Max(0, BillMoney.ToMinor(baseSum, currency));
        var ruleMinor = Math.Min(Math.Max(0, BillMoney.ToMinor(ruleAmount, currency)), baseMinor);
        var remainingMinor = Math.Max(0, baseMinor - ruleMinor);
        var couponMinor = Math.Min(Math.Max(0, BillMoney.ToMinor(coupon.DiscountAmount, currency)), remainingMinor);
        return BillMoney.FromMinor(couponMinor, currency);
    }

    public static JsonObject CartSnapshot(IEnumerable<TicketLine> lines, string? currency)
    {
        var snap = new JsonObject();
        if (!string.IsNullOrWhiteSpace(currency)) snap["currency"] = currency.Trim().ToUpperInvariant();
        var items = new JsonArray();
        foreach (var l in lines)
        {
            var it = new JsonObject
            {
                ["itemId"] = l.ItemId,
                ["quantity"] = l.Quantity,
                ["unitPrice"] = l.UnitPrice,
                ["lineTotal"] = l.LineTotal,
            };
            var mods = new JsonObject();
            foreach (var (key, picked) in l.Modifiers)
            {
                // Null or empty IDs are dropped, and a modifier key with no IDs left is left out
                // entirely.
                var ids = picked.Where(id => !string.IsNullOrEmpty(id)).ToList();
                if (ids.Count > 0) mods[key] = new JsonArray(ids.Select(id => (JsonNode)JsonValue.Create(id)!).ToArray());
            }

            if (mods.Count > 0) it["modifiers"] = mods;
            if (PriceMap(l.ModifierPrices) is { } modifierPrices) it["modifierPrices"] = modifierPrices;
            if (PriceMap(l.AddonPrices) is { } addonPrices) it["addonPrices"] = addonPrices;
            items.Add(it);
        }

        snap["items"] = items;
        return snap;
    }

    private static JsonObject? PriceMap(IReadOnlyDictionary<string, double> prices)
    {
        var map = new JsonObject();
        // Entries with empty keys or NaN or infinite values are skipped. Null is returned when
        // nothing is left, so the caller omits the field.
        foreach (var (key, value) in prices) if (!string.IsNullOrEmpty(key) && double.IsFinite(value)) map[key] = value;
        return map.Count == 0 ? null : map;
    }

    public static JsonObject RequestBody(string domain, string code, IEnumerable<TicketLine> lines, string? currency,
        string? orderType, string? customerPhone)
    {
        var body = new JsonObject
        {
            ["domain"] = domain.ToUpperInvariant(),
            ["code"] = code,
            ["cartSnapshot"] = CartSnapshot(lines, currency),
            ["channel"] = "pos",
            ["orderType"] = orderType,
        };
        // customerKey is sent only for a non-blank phone, while orderType is written even when it
        // is null.
        if (!string.IsNullOrWhiteSpace(customerPhone)) body["customerKey"] = customerPhone;
        return body;
    }

    public static PosCouponResult Parse(JsonObject? r, string code, string? currency, string checkedFor)
    {
        if (r is null) return new PosCouponResult.Invalid(null);
        // A null reply, or a valid flag that is missing or not true, gives Invalid. The server's
        // reason is kept only when it is a non-blank string.
        if (!Flag(r, "valid")) return new PosCouponResult.Invalid(Str(r, "reason"));

        // discountMinor may arrive as a number or a numeric string. Fractions are truncated and
        // negative or absent values become 0, so 250.9 becomes 250.
        var minor = (long)Math.Max(0, Math.Truncate(Num(r["discountMinor"]) ?? 0));
        var coupon = new PosAppliedCoupon(
            Str(r, "code") ?? code,
            Str(r, "type") ?? "amount",
            BillMoney.FromMinor(minor, currency),
            Flag(r, "freeShipping"),
            Str(r, "scope"),
            checkedFor);
        return new PosCouponResult.Applied(coupon);
    }

    /// <summary>
    /// Status 0, 429 and any status of 500 or above give Unavailable. Every other status is
    /// reported as Invalid without a reason.
    /// </summary>
    public static PosCouponResult OfHttpStatus(int status)
        => status == 0 || status == 429 || status >= 500
            ? PosCouponResult.Unavailable.Instance
            : new PosCouponResult.Invalid(null);

    public static JsonObject OrderFields(PosAppliedCoupon? coupon, double amount)
    {
        var discount = BillMoney.Round2(Math.Max(0, amount));
        var coupons = new JsonArray();
        // A coupon with an empty code, such as one rebuilt by FromOrder, still sets couponDiscount
        // but adds no entry to coupons.
        if (coupon is { Code.Length: > 0 })
        {
            var c = new JsonObject
            {
                ["code"] = coupon.Code,
                ["type"] = coupon.Type,
                ["discountAmount"] = discount,
            };
            if (coupon.FreeShipping) c["freeShipping"] = true;
            coupons.Add(c);
        }

        return new JsonObject { ["couponDiscount"] = coupon is null ? 0d : discount, ["coupons"] = coupons };
    }

    public static PosAppliedCoupon? FromOrder(double? couponDiscount)
        => couponDiscount is { } d && double.IsFinite(d) && d > 0
            ? new PosAppliedCoupon("", "amount", d)
            : null;

    private static bool Flag(JsonObject o, string key)
        => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    private static double? Num(JsonNode? n)
    {
        // Tries double, then long, then int, then a string parsed with the invariant culture.
        // Anything else gives null.
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d)) return d;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        return v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p)
            ? p
            : null;
    }

    private static string? Str(JsonObject o, string k)
        => o[k] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;
}

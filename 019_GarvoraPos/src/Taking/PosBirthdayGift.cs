/*
 * Builds the JSON bodies for the guest lookup (check, claim and release, each tagged with the
 * birthday action), turns its answer into an offer result, and resolves that offer against the
 * cart into either an order percentage or a one-unit line discount. The redeemRef from
 * NewRedeemRef goes into claim and release bodies, and LineDiscount stamps it on the gift line,
 * where IsGift, GiftRef, Displaced and StripLines later recognise it. The remaining methods map
 * lookup status, the applied gift and check contents to a chip kind, block reason and cashier
 * texts. All members are static and hold no state between calls.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Orders.Taking;
using Garvora.Print;

namespace Garvora.Pos.Taking;

/// <summary>The cashier's view of the birthday offer. One immutable
/// shape for the chip.</summary>
public sealed record BirthdayChipView(
    BirthdayChipKind Kind,
    BirthdayReward? Reward = null,
    int Delta = 0,
    int? Period = null,
    BirthdayGiftApplied? Applied = null,
    string? At = null,
    string? ByName = null);

/// <summary>The birthday gift offered at the till: request bodies for the
/// guest lookup, parsing of its answer, the discount the gift resolves to
/// on the current cart, and the chip's state and texts. The block
/// predicate decides whether the gift may go together with what is
/// already on the check.</summary>
public static class PosBirthdayGift
{
    public const string ElementId = "birthdayOffer";
    public const string Flag = "showBirthdayOffer";
    /// <summary>The reason code that pins the source code.</summary>
    public const string ReasonCode = "discount.loyalty";
    public const string Path = "/pms/guests/lookup";
    /// <summary>
    /// Each of the three body builders writes this into the action field.
    /// </summary>
    public const string Action = "birthday-offer";
    public static readonly TimeSpan CheckTtl = TimeSpan.FromSeconds(60);

    // --- request bodies ------------------------------------------------

    public static JsonObject CheckBody(string locationId, string phone) => new()
    {
        ["op"] = "check",
        ["locationId"] = locationId,
        ["phone"] = phone,
        ["action"] = Action,
    };

    /// <summary>redeemRef identifies this redemption.</summary>
    public static JsonObject ClaimBody(
        string locationId, string phone, string redeemRef, string? orderId, string? staffName)
    {
        var body = new JsonObject
        {
            ["op"] = "claim",
            ["locationId"] = locationId,
            ["phone"] = phone,
            ["redeemRef"] = redeemRef,
        };
        // orderId and staffName are left out of the body entirely when null or empty, rather than
        // sent as null or empty strings.
        if (!string.IsNullOrEmpty(orderId)) body["orderId"] = orderId;
        if (!string.IsNullOrEmpty(staffName)) body["staffName"] = staffName;
        // Added after the optional fields, so action is the last key in the serialized object,
        // since JsonObject keeps insertion order.
        body["action"] = Action;
        return body;
    }

    /// <summary>force is only sent when set.</summary>
    public static JsonObject ReleaseBody(
        string locationId, string phone, int period, string redeemRef, bool force = false)
    {
        var body = new JsonObject
        {
            ["op"] = "release",
            ["locationId"] = locationId,
            ["phone"] = phone,
            ["period"] = period,
            ["redeemRef"] = redeemRef,
        };
        // The force key is absent unless true, so the receiver never sees force set to false.
        if (force) body["force"] = true;
        body["action"] = Action;
        return body;
    }

    // --- response shape ------------------------------------------------

    public static BirthdayOfferResult? Parse(JsonNode? raw)
    {
        // Only a JSON object with a non-empty string status counts as an answer; every other field
        // is optional.
        if (raw is not JsonObject obj || Str(obj["status"]) is not { Length: > 0 } status)
            return null;

        BirthdayReward? reward = null;
        // A reward needs a non-empty string type; value, itemId and title may each be null, and a
        // non-finite value is dropped by Num.
        if (obj["reward"] is JsonObject rew && Str(rew["type"]) is { Length: > 0 } type)
            reward = new BirthdayReward(type, Num(rew["value"]), Str(rew["itemId"]), Str(rew["title"]));

        BirthdayClaim? claim = null;
        // A claim needs an at string, which may be empty; mine is true only for a JSON boolean
        // true, so a string "true" yields false.
        if (obj["claim"] is JsonObject cl && Str(cl["at"]) is { } at)
            claim = new BirthdayClaim(at, Str(cl["byName"]), Str(cl["orderId"]),
                cl["mine"] is JsonValue m && m.TryGetValue<bool>(out var mine) && mine);

        return new BirthdayOfferResult(status, Int(obj["delta"]), Int(obj["period"]), reward, claim);
    }

    /// <summary>409 means the birthday gift was already given.</summary>
    public static bool IsAlreadyGiven(Exception e) =>
        e is StaffApiException { Status: 409 };

    // --- redeemRef -----------------------------------------------------

    public static string NewRedeemRef(Func<string>? rand = null)
    {
        // The default source is a GUID in 32 hex characters, so one draw already fills the 16
        // needed.
        rand ??= () => Guid.NewGuid().ToString("N");
        var s = "";
        // Characters other than ASCII letters and digits are filtered out, and more draws are
        // appended until at least 16 remain.
        while (s.Length < 16)
            s += new string(rand().Where(char.IsAsciiLetterOrDigit).ToArray());
        // The result is always "bd-" plus exactly 16 characters.
        return "bd-" + s[..16];
    }

    // --- the discount we later claim -----------------------------------

    public static BirthdayGiftDiscount Resolve(
        BirthdayReward? reward, IReadOnlyList<BirthdayGiftLine> lines)
    {
        // The discount carries percentage, line id, item id, unit amount and line gross; a refusal
        // other than None means nothing can be applied.
        if (reward is null) return new(BirthdayGiftRefusal.NotConfigured, 0, null, null, 0, 0);

        if (reward.Type == "discount_percent")
        {
            // The value is clamped to 0..100, and a missing or non-finite value counts as 0: 150
            // becomes 100, while -5 becomes 0 and is refused as not configured.
            var pct = Math.Min(100.0, Math.Max(0, reward.Value is { } v && double.IsFinite(v) ? v : 0));
            return pct > 0
                ? new(BirthdayGiftRefusal.None, pct, null, null, 0, 0)
                : new(BirthdayGiftRefusal.NotConfigured, 0, null, null, 0, 0);
        }
        // Any other reward type, or a free item without an item id, is treated as not configured.
        if (reward.Type != "free_item" || string.IsNullOrEmpty(reward.ItemId))
            return new(BirthdayGiftRefusal.NotConfigured, 0, null, null, 0, 0);

        // Only lines with a positive quantity of the rewarded item are considered.
        var inCart = lines.Where(l => l.Quantity > 0 && l.ItemId == reward.ItemId).ToList();
        var free = inCart.Where(l => !l.PriceFloor).ToList();
        // The first line in cart order that is not price-floored, has no line discount and has a
        // positive unit price is taken.
        var take = free.Where(l => !l.HasLineDiscount).FirstOrDefault(l => ItemPrice(l) > 0);

        // Refusal priority: a non-floored line that exists but is unusable (discounted or priced
        // at zero) gives Discounted, the item present only on floored lines gives PriceFloor, and
        // no such line gives AddItem.
        if (take is null)
            return new(free.Count > 0 ? BirthdayGiftRefusal.Discounted
                       : inCart.Count > 0 ? BirthdayGiftRefusal.PriceFloor
                       : BirthdayGiftRefusal.AddItem, 0, null, null, 0, 0);

        // One unit's price rounded to cents: gross 25.00 over quantity 3 gives 8.33; a unit price
        // under half a cent rounds to 0 and falls back to AddItem.
        var amount = Round2(ItemPrice(take));
        return amount > 0
            ? new(BirthdayGiftRefusal.None, 0, take.LineId, take.ItemId, amount, take.Gross)
            : new(BirthdayGiftRefusal.AddItem, 0, null, null, 0, 0);
    }

    /// <summary>
    /// Zero when either quantity or gross is not positive, which also avoids dividing by zero.
    /// </summary>
    internal static double ItemPrice(BirthdayGiftLine l) =>
        l.Quantity > 0 && l.Gross > 0 ? l.Gross / l.Quantity : 0;

    /// <summary>ReasonCode pins the source of the order discount.</summary>
    public static PosCheckDiscountRule OrderRule(double pct, string reason) =>
        new("pct", pct, reason, ReasonCode);

    /// <summary>Everything the check must carry to know this line was a
    /// gift. amount is capped at the line gross.</summary>
    public static JsonObject LineDiscount(double unitGross, double lineGross, string reason, string redeemRef) =>
        new()
        {
            ["amount"] = Round2(Math.Max(0, Math.Min(unitGross, lineGross))),
            ["reason"] = reason,
            ["reasonCode"] = ReasonCode,
            ["birthdayGift"] = true,
            ["birthdayRef"] = redeemRef,
        };

    // --- the gift line: identity, and what must not travel to the tag ---

    public static bool IsGift(JsonObject? d) =>
        d?["birthdayGift"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>
    /// Null for a non-gift discount and empty string for a gift without a string ref, so such a
    /// line only matches an applied RedeemRef of "".
    /// </summary>
    private static string? GiftRef(JsonObject? d) =>
        IsGift(d) ? Str(d?["birthdayRef"]) ?? "" : null;

    /// <summary>Gift lines lose their line discount on the printed copy.</summary>
    public static IReadOnlyList<TicketLine> StripLines(IReadOnlyList<TicketLine> lines)
    {
        // With no gift line the same list instance is returned; otherwise a new read-only list of
        // equal order and length, with gift lines copied with LineDiscount cleared.
        if (!lines.Any(l => IsGift(l.LineDiscount))) return lines;
        var clean = new List<TicketLine>();
        clean.AddRange(lines.Select(l => IsGift(l.LineDiscount)
            ? l with { LineDiscount = null } : l));
        return clean.AsReadOnly();
    }

    // --- the block -----------------------------------------------------

    /// <summary>Why the gift cannot be applied together with what's
    /// already on the check.</summary>
    public static BirthdayGiftBlock Blocked(
        bool locked, bool hasCustomer, bool orderDiscount, bool coupon, bool loyaltyRedeem)
    {
        // The check order sets priority: a locked check wins, then a missing customer, then
        // loyalty, coupon and order discount, so a coupon plus an order discount reports Coupon.
        if (locked) return BirthdayGiftBlock.Locked;
        if (!hasCustomer) return BirthdayGiftBlock.NoCustomer;
        if (loyaltyRedeem) return BirthdayGiftBlock.Loyalty;
        if (coupon) return BirthdayGiftBlock.Coupon;
        if (orderDiscount) return BirthdayGiftBlock.Discount;
        return BirthdayGiftBlock.None;
    }

    // --- presentation --------------------------------------------------

    public static BirthdayChipView ChipView(
        string phone, BirthdayCheckStatus status, BirthdayOfferResult? result, BirthdayGiftApplied? applied) =>
        applied is not null && !string.IsNullOrEmpty(phone) && Digits(applied.Phone) == Digits(phone)
            ? new(BirthdayChipKind.Applied, Applied: applied)
            : string.IsNullOrEmpty(phone)
                ? new(BirthdayChipKind.Hidden)
                : status is BirthdayCheckStatus.Idle or BirthdayCheckStatus.Debouncing
                    ? new(BirthdayChipKind.Loading)
                    : status == BirthdayCheckStatus.Error
                        ? new(BirthdayChipKind.Error)
                        : result is null
                            ? new(BirthdayChipKind.Hidden)
                            : result.Status == "available" && result.Reward is { } r && result.Period is { } p
                                ? new(BirthdayChipKind.Available, r, result.Delta ?? 0, p)
                                : result.Status == "used" && result.Claim is { } c
                                    ? new(BirthdayChipKind.Used, Period: result.Period,
                                          At: c.At, ByName: c.ByName)
                                    : new(BirthdayChipKind.Hidden);

    /// <summary>The gift lost its target: the gift line or the order
    /// discount it applied is no longer on the check.</summary>
    public static bool Displaced(
        BirthdayGiftApplied? applied, PosCheckDiscountRule? orderDiscount, IEnumerable<TicketLine> activeLines)
    {
        // Without an applied gift nothing can be displaced.
        if (applied is null) return false;
        // A line gift stays in place only while some active line has the same id and carries a
        // gift discount whose ref equals the applied RedeemRef.
        if (applied.LineId is { } lineId)
            return !activeLines.Any(l => l.LineId == lineId && GiftRef(l.LineDiscount) == applied.RedeemRef);
        // An order gift stays in place only while the current order rule matches the applied one
        // by type and value; reason and reason code are not compared.
        return !SameRule(orderDiscount, applied.OrderRule);
    }

    /// <summary>
    /// Either rule being null counts as different, so removing the order discount displaces the
    /// gift; values within 1e-9 count as equal.
    /// </summary>
    private static bool SameRule(PosCheckDiscountRule? a, PosCheckDiscountRule? b) =>
        a is not null && b is not null && a.Type == b.Type && Math.Abs(a.Value - b.Value) < 1e-9;

    public static string GiftText(PosBirthdayTexts t, BirthdayReward reward, Func<string, string> itemName)
    {
        // The promotion's own name wins, then the percentage, then the item.
        if (!string.IsNullOrEmpty(reward.Title)) return reward.Title!;
        // A missing percentage prints as 0, and a missing item id passes an empty string to
        // itemName.
        return reward.Type == "discount_percent"
            ? PosBirthdayTexts.Fill(t.GiftPct, ("pct", Number(reward.Value ?? 0)))
            : PosBirthdayTexts.Fill(t.GiftItem, ("item", itemName(reward.ItemId ?? "")));
    }

    /// <summary>
    /// The sign picks the text and the count is the absolute value: -3 uses WhenAgo with n=3, 2
    /// uses WhenIn with n=2.
    /// </summary>
    public static string WhenText(PosBirthdayTexts t, int delta) =>
        delta == 0 ? t.WhenToday
        : PosBirthdayTexts.Fill(delta > 0 ? t.WhenIn : t.WhenAgo, ("n", Math.Abs(delta).ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Hidden and any other kind give no label; Available relies on ChipView setting a reward for
    /// that kind, and Applied appends a cross mark.
    /// </summary>
    public static string? ChipLabel(PosBirthdayTexts t, BirthdayChipView view, Func<string, string> itemName) =>
        view.Kind switch
        {
            BirthdayChipKind.Loading => t.ChipLoading,
            BirthdayChipKind.Error => t.ChipError,
            BirthdayChipKind.Available => PosBirthdayTexts.Fill(t.ChipAvailable,
                ("gift", GiftText(t, view.Reward!, itemName))),
            BirthdayChipKind.Applied => t.ChipApplied + " ✕",
            BirthdayChipKind.Used => t.ChipUsed,
            _ => null,
        };

    /// <summary>
    /// None and NotConfigured both fall through to the not-configured text; the price-floor text
    /// takes no item name.
    /// </summary>
    public static string RefusalText(PosBirthdayTexts t, BirthdayGiftRefusal r, string item) => r switch
    {
        BirthdayGiftRefusal.AddItem => PosBirthdayTexts.Fill(t.AddItem, ("item", item)),
        BirthdayGiftRefusal.Discounted => PosBirthdayTexts.Fill(t.ItemDiscounted, ("item", item)),
        BirthdayGiftRefusal.PriceFloor => t.ItemBelowMrc,
        _ => t.NotConfigured,
    };

    /// <summary>
    /// NoCustomer and None have no block text and yield null.
    /// </summary>
    public static string? BlockText(PosBirthdayTexts t, BirthdayGiftBlock b) => b switch
    {
        BirthdayGiftBlock.Locked => t.BlockedLocked,
        BirthdayGiftBlock.Discount => t.BlockedDiscount,
        BirthdayGiftBlock.Coupon => t.BlockedCoupon,
        BirthdayGiftBlock.Loyalty => t.BlockedLoyalty,
        _ => null,
    };

    /// <summary>
    /// Only digits are counted, so "12-34 56" has six and passes.
    /// </summary>
    public static bool PhoneOk(string phone) => Digits(phone).Length >= 6;

    /// <summary>
    /// Null reads as empty; ChipView compares phones through this so formatting differences do not
    /// matter.
    /// </summary>
    public static string Digits(string p) => new string((p ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// Up to two decimals with a dot: 10 gives "10", 12.5 gives "12.5", 3.456 gives "3.46".
    /// </summary>
    private static string Number(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to cents with halves away from zero: 0.125 becomes 12.5, then 13, then 0.13.
    /// </summary>
    private static double Round2(double v) => Math.Round(v * 100, MidpointRounding.AwayFromZero) / 100;

    /// <summary>
    /// Only JSON strings are read; numbers or booleans give null rather than being converted.
    /// </summary>
    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>
    /// The number's JSON text is parsed invariantly, and a literal too large for a double, which
    /// parses to infinity, is rejected.
    /// </summary>
    private static double? Num(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number &&
        double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)
            ? d : null;

    /// <summary>
    /// Math.Round rounds halves to even here, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    private static int? Int(JsonNode? n) => Num(n) is { } v ? (int)Math.Round(v) : null;
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.Service.Parcels;

namespace Garvora.Pos.Hotel;

/// Hotel meal package redemption: parse the guest lookup, pick a meal and cover count,
/// mark the chosen lines 100% off and stamp the order. Pure: needs no DB, network or terminal.
public static class MealPackage
{
    public const string Breakfast = "breakfast";
    public const string Lunch = "lunch";
    public const string Dinner = "dinner";
    public const string All = "all"; // "all meals" plan

    private static readonly string[] Meals = { Breakfast, Lunch, Dinner, All };

    public static bool IsMeal(string m) => m is not null && Array.IndexOf(Meals, m) >= 0;

    /// Action name sent with the guest lookup request.
    public const string Action = "pos-meal-packages";
    public const string Path = "/pms/guests/lookup";

    public static JsonObject RequestBody(string locationId) =>
        new() { ["locationId"] = locationId, ["action"] = Action };

    /// ECMAScript Number(): only a raw finite JSON number converts (strings do not).
    private static double Num(JsonNode n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.Number &&
        double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) &&
        double.IsFinite(d) ? d : 0;

    /// Like Num, but a numeric string converts too.
    private static double JsNum(JsonNode n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.String
            ? (double.TryParse(v.GetValue<string>(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var j) && double.IsFinite(j) ? j : 0)
            : Num(n);

    private static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String
        ? v.GetValue<string>() : null;

    public static MealPackages? Parse(JsonNode? raw)
    {
        // Without a non-empty day or a packages object there is nothing to redeem.
        if (raw is not JsonObject o || Str(o["day"]) is not { Length: > 0 } day ||
            o["packages"] is not JsonObject packages) return null;
        var dict = new Dictionary<string, MealPackageInfo>(StringComparer.Ordinal);
        foreach (var (code, v) in packages)
        {
            if (v as JsonObject is not { } o2) continue;
            var slots = (o2["meals"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>()
                .Where(s => IsMeal(Str(s["meal"])))
                .Select(s => new MealSlot(Str(s["meal"])!, (int)JsNum(s["used"]), (int)JsNum(s["limit"])))
                .ToList();
            // A package with no recognised meal slot is left out.
            if (slots.Count == 0) continue;
            // A non-string plan value keeps its JSON text; a missing plan is empty.
            var plan = o2["plan"] is JsonValue pv
                ? (pv.GetValueKind() == JsonValueKind.String ? pv.GetValue<string>() : pv.ToJsonString())
                : "";
            var guests = (int)JsNum(o2["guests"]);
            // A zero or missing guests count defaults to 1.
            dict[code] = new MealPackageInfo(plan, guests == 0 ? 1 : guests, slots);
        }
        // Null, not an empty set, when no package survived.
        return dict.Count > 0 ? new MealPackages(day, dict) : null;
    }

    public static MealStamp? Stamp(JsonNode? raw)
    {
        // Fractional covers are truncated after the check, so 1.9 becomes 1.
        if (raw is not JsonObject o || !IsMeal(Str(o["meal"])) || !(JsNum(o["covers"]) >= 1) ||
            Str(o["day"]) is not { Length: > 0 } day) return null;
        return new MealStamp(Str(o["meal"])!, (int)JsNum(o["covers"]), day);
    }

    /// The cloud order's mealPackage marker, if any (kept in the unknown-fields bucket).
    public static MealStamp? StampOf(OrderFile file)
    {
        if (file?.UnknownFields is { } u && u.TryGetValue("mealPackage", out var e) &&
            e.ValueKind == JsonValueKind.Object)
            return Stamp(JsonNode.Parse(e.GetRawText()));
        return null;
    }

    public static int? SlotLeft(MealSlot slot, MealStamp? own = null)
    {
        // A limit of zero or less means unlimited, so null is returned rather than a count.
        if (!(slot.Limit > 0)) return null;
        // Covers already stamped on this order for the same meal are added back, so re-opening it
        // does not use up its own slot. Example: limit 3, used 3, own 2 covers gives 2 left.
        var covers = own is not null && own.Meal == slot.Meal ? own.Covers : 0;
        return Math.Max(0, slot.Limit - slot.Used + covers);
    }

    /// <summary>
    /// An unlimited slot returns null, which is not 0, so it keeps the package open.
    /// </summary>
    public static bool Open(MealPackageInfo? pkg, MealStamp? own = null) =>
        pkg is not null && pkg.Meals.Any(s => SlotLeft(s, own) != 0);

    public static MealSlot? DefaultSlot(MealPackageInfo pkg, int hour, MealStamp? own = null)
    {
        var avail = pkg.Meals.Where(s => SlotLeft(s, own) != 0).ToList();
        // Before 11 is breakfast, 11 to 15 is lunch, and 16 on is dinner. If that meal has nothing
        // left, the first available slot is used.
        var daytime = hour < 11 ? Breakfast : hour < 16 ? Lunch : Dinner;
        return avail.FirstOrDefault(s => s.Meal == daytime) ?? avail.FirstOrDefault();
    }

    /// Pre-filled count: the ticket's guests, capped at what's left (never below 1).
    public static int DefaultCovers(int? left, double ticketGuests)
    {
        // A NaN/Infinity guests count stays non-finite after rounding and falls back to 1.
        var r = Math.Round(ticketGuests, MidpointRounding.AwayFromZero);
        // A guest count that rounds to zero or below also becomes 1.
        var n = Math.Max(1, double.IsFinite(r) && r != 0 ? (int)r : 1);
        // Even a cap of 0 yields 1. Example: 2.5 guests rounds to 3, and with 2 left the result is
        // 2.
        return left is { } cap ? Math.Max(1, Math.Min(cap, n)) : n;
    }

    /// Open-check lines eligible for the package discount: not discounted otherwise (a
    /// package-discounted line stays eligible), not price-floored, with a positive gross.
    public static IReadOnlyList<MealLine> EligibleLines(IEnumerable<MealLine> lines) =>
        lines.Where(l => (l.InPackage || !l.Discounted) && !l.PriceFloor && l.Gross > 0).ToList();

    /// The part of `amount` left on the lines not picked, pro rata by net, rounded to cents.
    public static double Rest(double amount, IReadOnlyList<MealLine> lines, IReadOnlySet<string> chosen)
    {
        var total = lines.Sum(l => l.Net);
        var last = lines.Sum(l => chosen.Contains(l.LineId) ? 0 : l.InPackage ? l.Gross : l.Net);
        // Rounds half up to cents. The lines not picked weigh in-package lines at gross and the
        // rest at net. Example: amount 30, total net 40, unpicked weight 10 gives 7.5. With no
        // positive net total the unpicked weight itself is returned.
        return last > 0 ? Math.Floor((total > 0 ? amount * last / total : last) * 100 + 0.5) / 100 : 0;
    }

    /// The 100%-off line discount a package pick stamps.
    public static JsonObject LineDiscount(string reason) =>
        new() { ["pct"] = 100, ["reason"] = reason, ["mealPackage"] = true };

    /// <summary>
    /// Only a JSON true counts; a string "true" does not.
    /// </summary>
    public static bool IsMealDiscount(JsonObject? d) => d?["mealPackage"] is JsonValue v &&
        v.GetValueKind() == JsonValueKind.True;

    public static string Label(PosPaymentCommandsTexts t, string meal) => meal switch
    {
        Breakfast => t.MealBreakfast, Lunch => t.MealLunch, Dinner => t.MealDinner, _ => t.MealAll,
    };

    /// "🍽 Sabah 1/1 · Öğle 0/1" / "Tüm gün öğünü: 1/3" — used/limit from the lookup.
    public static string RowNote(PosPaymentCommandsTexts t, MealPackageInfo pkg) =>
        "🍽 " + string.Join(" · ", pkg.Meals.Select(s => s.Limit > 0
            ? t.MealRow.Replace("{meal}", Label(t, s.Meal))
                .Replace("{used}", s.Used.ToString(CultureInfo.InvariantCulture))
                .Replace("{limit}", s.Limit.ToString(CultureInfo.InvariantCulture))
            : t.MealRowNoLimit.Replace("{meal}", Label(t, s.Meal))));

    public static IReadOnlyList<MealLine> LinesOf(IEnumerable<TicketLine> lines,
        Func<TicketLine, bool>? priceFloor = null) =>
        lines.Where(l => !l.IsCompanion).Select(l => new MealLine(l.LineId, l.Name, l.Quantity,
            l.GrossTotal, l.LineTotal, IsMealDiscount(l.LineDiscount), l.LineDiscount is not null,
            priceFloor?.Invoke(l) ?? false)).ToList();

    /// The ticket with ONLY the chosen lines 100%-off-stamped and every other mealPackage
    /// discount stripped, so a re-open must not double-discount a kept line.
    public static IReadOnlyList<TicketLine> ApplyChoice(IReadOnlyList<TicketLine> lines, MealChoice meal, string reason)
    {
        // A null choice gives no ids, so every package discount on the ticket is stripped.
        var ids = new HashSet<string>(meal?.LineIds ?? Array.Empty<string>(), StringComparer.Ordinal);
        return lines.Select(l => ids.Contains(l.LineId)
            ? l with { LineDiscount = LineDiscount(reason) }
            : IsMealDiscount(l.LineDiscount) ? l with { LineDiscount = null } : l).ToList();
    }

    /// The order carries the stamp ONLY when at least one line is actually package-
    /// discounted; `present` tells whether a stamp was given at all.
    public static JsonNode? OrderField(MealStamp? stamp, IEnumerable<TicketLine> lines, out bool present)
    {
        // This is set before the early return, so it is true even when no line carries the package
        // discount and null is returned.
        present = stamp is not null;
        if (stamp is null || !lines.Any(l => IsMealDiscount(l.LineDiscount))) return null;
        return stamp.ToJson();
    }
}

/// A folio charge line: its id and amount.
public sealed record PosFolioLine(string Id, double Amount);

/// A rejected folio post: the step, the operation, the error code and the charge id if any.
public sealed record PosFolioRejection(string At, string Op, string Code, string? ChargeId = null);

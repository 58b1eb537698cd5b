using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Core.Models;

namespace Garvora.Core.Orders;

/// <summary>
/// Where the customer is parked (for curbside pickup) — free-form fields a phone can
/// send.
/// </summary>
public sealed record OrderCurbside(
    string? Car = null,
    string? Color = null,
    string? Plate = null,
    string? Spot = null,
    string? ArrivedAt = null)
{
    /// <summary>The guest has arrived (has <see cref="ArrivedAt"/>).</summary>
    public bool Arrived => !string.IsNullOrEmpty(ArrivedAt);
}

/// <summary>
/// Handoff extras captured for an order, every field optional — the print gates per
/// line on actual presence.
/// Cutlery carries no flag: <c>0</c> prints "no cutlery"; absent prints nothing;
/// a number prints its count.
/// </summary>
public sealed record OrderHandoffExtras(
    int? Cutlery = null,
    OrderCurbside? Curbside = null,
    string? PickupShelf = null)
{
    /// <summary>Nothing to print — no cutlery count, no curbside data, no shelf.</summary>
    public bool IsEmpty => Cutlery is null && Curbside is null && PickupShelf is null;

    /// <summary>
    /// Merge another set on top: every field the other instance has wins; anything it
    /// doesn't have keeps this one's.
    /// </summary>
    public OrderHandoffExtras OverlaidWith(OrderHandoffExtras top) =>
        new(
            Cutlery: top.Cutlery ?? Cutlery,
            Curbside: top.Curbside ?? Curbside,
            PickupShelf: top.PickupShelf ?? PickupShelf);

    /// <summary>Nothing captured.</summary>
    public static readonly OrderHandoffExtras Empty = new();
}

/// <summary>
/// User-facing label pack for the extras lines.
/// </summary>
public sealed record HandoffLabels(
    string Spot,
    string Cutlery,
    string NoCutlery,
    string Curbside,
    string Arrived,
    string Shelf = "Shelf")
{
    public static readonly HandoffLabels En = new(
        Spot: "spot", Cutlery: "Cutlery", NoCutlery: "No cutlery",
        Curbside: "At the car", Arrived: "guest is here", Shelf: "Shelf");

    public static readonly HandoffLabels Ru = new(
        Spot: "место", Cutlery: "Приборы", NoCutlery: "Без приборов",
        Curbside: "У машины", Arrived: "гость на месте", Shelf: "Полка");

    /// <summary>Any language other than Russian uses English.</summary>
    public static HandoffLabels ForLanguage(string? lang)
    {
        // Only the primary subtag is compared: "ru-RU", "RU_ru" and "ru" all choose Russian, and
        // null or "" falls back to English.
        var l = (lang ?? "").Split('-', '_')[0].ToLowerInvariant();
        return l == "ru" ? Ru : En;
    }
}

/// <summary>
/// Read-side rules for the handoff fields an order JSON may carry: coercion of
/// raw JSON values (number | numeric string | absent), display summaries, and the one
/// printed-lines policy.
/// </summary>
public static class OrderHandoff
{
    /// <summary>
    /// Largest cutlery count kept; anything above prints as this value —
    /// a guard against an absurd JSON value, not a real limit.
    /// </summary>
    public const int CutleryMax = 50;

    /// <summary>Max chars for each curbside free-text field.</summary>
    public const int CurbsideFieldMax = 40;

    /// <summary>Max chars for the pickup-shelf note; longer notes are dropped.</summary>
    public const int ShelfMax = 24;

    // Whitespace plus NBSP, OGHAM SPACE, EN..HAIR SPACE, LS/PS, NARROW NBSP, MEDIUM MATH SPACE, IDEOGRAPHIC SPACE, ZWNBSP/BOM.
    private static readonly Regex Ws = new(
        @"[\s\u00A0\u1680\u2000-\u200A\u2028\u2029\u202F\u205F\u3000\uFEFF]+",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The date part is required and the time and offset are optional, so both "2024-01-02" and
    /// "2024-01-02T10:15:30.5+03:00" match; the pattern checks shape only, not whether the date
    /// exists.
    /// </summary>
    private static readonly Regex Iso = new(
        @"^\d{4}-\d{2}-\d{2}(T\d{2}:\d{2}(:\d{2}(\.\d+)?)?(Z|[+-]\d{2}:?\d{2})?)?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// A cutlery JSON value coerced to a whole number (0..<see cref="CutleryMax"/>) or
    /// null: numbers round down, numeric strings parse (whitespace-only = 0, empty = null),
    /// others/absent/negative = null — the print then omits the cutlery line.
    /// </summary>
    public static int? NormalizeCutlery(JsonNode? v)
    {
        if (v is not JsonValue jv) return null;
        double d;
        switch (jv.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.String:
            {
                var raw = jv.GetValue<string>();
                // An empty string is kept apart from a whitespace-only one: "" gives null, but "
                // " trims to empty and counts as zero, which prints the "no cutlery" line.
                if (raw.Length == 0) return null;
                var t = raw.Trim();
                if (t.Length == 0) { d = 0; break; }
                if (!double.TryParse(t, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out d)) return null;
                break;
            }
            case System.Text.Json.JsonValueKind.Number:
                d = jv.GetValue<double>();
                break;
            default:
                return null;
        }

        // NaN, infinity and negatives are checked here because the string branch can parse "NaN",
        // "Infinity" or "-3"; all of them give null, which leaves out the cutlery line.
        if (double.IsNaN(d) || double.IsInfinity(d) || d < 0) return null;
        // Floor, then cap at CutleryMax: 2.9 prints 2, and 1e9 prints 50, so the int cast never
        // overflows.
        return (int)Math.Min(CutleryMax, Math.Floor(d));
    }

    private static string Clip(JsonNode? v)
    {
        if (v is not JsonValue jv) return "";
        string s;
        switch (jv.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.String:
                s = jv.GetValue<string>();
                break;
            case System.Text.Json.JsonValueKind.Number:
                // A JSON number is taken as its raw JSON text, so a plate or spot sent as 12
                // becomes "12" rather than being dropped.
                s = jv.ToJsonString();
                break;
            default:
                return "";
        }
        // Whitespace is collapsed before clipping, so runs of spaces or NBSPs don't use up the
        // length limit.
        s = Ws.Replace(s, " ").Trim();
        return StringInfoClip(s, CurbsideFieldMax);
    }

    private static string StringInfoClip(string s, int max)
    {
        var sb = new StringBuilder();
        int n = 0;
        foreach (var rune in s.EnumerateRunes())
        {
            // n counts runes, not UTF-16 chars, so a surrogate pair is never split, and each field
            // keeps at most CurbsideFieldMax runes.
            if (n++ >= max) break;
            sb.Append(rune.ToString());
        }
        return sb.ToString();
    }

    private static string? NullIfEmpty(string s) => s.Length > 0 ? s : null;

    /// <summary>
    /// A curbside object coerced to a clean <see cref="OrderCurbside"/> or null (absent /
    /// not an object / all fields blank) — nothing printed. Trim all fields, NBSPs to a
    /// normal space, <c>plate</c> upper, <c>arrivedAt</c> kept only if ISO-shaped (never
    /// normalized, never invented), each field clipped to <see cref="CurbsideFieldMax"/> chars.
    /// </summary>
    public static OrderCurbside? NormalizeCurbside(JsonNode? v)
    {
        if (v is not JsonObject o) return null;
        var car = NullIfEmpty(Clip(o["car"]));
        var color = NullIfEmpty(Clip(o["color"]));
        // Upper-casing runs after the clip, so it works on at most CurbsideFieldMax runes.
        var plate = NullIfEmpty(Clip(o["plate"]).ToUpperInvariant());
        var spot = NullIfEmpty(Clip(o["spot"]));
        string? arrivedAt = null;
        // arrivedAt is checked as sent, without trimming or clipping; a value with padding fails
        // the ISO pattern and is dropped.
        if (o["arrivedAt"] is JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.String)
        {
            var raw = jv.GetValue<string>();
            if (Iso.IsMatch(raw)) arrivedAt = raw;
        }
        // An object whose fields are all blank gives null, so "curbside": {} acts like an absent
        // curbside.
        if (car is null && color is null && plate is null && spot is null && arrivedAt is null) return null;
        return new OrderCurbside(car, color, plate, spot, arrivedAt);
    }

    /// <summary>
    /// A <c>pickupShelf</c> value coerced to a clean string or null (absent / blank /
    /// non-string / over <see cref="ShelfMax"/> chars / control chars, trimmed + whitespace
    /// collapsed) — nothing printed.
    /// </summary>
    public static string? NormalizeShelf(JsonNode? v)
    {
        if (v is not JsonValue jv || jv.GetValueKind() != System.Text.Json.JsonValueKind.String) return null;
        var s = Ws.Replace(jv.GetValue<string>(), " ").Trim();
        // Length is counted in runes, so a character outside the Basic Multilingual Plane counts
        // once against ShelfMax, while the whitespace collapse runs first so padding never pushes
        // a note over the limit.
        if (s.Length == 0 || s.EnumerateRunes().Count() > ShelfMax) return null;
        // Checked after Ws.Replace, so tabs and newlines are already spaces; what is left here are
        // other C0 controls and DEL, and any one of them drops the whole note.
        return s.Any(ch => ch < 0x20 || ch == 0x7F) ? null : s;
    }

    /// <summary>Handoff extras carried on an order JSON node (absent = empty).</summary>
    public static OrderHandoffExtras FromOrder(JsonNode? order) =>
        order is JsonObject o
            ? OrderHandoff.FromFields(
                cutlery: o["cutlery"],
                pickupCurbside: (o["pickup"] as JsonObject)?["curbside"],
                flatCurbside: o["curbside"],
                pickupShelf: o["pickupShelf"])
            : OrderHandoffExtras.Empty;

    /// <summary>Handoff extras from the raw fields: flattened cutlery, <c>pickup.curbside</c> or flat curbside.</summary>
    public static OrderHandoffExtras FromFields(JsonNode? cutlery, JsonNode? pickupCurbside, JsonNode? flatCurbside = null, JsonNode? pickupShelf = null) =>
        new(
            Cutlery: NormalizeCutlery(cutlery),
            Curbside: NormalizeCurbside(pickupCurbside ?? flatCurbside),
            PickupShelf: NormalizeShelf(pickupShelf));

    /// <summary>Cutlery flat + curbside nested under <c>pickup</c> (+ flat shelf).</summary>
    public static OrderHandoffExtras FromOrderFields(JsonNode? cutlery, JsonNode? pickup, JsonNode? pickupShelf = null) =>
        OrderHandoff.FromFields(cutlery, (pickup as JsonObject)?["curbside"], pickupShelf: pickupShelf);

    /// <summary>Handoff extras of an order file; a missing file gives
    /// <see cref="OrderHandoffExtras.Empty"/>.</summary>
    public static OrderHandoffExtras Of(OrderFile f) =>
        f is { } ord
            ? OrderHandoff.FromFields(ord.Cutlery, ord.Pickup?.Curbside, pickupShelf: ord.PickupShelf)
            : OrderHandoffExtras.Empty;

    /// <summary>
    /// Vehicle line: [Color] [Car] · [Plate] – "Red Lada · А001ВС777", "А001ВС777",
    /// "Red Lada", or "". The <c>·</c> appears only when both sides exist.
    /// </summary>
    public static string VehicleText(OrderCurbside? c)
    {
        if (c is null) return "";
        // Blank parts are filtered out so a missing color leaves no leading space, for example
        // "Lada" rather than " Lada".
        var ver = string.Join(" ", new[] { c.Color, c.Car }.Where(x => !string.IsNullOrEmpty(x))!);
        // ver can be "" when there is no color and no car; the filter then keeps " · " from
        // appearing with an empty side.
        return string.Join(" · ", new[] { ver, c.Plate ?? "" }.Where(x => x.Length > 0));
    }

    /// <summary>
    /// Display summary of a curbside: <c>Red Lada · А001ВС777 · spot 12</c>
    /// (empty when nothing; <paramref name="spotWord"/> is a localized "spot" word).
    /// </summary>
    public static string Summary(OrderCurbside? c, string spotWord)
    {
        if (c is null) return "";
        // Spot uses a null check rather than an empty check; NormalizeCurbside never stores an
        // empty spot, so a present spot always has text.
        var spot = c.Spot is null ? "" : spotWord + " " + c.Spot;
        return string.Join(" · ", new[] { VehicleText(c), spot }.Where(x => x.Length > 0));
    }

    /// <summary>
    /// The lines an order print carries: a curbside line when it has any data or an
    /// <c>arrivedAt</c> (a presence row with neither never prints an empty line), a
    /// cutlery line (<c>0</c> = "no"), and the pickup-shelf line. Order: curbside,
    /// cutlery, shelf.
    /// </summary>
    public static IReadOnlyList<string> PrintLines(OrderHandoffExtras x, HandoffLabels l)
    {
        var lines = new List<string>();
        // Line order is fixed as curbside, then cutlery, then shelf, so the ticket layout does not
        // depend on which fields are present.
        if (x.Curbside is { } c)
        {
            var summary = Summary(c, l.Spot);
            // A curbside that only has arrivedAt still prints, as the bare curbside label with the
            // arrived suffix.
            if (summary.Length > 0 || c.Arrived)
            {
                // An empty Arrived label removes the parenthesised suffix rather than printing
                // "()".
                var arrived = c.Arrived && l.Arrived.Length > 0 ? $" ({l.Arrived})" : "";
                lines.Add(l.Curbside + (summary.Length > 0 ? $": {summary}" : "") + arrived);
            }
        }
        if (x.Cutlery is { } n)
            lines.Add(n == 0 ? l.NoCutlery : $"{l.Cutlery}: {n}");
        if (x.PickupShelf is { } shelf)
            lines.Add(l.Shelf + ": " + shelf);
        return lines;
    }
}

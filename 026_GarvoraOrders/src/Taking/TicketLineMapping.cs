using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Orders.Taking;

/// <summary>
/// BE order detail item (<see cref="OrderItem"/>) → a working <see cref="TicketLine"/>.
/// Lives in Garvora.Orders so both Garvora.Waiter + Garvora.Prepaper can use it without
/// a Garvora.Core→Garvora.Orders dependency hack; Garvora.Core stays free of Orders.
/// </summary>
public static class TicketLineMapping
{
    /// <summary>
    /// Absent collections become empty, blank strings become null, and non-positive course or guest
    /// becomes null. A loaded line therefore compares equal to a fresh add in
    /// MergeTarget/MinusTarget, which test Course and VariantId with ==. Empty modifier lists and
    /// blank prefixes are dropped. A missing status reads "new".
    /// </summary>
    public static TicketLine ToTicketLine(this OrderItem i) => new()
    {
        LineId = i.LineId,
        ItemId = i.ItemId,
        Name = i.ItemName ?? i.ItemId,
        Quantity = i.Quantity,
        SoldByWeight = i.SoldByWeight ?? false,
        ItemPrice = i.ItemPrice,
        Variants = i.Variants ?? new(),
        VariantPrices = i.VariantPrices ?? new(),
        Addons = i.Addons ?? new(),
        AddonPrices = i.AddonPrices ?? new(),
        Modifiers = i.Modifiers?.Where(kv => kv.Value.Count > 0).ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value) ?? new(),
        ModifierPrices = i.ModifierPrices ?? new(),
        ModifierPrefixes = i.ModifierPrefixes?.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value)!
            ?? new(),
        WorkflowStatus = i.WorkflowStatus ?? "new",
        InputValues = i.InputValues ?? new(),
        ComboSelections = i.ComboPicks(),
        Note = i.Note,
        Course = i.Course is > 0 ? i.Course : null,
        Held = i.Held ?? false,
        GuestNo = i.GuestNo is > 0 ? i.GuestNo : null,
        VariantId = string.IsNullOrWhiteSpace(i.VariantId) ? null : i.VariantId,
        KitchenLocked = i.Locked ?? false,
        FiredAt = string.IsNullOrWhiteSpace(i.FiredAt) ? null : i.FiredAt,
        AddedAt = string.IsNullOrWhiteSpace(i.AddedAt) ? null : i.AddedAt,
        ParentLineId = string.IsNullOrWhiteSpace(i.ParentLineId) ? null : i.ParentLineId,
        // Line-item discount rides verbatim (merchant-supplied shape); dropping it here would
        // re-price a discounted line on the next engine round-trip and cancel the 428/override check.
        LineDiscount = LineDiscountOf(i),
        ProviderSub = string.IsNullOrWhiteSpace(i.ProviderSub) ? null : i.ProviderSub,
        // Seller attribution rides verbatim (resolved server-side at PIN-claim); re-dropping it would
        // strip the line off the seller's own /sales/mine and Z-report.
        SellerSub = SellerSubOf(i),
        // The source order's quoted serial (resale pickers) — rides engine round-trips so a
        // recompute / submit of another line doesn't drop it (no second prompt).
        SerialNumber = SerialNumberOf(i),
        // Crawfish/open-price lines: the quoted per-item snapshot + the dish's own tax profile
        // (no itemId to look Items.json up by) round-trip verbatim — absent/invalid ⇒ plain line.
        OpenAmount = ObjectOf(i, "openAmount"),
        OpenTaxProfile = ObjectOf(i, "openAmount") is null ? null : ObjectOf(i, "taxProfile"),
        // A cashier's price-off quote — the prepaper's ticket-dock "♻️ %" marker and the only
        // way a preview ever shows the discount.
        PriceOverride = ObjectOf(i, "priceOverride"),
    };

    /// Object-valued extension field of a wire line — the prepaper ticket engine serializes openAmount /
    /// taxProfile verbatim (only string|number|boolean extension values are rejected).
    public static JsonObject? ObjectOf(OrderItem i, string key)
    {
        // Only a JSON object counts; arrays, strings, numbers and null give null. Each call parses
        // a fresh copy, so the returned node is detached from the wire item.
        if (i.UnknownFields is null || !i.UnknownFields.TryGetValue(key, out var el) || el.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        return JsonNode.Parse(el.GetRawText()) as JsonObject;
    }

    /// The source order's serial (extension field riding every wire line) — see <see cref="TicketLine.SerialNumber"/>.
    public static string? SerialNumberOf(OrderItem i)
    {
        // A non-string serial, such as a number, is ignored rather than converted.
        if (i.UnknownFields is null || !i.UnknownFields.TryGetValue("serialNumber", out var el) || el.ValueKind != System.Text.Json.JsonValueKind.String) return null;
        // The serial is trimmed, and an empty or whitespace-only value maps to null.
        var s = el.GetString()?.Trim();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// Per-line seller sub — the BE extension field is camelCase.
    public static string? SellerSubOf(OrderItem i)
    {
        if (i.UnknownFields is null || !i.UnknownFields.TryGetValue("sellerSub", out var el) || el.ValueKind != System.Text.Json.JsonValueKind.String) return null;
        // Unlike the serial, the seller sub is kept as sent; only a blank value is rejected.
        var s = el.GetString();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// Wire `lineDiscount` → its JsonNode, or null when absent / not a pct-or-amount object
    /// (mirrors the JS `line.lineDiscount && (.pct != null || .amount != null)` guard).
    public static JsonObject? LineDiscountOf(OrderItem i)
    {
        if (i.UnknownFields is null || !i.UnknownFields.TryGetValue("lineDiscount", out var el) || el.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        if (JsonNode.Parse(el.GetRawText()) is not JsonObject d) return null;
        // An object with neither key, or with both set to JSON null, counts as no discount.
        return d["pct"] is not null || d["amount"] is not null ? d : null;
    }

    /// Combo picks to round-trip on the wire. Engine pricing sums variants + rate pricingModifiers
    /// but NOT combo picks — so for an automatic ("need") combo, where option picks change the
    /// price, the line delta (total ÷ qty − server unit base) is folded onto the first pick's
    /// priceDelta (see TicketLine.ComboSelections). That keeps a waiter-side recompute (another
    /// fired line added/sent) from snapping the total back to the menu price. Manual combos already
    /// ride Variants (the `${slot}_combo` variant priceDelta) and pass through unchanged. Picks
    /// missing their core fields (placeholder rows hand-edited orders carry) are dropped rather
    /// than shipped invalid.
    public static IReadOnlyList<OrderComboSelection> ComboPicks(this OrderItem i)
    {
        // Picks lacking a slot or item id are dropped first, so the folded delta lands on the
        // first valid pick.
        var picks = (i.ComboSelections ?? new()).Where(c => !string.IsNullOrWhiteSpace(c.SlotId) && !string.IsNullOrWhiteSpace(c.ItemId)).ToList();
        // Picks are returned unchanged when there are none, when any already carries a delta (so
        // it is never folded twice), or when quantity is 0 or less, which also avoids dividing by
        // zero.
        if (picks.Count == 0 || picks.Any(c => c.PriceDelta is not null) || i.Quantity <= 0) return picks;
        // Unit base is the item price, plus all variant prices, plus the prices of listed addons
        // (unpriced ones count 0), plus modifier prices and input-value deltas.
        var baseUnit = i.ItemPrice + (i.VariantPrices?.Values.Sum() ?? 0) + (i.Addons?.Sum(a => i.AddonPrices?.GetValueOrDefault(a) ?? 0) ?? 0)
            + (i.ModifierPrices?.Values.Sum() ?? 0) + (i.InputValues ?? new()).Sum(iv => iv.PriceDelta ?? 0);
        // For example, total 27 at quantity 2 over a base of 12 gives 13.5 − 12 = 1.50, rounded to
        // cents with halves away from zero.
        var extra = Math.Round(i.TotalPrice / i.Quantity - baseUnit, 2, MidpointRounding.AwayFromZero);
        // Only a positive difference is folded; zero or negative leaves the picks without a delta.
        if (extra > 0) picks[0] = picks[0] with { PriceDelta = extra };
        return picks;
    }
}

using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Orders.Taking;

/// <summary>One ticket line held client‑side during tableside taking. ``lineId`` makes a given row
/// editable/removable even with duplicates.</summary>
public sealed record TicketLine
{
    public required string LineId { get; init; }
    public required string ItemId { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// A double, so sold-by-weight lines can hold fractional weights.
    /// </summary>
    public double Quantity { get; init; } = 1;
    /// <summary>Whether this line is sold by weight; the quantity is then a weight in the item's unit. Sent on the
    /// order item as ``soldByWeight``.</summary>
    public bool SoldByWeight { get; init; }
    /// <summary>Base item price; option, modifier and combo deltas are added in <see cref="UnitPrice"/>.</summary>
    public double ItemPrice { get; init; }
    public IReadOnlyDictionary<string, string> Variants { get; init; } = new Dictionary<string, string>();
    /// <summary>Per option id: the price delta selected for this line.</summary>
    public IReadOnlyDictionary<string, double> VariantPrices { get; init; } = new Dictionary<string, double>();
    public IReadOnlyList<string> Addons { get; init; } = System.Array.Empty<string>();
    public IReadOnlyDictionary<string, double> AddonPrices { get; init; } = new Dictionary<string, double>();
    /// <summary>Modifier picks grouped by group id (id → option ids) — the group is used to look up
    /// <see cref="OptionNames"/>.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Modifiers { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>();
    /// <summary>Per option id: the modifier price delta. Summed into <see cref="UnitPrice"/>.</summary>
    public IReadOnlyDictionary<string, double> ModifierPrices { get; init; } = new Dictionary<string, double>();
    /// <summary>Modifier prefixes sent with the order item as ``modifierPrefixes``.</summary>
    public IReadOnlyDictionary<string, string> ModifierPrefixes { get; init; } = new Dictionary<string, string>();
    /// <summary>optionId → display name for every chosen option id. Variants/Addons/Modifiers carry opaque ids
    /// only, so the name is snapshotted per line rather than resolved against the live catalog.</summary>
    public IReadOnlyDictionary<string, string> OptionNames { get; init; } = new Dictionary<string, string>();
    /// <summary>Sent‑state marker. Defaults to "new" for local lines.</summary>
    public string WorkflowStatus { get; init; } = "new";
    public string? Note { get; init; }
    public int? Course { get; init; }
    public bool Held { get; init; }
    /// <summary>1‑based guest seat this item belongs to (split‑by‑guest); null/0 = table‑level.</summary>
    public int? GuestNo { get; init; }
    /// <summary>The variant chosen on this line, if any.</summary>
    public string? VariantId { get; init; }
    public string? MarkingCode { get; init; }
    public IReadOnlyList<OrderInputValue> InputValues { get; init; } = System.Array.Empty<OrderInputValue>();
    public IReadOnlyList<OrderComboSelection> ComboSelections { get; init; } = System.Array.Empty<OrderComboSelection>();
    /// <summary>True once sent to the kitchen.</summary>
    public bool KitchenLocked { get; init; }
    /// <summary>Opaque ISO‑8601 stamp of the fire this line went out on (caller’s clock).</summary>
    public string? FiredAt { get; init; }
    /// <summary>Opaque ISO‑8601 stamp of when this line joined the cart (caller’s clock).</summary>
    public string? AddedAt { get; init; }
    /// <summary>Set on the auto companion rider of a bundle — the lineId of its parent. Null for normal and parent lines.</summary>
    public string? ParentLineId { get; init; }
    /// <summary>Manual line discount: ``pct`` or ``amount``, clamped to the gross total. Optional — lines without
    /// it are sent unchanged.</summary>
    public JsonObject? LineDiscount { get; init; }
    public string? ProviderSub { get; init; }
    /// <summary>Serial number recorded on the line; sent trimmed and omitted when empty.</summary>
    public string? SerialNumber { get; init; }
    public string? SellerSub { get; init; }
    /// <summary>Open‑amount identity and its tax profile. Null on ordinary lines.</summary>
    public JsonObject? OpenAmount { get; init; }
    public JsonObject? OpenTaxProfile { get; init; }
    /// <summary>Per‑line price override, sent as ``priceOverride``. Null on ordinary lines.</summary>
    public JsonObject? PriceOverride { get; init; }
    /// <summary>True for an open‑amount line (the ``open:`` id prefix or an ``openAmount`` mark).</summary>
    public bool IsOpenAmount => OpenAmount is not null || ItemId.StartsWith("open:", System.StringComparison.Ordinal);

    /// <summary>True for the auto companion rider of a bundle.</summary>
    public bool IsCompanion => !string.IsNullOrWhiteSpace(ParentLineId);

    /// <summary>
    /// The base price plus every variant, add-on, modifier and combo delta; a combo slot without a
    /// delta adds 0. Input-value deltas are sent in the payload but not summed here.
    /// </summary>
    public double UnitPrice => ItemPrice + VariantPrices.Values.Sum()
        + AddonPrices.Values.Sum() + ModifierPrices.Values.Sum()
        + ComboSelections.Sum(c => c.PriceDelta ?? 0);
    /// <summary>
    /// Not rounded. Base 8 + variant 1.5 + add-on 0.5 = 10; a sold-by-weight quantity of 0.35 gives
    /// 3.5.
    /// </summary>
    public double GrossTotal => UnitPrice * Quantity;
    /// <summary>Discount amount actually applied, never above the gross total and never negative.</summary>
    public double LineDiscountAmount => LineDiscountOf(LineDiscount, GrossTotal);

    /// <summary>Discount value from a stored lineDiscount object: ``pct`` derives the amount from the gross when
    /// present, otherwise ``amount`` is used. Rounded to two decimals and clamped to [0, gross]; 0 for null/garbage.</summary>
    public static double LineDiscountOf(JsonObject? d, double gross)
    {
        // A zero or negative gross (zero quantity, or deltas below zero) never gets a discount, so
        // the clamp range below is never inverted.
        if (d is null || gross <= 0) return 0;
        // Percent takes precedence: when ``pct`` is a valid number, ``amount`` is ignored. Gross
        // 12.50 with pct 10 gives 1.25.
        var amount = JsonNum(d["pct"]) is { } p ? gross * p / 100d
            : JsonNum(d["amount"]) ?? 0;
        // The amount is rounded to cents before clamping, so gross 10 with pct 33.333 gives 3.33,
        // amount 12 gives 10, and a negative amount gives 0.
        return System.Math.Min(gross, System.Math.Max(0, System.Math.Round(amount * 100, System.MidpointRounding.AwayFromZero) / 100));
    }
    /// <summary>
    /// With no discount object the gross passes through untouched. Otherwise the subtracted amount
    /// is already clamped, so a positive gross never drops below 0.
    /// </summary>
    public double LineTotal => LineDiscount is null ? GrossTotal : GrossTotal - LineDiscountAmount;

    /// <summary>Body for the order-item endpoint.</summary>
    public JsonObject ToOrderItemJson()
    {
        // ``itemPrice`` is the bare base price and ``totalPrice`` is the discounted line total,
        // not unit price times quantity.
        var o = new JsonObject {
            ["lineId"] = LineId, ["itemId"] = ItemId, ["itemName"] = Name,
            ["quantity"] = Quantity, ["itemPrice"] = ItemPrice, ["totalPrice"] = LineTotal,
            ["workflowStatus"] = WorkflowStatus
        };
        if (VariantId is not null) o["variantId"] = VariantId;
        if (SoldByWeight) o["soldByWeight"] = true;
        if (Variants.Count > 0)
        {
            o["variants"] = Obj(Variants.ToDictionary(kv => kv.Key, kv => (JsonNode?)kv.Value));
            // Variant prices travel only with variants; when Variants is empty both keys are
            // omitted.
            o["variantPrices"] = Obj(VariantPrices.ToDictionary(kv => kv.Key, kv => (JsonNode?)kv.Value));
        }
        if (Addons.Count > 0)
        {
            o["addons"] = new JsonArray(Addons.Select(a => (JsonNode?)a).ToArray());
            o["addonPrices"] = Obj(AddonPrices.ToDictionary(kv => kv.Key, kv => (JsonNode?)kv.Value));
        }
        if (Modifiers.Count > 0)
        {
            o["modifiers"] = Obj(Modifiers.ToDictionary(kv => kv.Key,
                kv => (JsonNode?)new JsonArray(kv.Value.Select(v => (JsonNode?)v).ToArray())));
            // Modifier prices and prefixes are sent only inside a non-empty Modifiers block.
            if (ModifierPrices.Count > 0)
                o["modifierPrices"] = Obj(ModifierPrices.ToDictionary(kv => kv.Key, kv => (JsonNode?)kv.Value));
            if (ModifierPrefixes.Count > 0)
                o["modifierPrefixes"] = Obj(ModifierPrefixes.ToDictionary(kv => kv.Key,
                    kv => (JsonNode?)kv.Value));
        }
        if (MarkingCode is not null) o["markingCode"] = MarkingCode;
        // A whitespace-only note is omitted rather than sent empty.
        var noteT = Note?.Trim();
        if (!string.IsNullOrEmpty(noteT)) o["note"] = noteT;
        if (Course is int crs) o["course"] = crs;
        if (Held) o["held"] = true;
        // Seat 0 or below counts as table-level and is left out.
        if (GuestNo is int gn && gn > 0) o["guestNo"] = gn;
        if (!string.IsNullOrWhiteSpace(ParentLineId)) o["parentLineId"] = ParentLineId;
        if (InputValues.Count > 0)
            o["inputValues"] = new JsonArray(InputValues.Select(InputValueJson).ToArray());
        if (ComboSelections.Count > 0)
            o["comboSelections"] = new JsonArray(ComboSelections.Select(ComboJson).ToArray());
        // A JsonNode can belong to only one parent. Cloning keeps the stored object usable, and
        // later payload edits cannot reach the line.
        if (LineDiscount is not null) o["lineDiscount"] = LineDiscount.DeepClone();
        if (!string.IsNullOrWhiteSpace(ProviderSub)) o["providerSub"] = ProviderSub;
        var serialT = SerialNumber?.Trim();
        if (!string.IsNullOrEmpty(serialT)) o["serialNumber"] = serialT;
        if (!string.IsNullOrWhiteSpace(SellerSub)) o["sellerSub"] = SellerSub;
        if (OpenAmount is not null)
        {
            // ``itemType`` is set only by an OpenAmount object. An ``open:`` item id alone is sent
            // as an ordinary item.
            o["itemType"] = "open";
            // An empty tax profile object is not sent.
            if (OpenTaxProfile is { Count: > 0 }) o["taxProfile"] = OpenTaxProfile.DeepClone();
            o["openAmount"] = OpenAmount.DeepClone();
        }
        if (PriceOverride is not null) o["priceOverride"] = PriceOverride.DeepClone();
        return o;
    }

    /// <summary>One combo selection for the order-item payload: slot + item id (+ name and price delta when
    /// present).</summary>
    private static JsonNode? ComboJson(OrderComboSelection c)
    {
        var o = new JsonObject { ["slotId"] = c.SlotId, ["itemId"] = c.ItemId };
        if (c.Name is not null) o["name"] = c.Name;
        if (c.PriceDelta is double d) o["priceDelta"] = d;
        return o;
    }

    /// <summary>One input value for the order-item payload: field id plus whichever optional fields are set.</summary>
    private static JsonNode? InputValueJson(OrderInputValue iv)
    {
        var o = new JsonObject { ["fieldId"] = iv.FieldId };
        if (iv.Label is not null) o["label"] = iv.Label;
        if (iv.Type is not null) o["type"] = iv.Type;
        if (iv.Value is not null) o["value"] = iv.Value;
        if (iv.FileKey is not null) o["fileKey"] = iv.FileKey;
        if (iv.FileMime is not null) o["fileMime"] = iv.FileMime;
        if (iv.FileSize is long sz) o["fileSize"] = sz;
        if (iv.PriceDelta is double d) o["priceDelta"] = d;
        return o;
    }
    /// <summary>Readable option labels for the line, resolved from <see cref="OptionNames"/>.</summary>
    public string OptionsText()
    {
        var parts = new List<string>();
        // Order of labels: chosen variant, variant values, add-ons, modifiers, then combo picks.
        if (VariantId is not null && OptionNames.TryGetValue(VariantId, out var v)) parts.Add(v);
        foreach (var id in Variants.Values)
            if (OptionNames.TryGetValue(id, out var n)) parts.Add(n);
        foreach (var id in Addons)
            if (OptionNames.TryGetValue(id, out var n)) parts.Add(n);
        parts.AddRange(ModifierOptionNames());
        // Unlike the other options, combo picks fall back to the raw item id when they have no
        // name.
        parts.AddRange(ComboSelections.Select(c => "▸ " + (c.Name ?? c.ItemId)));
        return string.Join(", ", parts);
    }

    /// <summary>Display names of the chosen modifier options. ``OptionNames`` is looked up per group
    /// (``{group}:{id}``) first, then by the bare id. Unresolvable ids are skipped — the raw id is never shown.</summary>
    public IReadOnlyList<string> ModifierOptionNames()
    {
        var o = new List<string>();
        foreach (var kv in Modifiers)
            foreach (var id in kv.Value)
                if (OptionNames.TryGetValue(kv.Key + ":" + id, out var n)
                    || OptionNames.TryGetValue(id, out n)) o.Add(n);
        return o;
    }

    /// <summary>
    /// Copies the entries into a fresh object so the JsonObject owns each value node.
    /// </summary>
    private static JsonObject Obj(Dictionary<string, JsonNode?> d) { var o = new JsonObject(); foreach (var (k, v) in d) o[k] = v; return o; }

    /// <summary>Strict finite‑number read for lineDiscount values (null for NaN/±∞/non‑number).</summary>
    internal static double? JsonNum(JsonNode? n)
        => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
           && double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
           && double.IsFinite(d) ? d : null;
}

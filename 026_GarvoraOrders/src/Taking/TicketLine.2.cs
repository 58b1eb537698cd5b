using System.Text.Json.Nodes;

namespace Garvora.Orders.Taking;

/// <summary>
/// One line on the waiter's ticket, written as an entry of the order's
/// items JSON array.
///
/// Option <b>ids</b> travel to the backend; <b>names and prices</b> travel
/// along purely so the ticket can be re-rendered without extra lookups
/// (the maps below).
/// </summary>
public sealed record TicketLine
{
    public required string LineId { get; init; }
    public required string ItemId { get; init; }
    public required string Name { get; init; }
    public double Quantity { get; init; } = 1;

    /// <summary>Priced at <see cref="Quantity"/> kg.</summary>
    public bool SoldByWeight { get; init; }

    /// <summary>Base item price, before any option deltas.</summary>
    public double ItemPrice { get; init; }

    public IReadOnlyDictionary<string, string> Variants { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, double> VariantPrices { get; init; } = new Dictionary<string, double>();
    public IReadOnlyList<string> Addons { get; init; } = [];
    public IReadOnlyDictionary<string, double> AddonPrices { get; init; } = new Dictionary<string, double>();
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Modifiers { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
    public IReadOnlyDictionary<string, double> ModifierPrices { get; init; } = new Dictionary<string, double>();
    public IReadOnlyDictionary<string, string> ModifierPrefixes { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> OptionNames { get; init; } = new Dictionary<string, string>();

    /// <summary>Line state; a fresh line starts as <c>"new"</c>.</summary>
    public string WorkflowStatus { get; init; } = "new";

    /// <summary>Per-line kitchen note.</summary>
    public string? Note { get; init; }

    /// <summary>Course number.</summary>
    public int? Course { get; init; }

    /// <summary>Line on hold.</summary>
    public bool Held { get; init; }

    /// <summary>Seat number; sent only when positive.</summary>
    public int? GuestNo { get; init; }

    public string? VariantId { get; init; }
    public string? MarkingCode { get; init; }
    public IReadOnlyList<Garvora.Core.Models.OrderInputValue> InputValues { get; init; } = [];
    public IReadOnlyList<Garvora.Core.Models.OrderComboSelection> ComboSelections { get; init; } = [];

    public bool KitchenLocked { get; init; }

    public string? FiredAt { get; init; }

    public string? AddedAt { get; init; }

    /// <summary>
    /// The bundle parent line's <see cref="LineId"/> — only the companion side carries it.
    /// </summary>
    public string? ParentLineId { get; init; }

    /// <summary>An add-on line of a bundle.</summary>
    public bool IsCompanion => !string.IsNullOrWhiteSpace(ParentLineId);

    /// <summary>
    /// Unit price: base + every option's and combo selection's delta,
    /// so the UI can show totals before the save.
    /// </summary>
    public double UnitPrice =>
        ItemPrice
        + VariantPrices.Values.Sum()
        + AddonPrices.Values.Sum()
        + ModifierPrices.Values.Sum()
        + ComboSelections.Sum(c => c.PriceDelta ?? 0);

    /// <summary>
    /// Quantity is in kg for weight-priced items, so the total scales the same way. For example,
    /// ItemPrice 10 plus a 2 variant delta and a 1.5 addon delta at Quantity 3 gives a UnitPrice of
    /// 13.5 and a LineTotal of 40.5.
    /// </summary>
    public double LineTotal => UnitPrice * Quantity;

    /// <summary>
    /// Shape of an entry in the order's items JSON array:
    /// <c>{ lineId, itemId, itemName, quantity, itemPrice, totalPrice, workflowStatus, variants, variantPrices, addons, addonPrices, modifiers, modifierPrices, modifierPrefixes }</c>.
    /// </summary>
    public JsonObject ToOrderItemJson()
    {
        // totalPrice is derived from the current option and combo deltas each time this is called,
        // so it always matches UnitPrice times Quantity at that moment.
        var json = new JsonObject
        {
            ["lineId"] = LineId,
            ["itemId"] = ItemId,
            ["itemName"] = Name,
            ["quantity"] = Quantity,
            ["itemPrice"] = ItemPrice,
            ["totalPrice"] = LineTotal,
            ["workflowStatus"] = WorkflowStatus,
        };

        if (VariantId is not null) json["variantId"] = VariantId;
        if (SoldByWeight) json["soldByWeight"] = true;

        if (Variants.Count > 0)
        {
            // variantPrices is only written alongside a non-empty Variants map. Prices held
            // without any variant selection do not reach the JSON, although UnitPrice still counts
            // them.
            json["variants"] = Obj(Variants.ToDictionary(kv => kv.Key, kv => (JsonNode?)kv.Value));
            json["variantPrices"] = Obj(VariantPrices.ToDictionary(kv => kv.Key, kv => (JsonNode?)kv.Value));
        }

        if (Addons.Count > 0)
        {
            json["addons"] = new JsonArray([.. Addons.Select(a => (JsonNode?)a)]);
            // addonPrices is keyed separately from the Addons list, so an addon with no price
            // entry is sent with no delta.
            json["addonPrices"] = Obj(AddonPrices.ToDictionary(kv => kv.Key, kv => (JsonNode?)kv.Value));
        }

        if (Modifiers.Count > 0)
        {
            // Prices and prefixes are only emitted inside this branch. With no modifiers selected,
            // neither map is written even if it holds entries.
            json["modifiers"] = Obj(Modifiers.ToDictionary(
                kv => kv.Key,
                kv => (JsonNode?)new JsonArray([.. kv.Value.Select(v => (JsonNode?)v)])));
            // Sparse: only written when there are entries.
            if (ModifierPrices.Count > 0)
                json["modifierPrices"] = Obj(ModifierPrices.ToDictionary(kv => kv.Key, kv => (JsonNode?)kv.Value));
            if (ModifierPrefixes.Count > 0)
                json["modifierPrefixes"] = Obj(ModifierPrefixes.ToDictionary(kv => kv.Key, kv => (JsonNode?)kv.Value));
        }

        if (MarkingCode is not null) json["markingCode"] = MarkingCode;

        // A note that is empty or only whitespace after trimming is left out, not sent as an empty
        // string.
        var note = Note?.Trim();
        if (!string.IsNullOrEmpty(note)) json["note"] = note;
        // Course 0 is still written; only null is skipped.
        if (Course is { } c) json["course"] = c;
        if (Held) json["held"] = true;
        // A seat of zero or below, like a null seat, is omitted.
        if (GuestNo is > 0) json["guestNo"] = GuestNo.Value;

        // The bundle link, only set on a companion.
        if (!string.IsNullOrWhiteSpace(ParentLineId)) json["parentLineId"] = ParentLineId;

        if (InputValues.Count > 0)
            json["inputValues"] = new JsonArray([.. InputValues.Select(a => (JsonNode?)InputValueJson(a))]);
        if (ComboSelections.Count > 0)
            json["comboSelections"] = new JsonArray([.. ComboSelections.Select(a => (JsonNode?)ComboJson(a))]);

        return json;
    }

    /// <summary>
    /// Optional fields are left out when null rather than written as JSON null, so the backend sees
    /// missing keys.
    /// </summary>
    private static JsonNode? ComboJson(Garvora.Core.Models.OrderComboSelection c)
    {
        var o = new JsonObject { ["slotId"] = c.SlotId, ["itemId"] = c.ItemId };
        if (c.Name is not null) o["name"] = c.Name;
        if (c.PriceDelta is { } d) o["priceDelta"] = d;
        return o;
    }

    /// <summary>
    /// fieldId is always written, and every other field only when it has a value.
    /// </summary>
    private static JsonNode? InputValueJson(Garvora.Core.Models.OrderInputValue iv)
    {
        var o = new JsonObject { ["fieldId"] = iv.FieldId };
        if (iv.Label is not null) o["label"] = iv.Label;
        if (iv.Type is not null) o["type"] = iv.Type;
        if (iv.Value is not null) o["value"] = iv.Value;
        if (iv.FileKey is not null) o["fileKey"] = iv.FileKey;
        if (iv.FileMime is not null) o["fileMime"] = iv.FileMime;
        if (iv.FileSize is { } fs) o["fileSize"] = fs;
        if (iv.PriceDelta is { } d) o["priceDelta"] = d;
        return o;
    }

    /// <summary>Readable options summary for the receipt/kitchen print.</summary>
    public string OptionsText()
    {
        var parts = new List<string>();
        // The order here is the print order: the variant id, then variant values, addons,
        // modifiers and combo picks. Ids without an entry in OptionNames are dropped silently.
        if (VariantId is not null && OptionNames.TryGetValue(VariantId, out var vn)) parts.Add(vn);
        foreach (var v in Variants.Values)
            if (OptionNames.TryGetValue(v, out var n)) parts.Add(n);
        foreach (var a in Addons)
            if (OptionNames.TryGetValue(a, out var n)) parts.Add(n);
        parts.AddRange(ModifierOptionNames());
        // A combo pick always appears, falling back to its ItemId when it has no name.
        parts.AddRange(ComboSelections.Select(c => "▸ " + (c.Name ?? c.ItemId)));
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Human names for the selected modifiers. Modifier ids can collide across groups, so names
    /// are looked up per (group, id) first, before falling back to a bare id lookup.
    /// </summary>
    public IReadOnlyList<string> ModifierOptionNames() =>
        [.. Modifiers.SelectMany(kv => kv.Value
            .Select(id => OptionNames.TryGetValue(kv.Key + ":" + id, out var n) ? n : OptionNames.GetValueOrDefault(id))
            .OfType<string>())];

    /// <summary>
    /// Each value is a freshly created node, so attaching it to the new object never finds it
    /// already owned by another parent.
    /// </summary>
    private static JsonObject Obj(Dictionary<string, JsonNode?> d)
    {
        var o = new JsonObject();
        foreach (var (k, v) in d) o[k] = v;
        return o;
    }
}

using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>
/// One catalog product as the label workspace sees it — the local projection of a <c>varys:product</c> VMAC, the POS peer of the terminal's
/// <see cref="Garvora.Pos.Scan.ScanProduct"/> (pulled by the same sweep). Read-only snapshot — nothing here owns the catalog.
/// </summary>
/// <param name="Id">The product slot key — the VMAC slot token (the product's durable id), not a number.</param>
/// <param name="ShelfLife">The full shelfLife object when present ({ value, unit }); kept so a real save can write it back verbatim.</param>
public sealed record LabelProduct
{
    /// <summary>Print name for a target locale — <c>nameTranslations[locale]</c> when present, else the default <see cref="Name"/> — the POS peer of the terminal's
    /// <c>PosLabelPrintWorkspace.LabelProduct.DisplayName</c>. The same per-language table the terminal's menutheque label field carries, so one catalog entry prints in
    /// every language the store runs.</summary>
    public string DisplayName(string? locale) =>
        locale is { Length: > 0 } && NameTranslations is { } translations && translations.TryGetValue(locale, out var native) && !string.IsNullOrEmpty(native)
            ? native
            : Name;

    public required string Id { get; init; }
    /// <summary>The TS <c>kind</c> — <c>ingredient</c> | <c>raw</c> | <c>semiFinished</c> | <c>dish</c>. The POS taxonomy carries no finer subtype, so the Electron
    /// "subtype" field the legacy renderer kept is absent and omitted from the renderer view rather than left all-null.</summary>
    public string? Kind { get; init; }
    /// <summary>
    /// The empty default keeps DisplayName from ever returning null, even when the record has no
    /// name.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>The per-language name table <c>{locale → name}</c> the sync-down reads off <c>varys:product.data.nameTranslations</c> — the POS peer of the terminal's
    /// <c>PosLabelPrintWorkspace.LabelProduct.NameTranslations</c>. <c>null</c> for a product that never carried one (it falls back to <see cref="Name"/>); the label's menu
    /// language picks one (<see cref="DisplayName"/>).</summary>
    public IReadOnlyDictionary<string, string>? NameTranslations { get; init; }
    public string? LabelName { get; init; }
    /// <summary>
    /// This matches the fallback Parse applies when the unit is missing or not a string.
    /// </summary>
    public string Unit { get; init; } = "pcs";
    public string? UnitName { get; init; }
    public string? Category { get; init; }
    public string? StorageCondition { get; init; }
    public double? ShelfLifeDays { get; init; }
    public JsonNode? ShelfLife { get; init; }
    public string? PreferredSupplierId { get; init; }
    /// <summary>The barcode chips in list order (a product can carry several barcodes, but the label prints only one): the FIRST entry
    /// is what BOTH the label workspace's chip and a save's write-back use — the same one the terminal ui.js prints. <c>barcodeValue</c> (under
    /// <c>data</c>) is accessory metadata, not overlay state; see the SHAPE comment in labels_service.dart.</summary>
    public IReadOnlyList<string> Barcodes { get; init; } = Array.Empty<string>();
    public double? Price { get; init; }
    public JsonNode? PriceOverride { get; init; }
    /// <summary>The POS <c>menuItemId</c> — the link from a saleable product to its sell-price record (<c>varys:catalog.data.prices.{menuItemId}.{slip|eat}</c>);
    /// for a dish with no variant it is the product id itself (the engine's "default row" rule).</summary>
    public string? MenuItemId { get; init; }
    /// <summary>The POS <c>variantId</c> — the portion row a saleable product refines, or <c>null</c> for "the item itself"; a catalog sell-price edit
    /// targets the variant's row when this names one (the POS mirror of the terminal's grocery override).</summary>
    public string? VariantId { get; init; }
    /// <summary>True when the catalog archived the product (<c>data.archived: true</c>) — a DELIBERATE staleness filter, not a defect: the terminal excludes it from the
    /// scan cache and POS must the same, else an edit saves a price for a product the terminal can no longer see and the next sweep DELETE-reaps that price.</summary>
    public bool Archived { get; init; }

    /// <summary>True when the product links to a sell-price record — a dish, or one naming a menu item or a variant.</summary>
    public bool CatalogLinked => Kind == "dish" || !string.IsNullOrEmpty(MenuItemId) || !string.IsNullOrEmpty(VariantId);

    /// <summary>The menu item whose sell price this product carries — its <see cref="MenuItemId"/>, else its own id for a dish with no variant.</summary>
    public string? CatalogItemId =>
        !string.IsNullOrEmpty(MenuItemId) ? MenuItemId
        : Kind == "dish" && string.IsNullOrEmpty(VariantId) ? Id
        : null;

    /// <summary>
    /// Only a JSON string counts, and a number or bool under the key reads as null rather than
    /// being converted, so a numeric id falls back to the slot key.
    /// </summary>
    static string? Str(JsonObject o, string k) => o[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;
    static double? Num(JsonObject o, string k) => PosLabelSettingsRules.Number(o[k]);

    /// <summary>Parse one <c>varys:product</c> VMAC node (envelope {data: {…}, integrityHash}) — the POS peer of Flutter <c>LabelProduct.parse</c>.</summary>
    public static LabelProduct? Parse(string key, JsonNode? node)
    {
        // Any node that is not a JSON object yields null, and callers skip it rather than getting
        // an empty product.
        if (node is not JsonObject env) return null;
        var ent = env["data"] as JsonObject ?? env;
        var barcodes = new List<string>();
        if (ent["barcodes"] is JsonArray bcs) foreach (var b in bcs)
            if (b is JsonValue bv && bv.GetValueKind() == System.Text.Json.JsonValueKind.String)
            {
                var s = bv.GetValue<string>().Trim();
                // Values are trimmed before the duplicate check, so padded copies of one barcode
                // collapse to one entry. First-seen order is kept, and that keeps the first chip
                // the first distinct barcode in the record.
                if (s.Length > 0 && !barcodes.Contains(s)) barcodes.Add(s);
            }
        // Legacy single-barcode rows → the list view (Flutter parity).
        if (barcodes.Count == 0 && Str(ent, "barcode") is { } legacy && legacy.Trim().Length > 0) barcodes.Add(legacy.Trim());
        Dictionary<string, string>? nameTranslations = null;
        if (ent["nameTranslations"] is JsonObject nt)
        {
            // Locale keys are matched case-sensitively, so DisplayName finds a translation only
            // when the caller passes the exact key spelling stored in the catalog.
            nameTranslations = new Dictionary<string, string>(StringComparer.Ordinal);
            // Entries that are not strings are dropped. An empty string is still stored, but
            // DisplayName treats it as absent and prints Name.
            foreach (var (locale, v) in nt)
                if (v is JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.String) nameTranslations[locale] = jv.GetValue<string>();
        }
        // Id falls back to the slot key when the record has no string id. Kind is trimmed so a
        // padded "dish" still drives CatalogLinked and CatalogItemId. Archived is set only by a
        // literal JSON true, so "true" as a string or 1 reads as not archived. ShelfLife and
        // PriceOverride are deep-cloned because a JsonNode can belong to only one parent; the
        // copies can be attached to a new document on write-back, and later edits to the source
        // node never reach this snapshot.
        var product = new LabelProduct
        {
            Id = Str(ent, "id") ?? key,
            Kind = Str(ent, "kind")?.Trim(),
            Name = Str(ent, "name") ?? "",
            NameTranslations = nameTranslations,
            LabelName = Str(ent, "labelName"),
            Unit = Str(ent, "unit") ?? "pcs",
            UnitName = Str(ent, "unitName"),
            Category = Str(ent, "category"),
            StorageCondition = Str(ent, "storageCondition"),
            ShelfLifeDays = Num(ent, "shelfLifeDays"),
            ShelfLife = ent["shelfLife"]?.DeepClone(),
            PreferredSupplierId = Str(ent, "preferredSupplierId"),
            Barcodes = barcodes,
            Price = Num(ent, "price"),
            PriceOverride = ent["priceOverride"]?.DeepClone(),
            MenuItemId = Str(ent, "menuItemId"),
            VariantId = Str(ent, "variantId"),
            Archived = ent["archived"] is JsonValue av && av.GetValueKind() == System.Text.Json.JsonValueKind.True,
        };
        return product;
    }

    /// <summary>The renderer-view JSON for this product — the POS peer of the terminal web's <c>posScanProductJson</c>, which feeds the fragment, word and
    /// template renderers: the engine derives every number on the label (kg/L prices, compare-at, the Odoo barcode value) off this one payload, so the label print and the
    /// terminal scan print can never do arithmetic differently (ui.js header contract).</summary>
    public Garvora.Pos.Scan.ScanProduct AsScan() => new(Id)
    {
        Kind = Kind, Price = Price, PriceOverride = PriceOverride, MenuItemId = MenuItemId, VariantId = VariantId,
    };
}

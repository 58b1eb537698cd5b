using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Menu;

/// <summary>
/// Apply du miroir `nesto.inventory.v1` depuis un dish.
/// Porté depuis <c>inventory-mirror.ts</c> (l3/, mai 2026).
/// </summary>
public static class InventoryMirror
{
    /// <summary>
    /// Applique le snapshot du dish suffixé au miroir. Un produit non suivi
    /// devient une pierre tombale archivée ; jamais publié, il ne crée rien.
    /// </summary>
    public static JsonObject? Apply(JsonObject? existing, string itemId, string name,
                                    IReadOnlyDictionary<string, string> nameTranslations,
                                    DishProductAttrs attrs, bool trackStock, string nowIso)
    {
        JsonObject products = existing?["products"] is JsonObject p ? Wire.CloneObj(p) : new JsonObject();
        var cur = products[itemId] as JsonObject;
        if (trackStock)
        {
            // Built fresh, so re-tracking drops an earlier archived flag and any attribute now
            // unset.
            var row = new JsonObject
            {
                ["id"] = itemId, ["kind"] = "dish",
                ["name"] = name,
            };
            if (nameTranslations.Count > 0) row["nameTranslations"] = Wire.MapJson(nameTranslations);
            row["unit"] = attrs.Unit;
            if (attrs.MinQty is { } mn) row["minQty"] = mn;
            if (attrs.ParLevel is { } par) row["parLevel"] = par;
            // Whitespace-only barcodes are left out.
            string? bc = attrs.Barcode?.Trim();
            if (bc is { Length: > 0 }) row["barcode"] = bc;
            if (attrs.ShelfLifeDays is { } sh) row["shelfLifeDays"] = sh;
            if (!string.IsNullOrWhiteSpace(attrs.StorageCondition)) row["storageCondition"] = attrs.StorageCondition;
            // Keeps the first createdAt across updates; a new item or a row lacking it gets
            // nowIso.
            row["createdAt"] = cur != null ? Wire.Str(cur, "createdAt") ?? nowIso : nowIso;
            products[itemId] = row;
        }
        else if (cur != null)
        {
            // Keeps every earlier field; archived is skipped in the copy and set last, so it
            // always ends true.
            var tombstone = new JsonObject();
            foreach (var (k, v) in cur)
                if (k != "archived") tombstone[k] = Wire.Clone(v);
            tombstone["archived"] = true;
            products[itemId] = tombstone;
        }
        else return null;   // non suivi & jamais publié
        // updatedAt is bumped even when the row is unchanged.
        return new JsonObject
        {
            ["version"] = 1,
            ["products"] = products,
            ["updatedAt"] = nowIso,
        };
    }
}

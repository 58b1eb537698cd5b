using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Menu;

/// <summary>
/// Mirrors curated menu rows into the inventory catalog (products.json): track a dish as stock, or archive its
/// product when it is no longer tracked. Pure so it is unit-testable.
/// </summary>
public static class InventoryMirror
{
    /// <summary>
    /// The new catalog JSON, or null when nothing needs to change (untracking a dish that was never tracked —
    /// a spurious change would re-sync). Tracking factors only minQty/parLevel/barcode/shelfLifeDays/
    /// storageCondition + unit/nameTranslations. itemId is the dish id.
    /// </summary>
    public static JsonObject? Apply(JsonObject? existing, string itemId, string name,
                                    IReadOnlyDictionary<string, string> nameTranslations,
                                    DishProductAttrs attrs, bool trackStock,
                                    string nowIso)
    {
        // Work on a copy so the caller's catalog is never modified, even when null is returned.
        var products = existing?["products"] is JsonObject source ? Wire.CloneObj(source)
            : new JsonObject();
        var row = products[itemId] as JsonObject;

        if (trackStock)
        {
            // The row is rebuilt from scratch, so fields set on it earlier and not listed here,
            // including archived, are dropped.
            var obj = new JsonObject
            {
                ["id"] = itemId,
                ["kind"] = "dish",
                ["name"] = name,
            };
            if (nameTranslations.Count > 0) obj["nameTranslations"] = Wire.MapJson(nameTranslations);
            obj["unit"] = attrs.Unit;
            if (attrs.MinQty is { } m) obj["minQty"] = m;
            if (attrs.ParLevel is { } p) obj["parLevel"] = p;
            // A barcode that is blank after trimming is left out rather than stored empty.
            var bc = attrs.Barcode?.Trim();
            if (bc is { Length: > 0 }) obj["barcode"] = bc;
            if (attrs.ShelfLifeDays is { } d) obj["shelfLifeDays"] = d;
            if (!string.IsNullOrWhiteSpace(attrs.StorageCondition)) obj["storageCondition"] = attrs.StorageCondition;
            // Keep the first creation time across re-tracking; only a missing row or missing
            // createdAt takes nowIso.
            obj["createdAt"] = (row is not null ? Wire.Str(row, "createdAt") : null) ?? nowIso;
            products[itemId] = obj;
        }
        else if (row is not null)
        {
            var obj = new JsonObject();
            foreach (var (key, value) in row)
            {
                // Drop any existing archived flag so the one set below is the only one, whatever
                // value the old row held.
                if (key != "archived") obj[key] = Wire.Clone(value);
            }
            obj["archived"] = true;
            products[itemId] = obj;
        }
        else
        {
            // Untracking an unknown dish changes nothing, so no new document or updatedAt is
            // produced.
            return null;
        }

        var doc = new JsonObject
        {
            ["version"] = 1,
            ["products"] = products,
            ["updatedAt"] = nowIso,
        };
        return doc;
    }
}

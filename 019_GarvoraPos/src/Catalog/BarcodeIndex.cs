/*
 * Resolves scanned products to catalog (item, variant) references and builds the
 * barcode-to-product lookup. CatalogRefOf takes the reference from the product's RU view;
 * ScanSkuOf makes a SKU only when that reference has a variant, labelling it with
 * VariantOptionLabel. ProductBarcodes supplies the codes that BuildBarcodeIndex maps, skipping
 * archived products. ScanIndexMirror builds a stand-alone product for a code known only from the
 * overlay.
 */
using Garvora.Orders.RuSale;

namespace Garvora.Pos.Catalog;

/// <summary>Barcode resolution.</summary>
public static class BarcodeIndex
{
    public static ScannedCatalogRef CatalogRefOf(ScanProduct p)
    {
        var (itemId, variantId) = p.ToRu().CatalogRef();
        return new ScannedCatalogRef(itemId, variantId);
    }

    /// <summary>
    /// The scanned option chip. Mirror names are
    /// <c>продукт / вариант</c>; null when there is nothing beyond the item.
    /// </summary>
    public static string? VariantOptionLabel(string? mirrorName, string? itemName)
    {
        var full = mirrorName?.Trim() ?? "";
        if (full.Length == 0) return null;
        var head = itemName?.Trim() ?? "";
        // Example: mirror "Latte / Large" with item "Latte" gives "Large"; a bare "Latte / " trims
        // to empty and gives null.
        if (head.Length > 0 && full.StartsWith(head + " / ", StringComparison.Ordinal))
            return NullIfEmpty(full[(head.Length + 3)..].Trim());
        // When the item name is not the prefix, everything after the first separator is kept, so
        // "A / B / C" gives "B / C"; a name without one is returned whole.
        var dash = full.IndexOf(" / ", StringComparison.Ordinal);
        if (dash > 0) return NullIfEmpty(full[(dash + 3)..].Trim());
        return full;
    }

    private static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;

    public static ScanSku? ScanSkuOf(ScanProduct product, ScannedCatalogRef @ref, string? itemName)
    {
        if (@ref.VariantId is not { } vid) return null;
        return new ScanSku(vid, VariantOptionLabel(product.Name, itemName), CatalogPrice.SkuLinePrice(product));
    }

    public static ScanProduct ScanIndexMirror(string code, ScanIndexRef @ref)
    {
        var variantId = @ref.VariantId?.Trim();
        // A blank or whitespace variant id counts as none, so Id falls back to the item id.
        var variantKey = variantId is { Length: > 0 } ? variantId : null;
        return new ScanProduct
        {
            Id = variantKey ?? @ref.ItemId,
            Kind = "dish",
            Barcodes = new[] { code },
            MenuItemId = @ref.ItemId,
            VariantId = variantKey,
        };
    }

    /// <summary>
    /// Trims the codes and drops empties and duplicates, keeping their order.
    /// </summary>
    public static IReadOnlyList<string> NormalizeBarcodes(IEnumerable<string> raw)
    {
        if (raw is null) return Array.Empty<string>();
        var seen = new List<string>();
        foreach (var b in raw)
        {
            var normalized = b.Trim();
            // Trimmed codes are compared ordinally, and the first occurrence fixes each code's
            // position.
            if (normalized.Length > 0 && !seen.Contains(normalized)) seen.Add(normalized);
        }
        return seen;
    }

    public static IReadOnlyList<string> ProductBarcodes(ScanProduct p)
    {
        var aux = p.Barcodes;
        // A non-empty list wins even if every entry is blank, leaving the single Barcode unread.
        if (aux is { Count: > 0 }) return NormalizeBarcodes(aux);
        var v3 = p.Barcode?.Trim();
        return string.IsNullOrEmpty(v3) ? Array.Empty<string>() : new[] { v3! };
    }

    public static IReadOnlyDictionary<string, ScanProduct> BuildBarcodeIndex(IEnumerable<ScanProduct> products)
    {
        var map = new Dictionary<string, ScanProduct>(StringComparer.Ordinal);
        foreach (var p in products)
        {
            if (p.Archived == true) continue;
            foreach (var code in ProductBarcodes(p))
            {
                // When two products share a code, the first one enumerated keeps it.
                map.TryAdd(code, p);
            }
        }
        return map;
    }

    public static bool IsRuBeerFamily(string? category) => RuSaleIndex.IsBeerFamily(category);
}

using Garvora.Orders.RuSale;

namespace Garvora.Pos.Catalog;

public sealed class InventoryIndex
{
    /// <summary>
    /// Lazy so the RU view is built only on first use, and at most once per index.
    /// </summary>
    private readonly Lazy<RuSaleIndex> _ru;

    public InventoryIndex(
        IReadOnlyDictionary<string, ScanProduct> byBarcode,
        IReadOnlyDictionary<string, ScanProduct> byItemId,
        IReadOnlyDictionary<string, ScanProduct> byPlu,
        IReadOnlyDictionary<string, IReadOnlyList<ScanProduct>>? skusByItem = null)
    {
        ByBarcode = byBarcode;
        ByItemId = byItemId;
        ByPlu = byPlu;
        SkusByItem = skusByItem ?? new Dictionary<string, IReadOnlyList<ScanProduct>>();
        _ru = new Lazy<RuSaleIndex>(() => RuSaleIndex.Build(
            ByItemId.Values.Select(p => p.ToRu())));
    }

    public IReadOnlyDictionary<string, ScanProduct> ByBarcode { get; }

    public IReadOnlyDictionary<string, ScanProduct> ByItemId { get; }

    public IReadOnlyDictionary<string, ScanProduct> ByPlu { get; }

    public IReadOnlyDictionary<string, IReadOnlyList<ScanProduct>> SkusByItem { get; }

    /// <summary>The nothing-loaded value; every lookup misses.</summary>
    public static InventoryIndex Empty { get; } = new(
        new Dictionary<string, ScanProduct>(),
        new Dictionary<string, ScanProduct>(),
        new Dictionary<string, ScanProduct>());

    /// <summary>RU carton / pricing view of this catalog.</summary>
    public RuSaleIndex Ru => _ru.Value;

    /// <summary>Delegates to <see cref="Ru"/>.<see cref="RuSaleIndex.SkuRuFlags"/>.</summary>
    public RuSkuFlags SkuRuFlags(string? itemId, string? variantId = null) => Ru.SkuRuFlags(itemId, variantId);

    /// <summary>
    /// Builds the four lookup maps. Archived rows are dropped.
    /// </summary>
    public static InventoryIndex Build(IEnumerable<ScanProduct> products)
    {
        // Filtered once here so the barcode, item, PLU and SKU maps all see the same live set.
        var live = products.Where(p => p.Archived != true).ToList();

        var byBarcode = BarcodeIndex.BuildBarcodeIndex(live);

        var byItemId = new Dictionary<string, ScanProduct>(StringComparer.Ordinal);
        var byPlu = new Dictionary<string, ScanProduct>(StringComparer.Ordinal);
        var skusByItem = new Dictionary<string, List<ScanProduct>>(StringComparer.Ordinal);
        foreach (var p in live)
        {
            // Later rows with the same id overwrite earlier ones in the item map.
            byItemId[p.Id] = p;
            // Only weighed goods with a non-empty PLU are indexed by PLU; other PLUs are ignored.
            if (p.SoldByWeight == true && !string.IsNullOrEmpty(p.Plu))
                byPlu[p.Plu!] = p;
            var catalog = BarcodeIndex.CatalogRefOf(p);
            // Products without a variant are never listed under SkusByItem, so an item with no
            // variants has no entry there.
            if (catalog.VariantId is not null)
            {
                if (!skusByItem.TryGetValue(catalog.ItemId, out var bucket))
                    skusByItem[catalog.ItemId] = bucket = new List<ScanProduct>();
                bucket.Add(p);
            }
        }

        return new InventoryIndex(
            byBarcode,
            byItemId,
            byPlu,
            skusByItem.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<ScanProduct>)kv.Value));
    }

    /// <summary>A SKU's own row as the scan map admits it: its catalog reference (item, variant)
    /// written out on the row.</summary>
    public static ScanProduct SkuAdmissionView(ScanProduct p)
    {
        var catalog = BarcodeIndex.CatalogRefOf(p);
        return p with { MenuItemId = catalog.ItemId, VariantId = catalog.VariantId };
    }

    /// <summary>Builds from a parsed file.</summary>
    public static InventoryIndex Build(ScanProductsFile file) => Build(file.Products.Values);

    /// <summary>
    /// Builds the catalog index and overlays the barcode index; codes the catalog
    /// already resolves keep the catalog's product.
    /// </summary>
    /// <param name="file">Catalog.</param>
    /// <param name="scanIndex">Barcode overlay, or <c>null</c> when unavailable.</param>
    public static InventoryIndex Build(ScanProductsFile file, ScanIndexFile? scanIndex)
    {
        var baseIdx = Build(file);
        // An absent or empty overlay returns the catalog index unchanged, with no copy made.
        if (scanIndex is null || scanIndex.Codes.Count == 0)
            return baseIdx;
        // Copied so the catalog index's own barcode map is left untouched.
        var byBarcode = new Dictionary<string, ScanProduct>(baseIdx.ByBarcode, StringComparer.Ordinal);
        foreach (var (code, r) in scanIndex.Codes)
        {
            var normalized = code.Trim();
            // Overlay entries without an item id cannot be resolved to a product and are skipped.
            if (normalized.Length == 0 || string.IsNullOrWhiteSpace(r.ItemId)) continue;
            // The catalog takes precedence, so an overlay code never replaces a code a real
            // product already carries.
            if (byBarcode.ContainsKey(normalized)) continue;
            byBarcode[normalized] = BarcodeIndex.ScanIndexMirror(normalized, r);
        }
        return new InventoryIndex(byBarcode, baseIdx.ByItemId, baseIdx.ByPlu, baseIdx.SkusByItem);
    }
}

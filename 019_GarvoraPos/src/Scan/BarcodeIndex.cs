namespace Garvora.Pos.Scan;

using System.Text.Json.Nodes;
using Garvora.Orders.RuSale;

/// <summary>
/// Общий сборщик индекса штрихкод → карточка. Источник — только поля штрихкодов
/// (список <see cref="ScanProduct.Barcodes"/> приоритетнее строки <see cref="ScanProduct.Barcode"/>).
/// </summary>
public static class BarcodeIndex
{
    /// <summary>
    /// Прайс-позиция для скана: пара (itemId, variantId) из зеркала прайса
    /// (<see cref="ScanProduct.MenuItemId"/>/<see cref="ScanProduct.VariantId"/>). Пара есть и различна →
    /// вариант; есть только MenuItemId, отличный от Id → (MenuItemId, Id); иначе — сама карточка
    /// без варианта.
    /// </summary>
    public static ScannedCatalogRef CatalogRefOf(ScanProduct p)
    {
        // Trim uses Kotlin whitespace rules so ids compare the same way as on the Kotlin side; a
        // whitespace-only id becomes empty and is treated as absent.
        var variantId = p.VariantId is null ? null : KotlinText.Trim(p.VariantId);
        var itemId = p.MenuItemId is null ? null : KotlinText.Trim(p.MenuItemId);
        // Equal itemId and variantId mean the card is the item itself, not a variant of it.
        if (!string.IsNullOrEmpty(variantId) && !string.IsNullOrEmpty(itemId) && itemId != variantId)
            return new ScannedCatalogRef(itemId, variantId);
        // Example: Id "v7", MenuItemId "m1", no VariantId gives ("m1", "v7"); MenuItemId "v7"
        // gives ("v7", null).
        if (!string.IsNullOrEmpty(itemId) && itemId != p.Id)
            return new ScannedCatalogRef(itemId, p.Id);
        return new ScannedCatalogRef(p.Id, null);
    }

    /// <summary>
    /// Название варианта для чека из названия зеркала SKU («<c>Карточка / Вариант</c>»):
    /// снимается префикс карточки, а без него — всё до первого « / »; без разделителя вариант =
    /// название зеркала целиком; пустое название — null.
    /// </summary>
    public static string? VariantOptionLabel(string? mirrorName, string? itemName)
    {
        var mirror = mirrorName is null ? "" : KotlinText.Trim(mirrorName);
        if (mirror.Length == 0) return null;
        var item = itemName is null ? "" : KotlinText.Trim(itemName);
        // Example: mirror "Tea / Large", item "Tea" strips "Tea / " and returns "Large"; the 3 is
        // the length of " / ".
        if (item.Length > 0 && mirror.StartsWith(item + " / ", StringComparison.Ordinal))
            return KotlinText.TrimToNull(mirror[(item.Length + 3)..]);
        var sep = mirror.IndexOf(" / ", StringComparison.Ordinal);
        // sep > 0 rather than >= 0, so a name that starts with " / " is returned whole instead of
        // as an empty prefix split.
        if (sep > 0) return KotlinText.TrimToNull(mirror[(sep + 3)..]);
        return mirror;
    }

    /// <summary>
    /// Вариант для чека из зеркала SKU; цена — <see cref="SkuLinePrice"/>. Без variantId — null.
    /// </summary>
    public static ScanSku? ScanSkuOf(ScanProduct product, ScannedCatalogRef @ref, string? itemName)
    {
        // A card without a variant yields no SKU line, so callers must handle null.
        if (@ref.VariantId is null) return null;
        return new ScanSku(@ref.VariantId, VariantOptionLabel(product.Name, itemName), SkuLinePrice(product));
    }

    /// <summary>
    /// Эффективная цена SKU для чека: переопределённая активная (<see cref="ActiveOverridePrice"/>),
    /// иначе прайсовая <see cref="ScanProduct.Price"/>; null — если нет ни той ни другой.
    /// </summary>
    public static double? SkuLinePrice(ScanProduct? skuMirror)
    {
        if (skuMirror is null) return null;
        var overridePrice = ActiveOverridePrice(skuMirror);
        // An active override wins even when it is 0; only a missing or invalid override falls back
        // to the list price.
        if (overridePrice is { } o) return o;
        return skuMirror.Price is { } p && IsPrice(p) ? p : null;
    }

    /// <summary>
    /// Активное переопределение цены SKU из <c>priceOverride</c> зеркала: конечное число цены
    /// <c>&gt;= 0</c> и непустая причина.
    /// </summary>
    public static double? ActiveOverridePrice(ScanProduct? p)
    {
        if (p?.PriceOverride is not JsonObject o) return null;
        // Only a JSON number counts; a numeric string such as "12.5" is ignored here, unlike
        // JsonRead.Double.
        var price = o["price"] is JsonValue pv && pv.GetValueKind() == System.Text.Json.JsonValueKind.Number
            ? pv.GetValue<double>() : (double?)null;
        var reason = o["reason"] is JsonValue rv && rv.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? rv.GetValue<string>() : null;
        // An override with a valid price but a blank or missing reason is treated as inactive.
        return IsPrice(price) && !KotlinText.IsBlank(reason) ? price : null;
    }

    /// <summary>
    /// Rejects null, NaN, infinities and negatives; zero is a valid price.
    /// </summary>
    private static bool IsPrice(double? v) => v is { } d && double.IsFinite(d) && d >= 0.0;

    /// <see cref="Garvora.Orders.RuSale.RuSaleIndex.IsBeerFamily"/>.
    public static bool IsRuBeerFamily(string? category)
        => RuSaleIndex.IsBeerFamily(category);

    /// <summary>
    /// Тонкое зеркало товара из записи <c>barcode-index.json</c> (<see cref="ScanIndexRef"/>):
    /// id — variantId, а без него itemId; вид <c>dish</c>; единственный штрихкод — сам код;
    /// <c>menuItemId</c>/<c>variantId</c> — из записи; остальные поля — null.
    /// </summary>
    public static ScanProduct ScanIndexMirror(string code, ScanIndexRef @ref)
    {
        // A blank variantId becomes null so Id falls back to ItemId and the mirror is not treated
        // as a variant.
        var variantId = KotlinText.TrimToNull(@ref.VariantId);
        return new ScanProduct(Id: variantId ?? @ref.ItemId, Kind: "dish", Barcodes: [code],
            Barcode: null, Plu: null, SoldByWeight: null, RequiresMarking: null,
            MarkingKind: null, IsAlcohol: null, AlcoholCategory: null, MarkingRequired: null,
            MenuItemId: @ref.ItemId, VariantId: variantId, Price: null, PriceOverride: null);
    }

    /// <summary>Trim (как в Kotlin) + непустые, без дубликатов, порядок сохраняется.</summary>
    public static IReadOnlyList<string> NormalizeBarcodes(IEnumerable<string>? raw)
    {
        if (raw is null) return Array.Empty<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var res = new List<string>();
        foreach (var b in raw)
        {
            var t = KotlinText.Trim(b);
            // seen.Add is checked after trimming, so " 123" and "123" count as one code; the first
            // position is kept.
            if (t.Length > 0 && seen.Add(t)) res.Add(t);
        }
        return res;
    }

    /// <summary>
    /// Допустимые коды карточки: непустой список <see cref="ScanProduct.Barcodes"/> приоритетнее
    /// одиночной строки <see cref="ScanProduct.Barcode"/> (старые сборки несут только её).
    /// </summary>
    public static IReadOnlyList<string> ProductBarcodes(ScanProduct p)
    {
        // A non-empty list wins even if every entry trims to empty, in which case the single
        // Barcode is not consulted and the result is empty.
        if (p.Barcodes is { Count: > 0 } codes) return NormalizeBarcodes(codes);
        var single = p.Barcode is null ? null : KotlinText.Trim(p.Barcode);
        return single is { Length: > 0 } ? new[] { single } : Array.Empty<string>();
    }

    /// <summary>
    /// Штрихкод → карточка по активным (не архивным) карточкам; при совпадении кода
    /// побеждает первая.
    /// </summary>
    public static IReadOnlyDictionary<string, ScanProduct> Build(IEnumerable<ScanProduct> products)
    {
        var byBarcode = new Dictionary<string, ScanProduct>(StringComparer.Ordinal);
        foreach (var p in products)
        {
            // Only true excludes; null Archived counts as active.
            if (p.Archived == true) continue;
            // TryAdd keeps the first card for a shared code, so the order of products decides
            // ties.
            foreach (var barcode in ProductBarcodes(p)) byBarcode.TryAdd(barcode, p);
        }
        return byBarcode;
    }
}

/// <summary>
/// Производные индексы одного снимка каталога (<see cref="ScanProductsFile"/>): штрихкод →
/// карточка (<see cref="ByBarcode"/>), id → карточка (<see cref="ByItemId"/>), PLU → весовая карточка
/// (<see cref="ByPlu"/>), SKU по itemId (<see cref="SkusByItem"/>) и ставочный индекс РФ.
/// Архивные карточки в индексы не попадают.
/// </summary>
public sealed class InventoryIndex
{
    private InventoryIndex(
        IReadOnlyDictionary<string, ScanProduct> byBarcode,
        IReadOnlyDictionary<string, ScanProduct> byItemId,
        IReadOnlyDictionary<string, ScanProduct> byPlu,
        IReadOnlyDictionary<string, IReadOnlyList<ScanProduct>> skusByItem,
        RuSaleIndex ru)
    {
        ByBarcode = byBarcode;
        ByItemId = byItemId;
        ByPlu = byPlu;
        SkusByItem = skusByItem;
        Ru = ru;
    }

    public IReadOnlyDictionary<string, ScanProduct> ByBarcode { get; }
    public IReadOnlyDictionary<string, ScanProduct> ByItemId { get; }
    public IReadOnlyDictionary<string, ScanProduct> ByPlu { get; }
    /// <summary>itemId → его SKU.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<ScanProduct>> SkusByItem { get; }
    public RuSaleIndex Ru { get; }

    public RuSkuFlags SkuRuFlags(string itemId, string? variantId = null)
        => Ru.SkuRuFlags(itemId, variantId);

    public static InventoryIndex Empty { get; } = new(
        new Dictionary<string, ScanProduct>(), new Dictionary<string, ScanProduct>(),
        new Dictionary<string, ScanProduct>(),
        new Dictionary<string, IReadOnlyList<ScanProduct>>(), RuSaleIndex.Empty);

    public static InventoryIndex Build(IEnumerable<ScanProduct> products)
    {
        // Archived cards are filtered once here so every index and the RU index see the same set.
        var list = products.Where(p => p.Archived != true).ToList();
        var byBarcode = BarcodeIndex.Build(list);

        var byItemId = new Dictionary<string, ScanProduct>(StringComparer.Ordinal);
        var byPlu = new Dictionary<string, ScanProduct>(StringComparer.Ordinal);
        var skus = new Dictionary<string, List<ScanProduct>>(StringComparer.Ordinal);
        foreach (var p in list)
        {
            // A repeated Id overwrites, so the last card wins here, unlike ByBarcode where the
            // first wins.
            byItemId[p.Id] = p;
            // PLU — только у весовых товаров с непустым кодом.
            if (p.SoldByWeight == true && !string.IsNullOrEmpty(p.Plu)) byPlu[p.Plu!] = p;
            // SKU — карточка, для которой CatalogRefOf даёт вариант.
            var @ref = BarcodeIndex.CatalogRefOf(p);
            if (@ref.VariantId is not null)
            {
                // Groups by the resolved item id, not Id, so all variants of one item land in one
                // list in snapshot order.
                if (!skus.TryGetValue(@ref.ItemId, out var group)) skus[@ref.ItemId] = group = new List<ScanProduct>();
                group.Add(p);
            }
        }
        var ru = RuSaleIndex.Build(list.Select(ToRu));
        return new InventoryIndex(
            byBarcode, byItemId, byPlu,
            skus.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<ScanProduct>)kv.Value, StringComparer.Ordinal),
            ru);
    }

    /// <summary>A SKU's own row as the scan map admits it: its catalog reference (item, variant)
    /// written out on the row.</summary>
    public static ScanProduct SkuAdmissionView(ScanProduct p)
    {
        var catalog = BarcodeIndex.CatalogRefOf(p);
        return p with { MenuItemId = catalog.ItemId, VariantId = catalog.VariantId };
    }

    /// <summary>Индексы по карточкам products.json.</summary>
    public static InventoryIndex Build(ScanProductsFile file)
        => Build(file.Products.Values);

    /// <summary>
    /// products.json + overlay barcode-index.json: overlay добавляет только НЕИЗВЕСТНЫЕ коды,
    /// известные не перекрывает.
    /// </summary>
    public static InventoryIndex Build(ScanProductsFile file, ScanIndexFile? scanIndex)
    {
        var merged = Build(file);
        var index = scanIndex?.Codes;
        // With no overlay entries the snapshot index is returned unchanged, without copying.
        if (index is null || index.Count == 0) return merged;
        // Copied so the overlay never mutates the dictionary held by merged.
        var byBarcode = new Dictionary<string, ScanProduct>(merged.ByBarcode, StringComparer.Ordinal);
        foreach (var (c, r) in index)
        {
            var code = KotlinText.Trim(c);
            if (code.Length == 0 || KotlinText.IsBlank(r.ItemId)) continue;
            // Snapshot codes always take precedence; the overlay only fills gaps with a thin
            // mirror that has no price.
            if (!byBarcode.ContainsKey(code)) byBarcode[code] = BarcodeIndex.ScanIndexMirror(code, r);
        }
        return new InventoryIndex(byBarcode, merged.ByItemId, merged.ByPlu, merged.SkusByItem, merged.Ru);
    }

    /// <summary>
    /// Накладка привязанных кодов: привязанный код перекрывает карту, снятый удаляется,
    /// если вёл к тому же itemId.
    /// </summary>
    public InventoryIndex WithBoundCodes(IReadOnlyDictionary<string, BoundCode> codes)
    {
        // Returns the same instance when there is nothing to apply.
        if (codes.Count == 0) return this;
        var byBarcode = new Dictionary<string, ScanProduct>(ByBarcode, StringComparer.Ordinal);
        foreach (var (c, b) in codes)
        {
            var code = KotlinText.Trim(c);
            if (code.Length == 0 || KotlinText.IsBlank(b.ItemId)) continue;
            // A bound code replaces any existing mapping, including snapshot ones, and is mapped
            // to the item without a variant.
            if (b.Bound) byBarcode[code] = BarcodeIndex.ScanIndexMirror(code, new ScanIndexRef(b.ItemId, null));
            else if (byBarcode.TryGetValue(code, out var p) && BarcodeIndex.CatalogRefOf(p).ItemId == b.ItemId)
                byBarcode.Remove(code);
        }
        // Only the barcode map changes; the other indexes are shared with this instance.
        return new InventoryIndex(byBarcode, ByItemId, ByPlu, SkusByItem, Ru);
    }

    /// <summary>Часто нужная форма — парсинг products.json и (опц.) overlay barcode-index.json.</summary>
    public static InventoryIndex Parse(string productsJson, string? scanIndexJson = null)
        => Build(ScanProductsFile.Parse(productsJson), scanIndexJson is null ? null : ScanIndexFile.Parse(scanIndexJson));

    private static RuProduct ToRu(ScanProduct p) => new(
        Id: p.Id,
        IsAlcohol: p.IsAlcohol == true,
        AlcoholCategory: p.AlcoholCategory,
        RequiresMarking: p.RequiresMarking == true,
        MarkingRequired: p.MarkingRequired == true,
        MarkingKind: p.MarkingKind,
        Archived: p.Archived == true,
        MenuItemId: p.MenuItemId,
        VariantId: p.VariantId);
}

using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Orders.RuSale;

/// <summary>Позиция классификационного <c>products.json</c> (не цена/наличие).</summary>
public sealed record RuProduct(
    string Id,
    bool IsAlcohol = false,
    string? AlcoholCategory = null,   // категория напитка; пивные категории см. RuSaleIndex.IsBeerFamily
    bool RequiresMarking = false,     // ключ `requiresMarking`
    bool MarkingRequired = false,     // ключ `markingRequired`
    string? MarkingKind = null,       // "keg" → кег
    bool Archived = false,            // архивные строки в индекс не входят
    string? MenuItemId = null,        // id позиции каталога
    string? VariantId = null,         // id варианта позиции
    string? EgaisAlcCode = null,      // код продукции ЕГАИС
    IReadOnlyList<string>? Barcodes = null,
    double? VolumeMl = null,          // ёмкость, мл
    double? Abv = null)               // крепость, %
{
    /// <summary>Ссылка на каталог: (позиция, вариант) либо (позиция, сам Id) либо (Id, null).</summary>
    public (string ItemId, string? VariantId) CatalogRef()
    {
        // Examples: MenuItemId "m1" with VariantId "v1" gives (m1, v1). MenuItemId "m1" with Id
        // "p1" and no variant gives (m1, p1). VariantId equal to MenuItemId falls through to the
        // second rule.
        string? variant = VariantId?.Trim();
        string? item = MenuItemId?.Trim();
        if (!string.IsNullOrEmpty(variant) && !string.IsNullOrEmpty(item) && item != variant)
        {
            return (item, variant);
        }

        return !string.IsNullOrEmpty(item) && item != Id
            ? (item, Id)
            : (Id, null);
    }
}

/// <summary>Продажные флаги позиции.</summary>
public sealed record RuSkuFlags(
    bool IsAlcohol = false,
    bool RequiresMarking = false,
    bool RequiresEgaisFixation = false,
    bool RequiresCzMark = false);

/// <summary>Индекс <c>products.json</c>: по id товара и по позиции каталога (группа её вариантов).</summary>
public sealed class RuSaleIndex
{
    private readonly Dictionary<string, RuProduct> _byId;
    private readonly Dictionary<string, List<RuProduct>> _skusByItem;

    private RuSaleIndex(Dictionary<string, RuProduct> byId, Dictionary<string, List<RuProduct>> skus)
    {
        _byId = byId;
        _skusByItem = skus;   // группа вариантов позиции в порядке KV
    }

    /// <summary>Пустой индекс (продавец без <c>products.json</c>).</summary>
    public static RuSaleIndex Empty { get; } = new(new(), new());

    public int Count => _byId.Count;

    /// <summary>Построить индекс из позиций. Архивные строки не входят.</summary>
    public static RuSaleIndex Build(IEnumerable<RuProduct> products)
    {
        var byId = new Dictionary<string, RuProduct>(StringComparer.Ordinal);
        var skus = new Dictionary<string, List<RuProduct>>(StringComparer.Ordinal);
        foreach (RuProduct product in products)
        {
            if (product.Archived) { continue; }

            // With duplicate ids the later row wins here, but both rows stay in the variant group.
            byId[product.Id] = product;
            (string itemId, string? variantId) = product.CatalogRef();
            // Only rows that resolve to a variant join a group. A row whose ref is (Id, null) is
            // reachable only through _byId.
            if (variantId != null)
            {
                if (!skus.TryGetValue(itemId, out List<RuProduct>? bucket)) { skus[itemId] = bucket = new(); }
                bucket.Add(product);
            }
        }

        return new RuSaleIndex(byId, skus);
    }

    public static RuSaleIndex Parse(string json)
    {
        if (JsonNode.Parse(json) is not JsonObject doc)
        {
            throw new JsonException("products.json: не объект");
        }

        var products = new List<RuProduct>();
        if (doc["products"] is JsonObject map)
        {
            foreach ((string key, var node) in map)
            {
                if (node is not JsonObject row)
                {
                    continue;
                }

                // A missing or non-string "id" falls back to the map key.
                products.Add(new RuProduct(
                    Id: Str(row, "id") ?? key,
                    IsAlcohol: Bool(row, "isAlcohol"),
                    AlcoholCategory: Str(row, "alcoholCategory"),
                    RequiresMarking: Bool(row, "requiresMarking"),
                    MarkingRequired: Bool(row, "markingRequired"),
                    MarkingKind: Str(row, "markingKind"),
                    Archived: Bool(row, "archived"),        // нет ключа → не архив
                    MenuItemId: Str(row, "menuItemId"),
                    VariantId: Str(row, "variantId"),
                    EgaisAlcCode: Str(row, "egaisAlcCode"),
                    Barcodes: row["barcodes"] is JsonArray codes ? [.. codes.OfType<JsonValue>().Select(c => c.ToString())] : null,
                    VolumeMl: Num(row, "volumeMl"),
                    Abv: Num(row, "abv")));
            }
        }

        return Build(products);
    }

    /// <summary>
    /// A value of another JSON type counts as absent: Str gives null and Bool gives false.
    /// </summary>
    private static string? Str(JsonObject o, string k) => (o[k] as JsonValue)?.TryGetValue<string>(out var v) == true ? v : null;
    private static bool Bool(JsonObject o, string k) => (o[k] as JsonValue)?.TryGetValue<bool>(out var v) == true && v;
    private static double? Num(JsonObject o, string k) => (o[k] as JsonValue)?.TryGetValue<double>(out var v) == true ? v : null;

    /// <summary>Пивные категории: beer, cider, poire, mead.</summary>
    public static bool IsBeerFamily(string? category) => category != null && BeerFamily.Contains(category);

    /// <summary>
    /// The default comparer is case-sensitive, so "Beer" is not in the beer family.
    /// </summary>
    private static readonly HashSet<string> BeerFamily = new() { "beer", "cider", "poire", "mead" };

    /// <summary>ЕГАИС-карточка позиции: строка варианта, если он есть в индексе, иначе самой позиции;
    /// <c>null</c> — позиции в индексе нет.</summary>
    public EgaisCard? EgaisCardOf(string itemId, string? variantId = null)
    {
        string? sku = variantId?.Trim();
        RuProduct? p = string.IsNullOrEmpty(sku) ? null : VariantRow(itemId, sku);
        if (p == null && !(!string.IsNullOrEmpty(sku) && _byId.TryGetValue(sku, out p)) && !_byId.TryGetValue(itemId, out p)) return null;
        return new EgaisCard(p.IsAlcohol, p.AlcoholCategory ?? "", p.RequiresMarking, p.MarkingRequired, p.MarkingKind ?? "",
            p.EgaisAlcCode ?? "", p.Barcodes ?? [], p.VolumeMl, p.Abv);
    }

    /// <summary>The row of the item's group whose catalog variant is <paramref name="sku"/>.</summary>
    private RuProduct? VariantRow(string itemId, string sku) =>
        _skusByItem.GetValueOrDefault(itemId)?.LastOrDefault(p => p.CatalogRef().VariantId == sku);

    /// <summary>Флаги позиции с учётом её вариантов.</summary>
    /// <param name="variantId">Выбранный вариант; <c>null</c> = позиция целиком.</param>
    public RuSkuFlags SkuRuFlags(string itemId, string? variantId = null)
    {
        _byId.TryGetValue(itemId, out RuProduct? root);
        string? sku = variantId?.Trim();
        // No group gives an empty list, so the sources are just the item row.
        List<RuProduct> group = _skusByItem.TryGetValue(itemId, out List<RuProduct>? g) ? g : new();
        // A variant equal to the item id is treated as the whole item.
        if (!string.IsNullOrEmpty(sku) && sku != itemId)
        {
            RuProduct? own = VariantRow(itemId, sku);
            if (own == null && !_byId.TryGetValue(sku, out own))
            {
                // identity is left null here, so the keg exemption does not apply to an unknown
                // variant.
                return FlagsOf([root!, .. group]);   // вариант вне KV: позиция и вся её группа
            }

            return FlagsOf([root!, own], ownSku: own, identity: own);   // identity = сам вариант, а не позиция
        }

        return FlagsOf([root!, .. group], identity: root);
    }

    /// <summary>Алкоголь и маркировка — по всем источникам (OR). Не-пивной алкоголь определяется выбранным
    /// вариантом, если он алкогольный, иначе любым алкогольным источником. Для кега отметка маркировки не требуется.</summary>
    private static RuSkuFlags FlagsOf(IReadOnlyList<RuProduct> sources, RuProduct? ownSku = null, RuProduct? identity = null)
    {
        // Null sources are skipped, which covers an item id absent from _byId.
        var alcoholic = sources.Where(s => s?.IsAlcohol == true).Select(s => s!).ToList();
        // Example: the item is "wine" and the selected variant is alcoholic "beer". Then
        // wineInSource is false because the selected variant decides. If the variant is not
        // alcoholic, any non-beer alcoholic source decides, which gives true here.
        bool wineInSource = alcoholic.Count > 0
            && (ownSku?.IsAlcohol == true ? !IsBeerFamily(ownSku.AlcoholCategory)
                                          : alcoholic.Any(a => !IsBeerFamily(a.AlcoholCategory)));
        bool requiresMarking = sources.Any(s => s?.RequiresMarking == true);
        // A keg identity never needs a CZ mark. Otherwise, non-alcoholic items use
        // requiresMarking, while alcoholic ones use markingRequired, and only when no EGAIS wine
        // fixation applies.
        bool czMark = identity?.MarkingKind != "keg" && (alcoholic.Count == 0
            ? requiresMarking
            : (!wineInSource && sources.Any(s => s?.MarkingRequired == true)));
        return new RuSkuFlags(
            IsAlcohol: alcoholic.Count > 0,
            RequiresMarking: requiresMarking,
            RequiresEgaisFixation: wineInSource,
            RequiresCzMark: czMark);
    }
}

using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Scan;

/// <summary>
/// Строка `ScanCatalogItem` (ScanCatalog.swift) — товар в карте сканов.
/// <para><b>PORT-NOTE:</b> Swift <c>ScanCatalogItem</c> — struct с <c>Codable</c>, поля опциональны,
/// и декодируется ТЕРПИМО: каждое поле читается через <c>try?</c>, поэтому
/// плохо/не того типа на одном вошедшем ключе КОНВЕРТИРУЕТ В <c>nil</c> ЭТОГО ПОЛЯ вместо провала декода
/// товара. <see cref="ScanProductsFile.Parse"/> держит тот же контракт: скалярное поле не того типа
/// = отсутствует, товар из объекта остаётся. Поля хранятся ровно в JSON-типах (<c>Bool?</c>/<c>String?</c>/
/// <c>Double?</c>/<c>JsonNode?</c>), производные форматы НЕ делаются.
/// </para>
/// </summary>
public sealed record ScanProduct(
    string Id,
    string? Kind = null,
    IReadOnlyList<string>? Barcodes = null,
    string? Barcode = null,
    string? Plu = null,
    bool? SoldByWeight = null,
    bool? RequiresMarking = null,
    bool? IsAlcohol = null,
    string? AlcoholCategory = null,
    bool? MarkingRequired = null,
    string? MarkingKind = null,
    bool? Archived = null,
    string? MenuItemId = null,
    string? VariantId = null,
    string? Name = null,
    double? Price = null,
    JsonNode? PriceOverride = null,
    string? Unit = null)
{
    /// <summary>
    /// Swift <c>catalogRef</c>: каталожная ссылка товара для строки корзины.
    /// </summary>
    public ScannedCatalogRef? CatalogRef() => BarcodeIndex.CatalogRefOf(this);

    /// <summary>
    /// Сравнение по значению: <c>Barcodes</c> — поэлементно, <c>PriceOverride</c> — глубоким сравнением JSON.
    /// </summary>
    public bool Equals(ScanProduct? other) =>
        other is not null
        && Id == other.Id
        && Kind == other.Kind
        && Barcode == other.Barcode
        && Plu == other.Plu
        && SoldByWeight == other.SoldByWeight
        && RequiresMarking == other.RequiresMarking
        && IsAlcohol == other.IsAlcohol
        && AlcoholCategory == other.AlcoholCategory
        && MarkingRequired == other.MarkingRequired
        && MarkingKind == other.MarkingKind
        && Archived == other.Archived
        && MenuItemId == other.MenuItemId
        && VariantId == other.VariantId
        && Name == other.Name
        && System.Nullable.Equals(Price, other.Price)
        && (Barcodes is null
            ? other.Barcodes is null
            : other.Barcodes is not null && Barcodes.SequenceEqual(other.Barcodes))
        && JsonNode.DeepEquals(PriceOverride, other.PriceOverride)
        && Unit == other.Unit;

    /// <summary>
    /// Equals compares Barcodes, Price and PriceOverride, but the hash leaves them out and uses
    /// only the Barcodes count, so records equal under Equals always share a hash. Any field added
    /// to the hash must also be compared in Equals.
    /// </summary>
    public override int GetHashCode() =>
        System.HashCode.Combine(Id, Kind, Plu, VariantId, MenuItemId, Barcodes?.Count ?? -1);
}

/// <summary>
/// Каталожная ссылка скана `ScannedCatalogRef` (ScanCatalog.swift): совпавший ШК → vm-строка корзины.
/// </summary>
public sealed record ScannedCatalogRef(string ItemId, string? VariantId = null);

/// <summary>
/// Вариант позиции `ScanCatalogSku` (ScanCatalog.swift) — construct САЙТА (<c>menu_items.skus</c>), в
/// <c>products.json</c> он отсутствует. Терпимый декод тот же (поля nullable, <c>try?</c>).
/// </summary>
public sealed record ScanSku(string VariantId, string? Label = null, double? Price = null);

/// <summary>
/// `ScanProductsFile`: корень файла `products.json` (<c>contracts-v1.html#sync</c>). <c>version</c>
/// опускается (как в Swift) → дефолт 1. <c>products</c> — ключ — id товара
/// (<c>Products: [String: ScanCatalogItem]</c>), терпимый декод объекта. Корень не объект → ошибка парса.
/// </summary>
public sealed record ScanProductsFile
{
    /// <summary>Swift: <c>version: Int?</c> (опускается). Дефолт 1.</summary>
    public int Version { get; init; } = 1;

    /// <summary>Товары по ключу словаря.</summary>
    public IReadOnlyDictionary<string, ScanProduct> Products { get; init; } = new Dictionary<string, ScanProduct>();

    /// <summary>Swift: <c>updatedAt: String?</c>.</summary>
    public string? UpdatedAt { get; init; }

    /// <summary>
    /// Разбор `products.json` (терпимо). PORT-NOTE: Swift <c>decodeIfPresent(version ?? 1)</c>, контейнер
    /// <c>products</c> через <c>try?</c> (не объект → пустой, без падения).
    /// </summary>
    public static ScanProductsFile Parse(string json)
    {
        // A root that is an array, scalar or null gives JsonException. Malformed JSON text fails
        // in JsonNode.Parse before this check.
        var root = JsonNode.Parse(json) as JsonObject
            ?? throw new System.Text.Json.JsonException("products.json: не объект");
        // Ordinal comparison keeps keys case-sensitive, so "A1" and "a1" stay as two products. A
        // repeated key in the JSON overwrites the earlier entry.
        var map = new Dictionary<string, ScanProduct>(System.StringComparer.Ordinal);
        // A missing "products" key, or one that is not an object, gives an empty map, not an
        // error. Only a non-object root throws.
        if (root["products"] is JsonObject prods)
        {
            // Iteration follows the JSON object's order, but the result is a Dictionary, so
            // callers get no order guarantee.
            foreach (var (k, v) in prods)
            {
                // Entries whose value is not an object are skipped. The product's id comes from
                // its own "id" string, or from the dictionary key when that is missing or not a
                // string, so the map key and ScanProduct.Id can differ.
                if (v is JsonObject o) map[k] = ProductOf(o, k);
            }
        }
        // A "version" that is missing or unreadable becomes 1, so a file without the field reads
        // as version 1.
        return new ScanProductsFile
        {
            Version = JsonRead.Int(root, "version") ?? 1,
            Products = map,
            UpdatedAt = JsonRead.Str(root, "updatedAt"),
        };
    }

    /// <summary>
    /// Товар из JSON-объекта — общий строитель `ScanCatalogItem.init(from:)` для `products` И вариантной
    /// поверхности `skus` (`ResolveProduct.FindProduct`). Все поля терпимо (<c>JsonRead.*</c> ⇔ Swift
    /// <c>try?</c>: неверный тип = nil, товар остаётся). <paramref name="fallbackId"/> — Swift
    /// <c>id ?? dictKey</c>, даже если <c>id</c> не строка (fallback всегда ключ словаря).
    /// </summary>
    internal static ScanProduct ProductOf(JsonObject o, string fallbackId) => new(
        Id: JsonRead.Str(o, "id") ?? fallbackId,
        Kind: JsonRead.Str(o, "kind"),
        Barcodes: JsonRead.StrList(o, "barcodes"),
        Barcode: JsonRead.Str(o, "barcode"),
        Plu: JsonRead.Str(o, "plu"),
        SoldByWeight: JsonRead.Bool(o, "soldByWeight"),
        RequiresMarking: JsonRead.Bool(o, "requiresMarking"),
        IsAlcohol: JsonRead.Bool(o, "isAlcohol"),
        AlcoholCategory: JsonRead.Str(o, "alcoholCategory"),
        MarkingRequired: JsonRead.Bool(o, "markingRequired"),
        MarkingKind: JsonRead.Str(o, "markingKind"),
        Archived: JsonRead.Bool(o, "archived"),
        MenuItemId: JsonRead.Str(o, "menuItemId"),
        VariantId: JsonRead.Str(o, "variantId"),
        Name: JsonRead.Str(o, "name"),
        Price: JsonRead.Double(o, "price"),
        PriceOverride: o["priceOverride"]?.DeepClone(),
        Unit: JsonRead.Str(o, "unit"));
}

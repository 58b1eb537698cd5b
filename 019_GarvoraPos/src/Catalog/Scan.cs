using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Товар, найденный по штрихкоду. <see cref="Id"/> — id вариации.
/// </summary>
public sealed record ScanProduct
{
    /// <summary>id вариации.</summary>
    public required string Id { get; init; }

    public string? Kind { get; init; }

    /// <summary>Все коды продукта.</summary>
    public IReadOnlyList<string>? Barcodes { get; init; }

    /// <summary>Основной код.</summary>
    public string? Barcode { get; init; }

    /// <summary>Код PLU.</summary>
    public string? Plu { get; init; }

    /// <summary>Весовой товар.</summary>
    public bool? SoldByWeight { get; init; }

    /// <summary>Требуется маркировка.</summary>
    public bool? RequiresMarking { get; init; }

    /// <summary>Алкогольная продукция.</summary>
    public bool? IsAlcohol { get; init; }

    /// <summary>Категория алкоголя.</summary>
    public string? AlcoholCategory { get; init; }

    /// <summary>Марка обязательна.</summary>
    public bool? MarkingRequired { get; init; }

    /// <summary>Вид маркировки.</summary>
    public string? MarkingKind { get; init; }

    /// <summary>В архиве.</summary>
    public bool? Archived { get; init; }

    /// <summary>id позиции в меню.</summary>
    public string? MenuItemId { get; init; }

    /// <summary>id вариации.</summary>
    public string? VariantId { get; init; }

    /// <summary>
    /// Each nullable flag counts as true only when it is exactly true, so a missing flag reaches
    /// the sale as false. Arguments are passed by position and must follow the RuProduct
    /// constructor order.
    /// </summary>
    public Garvora.Orders.RuSale.RuProduct ToRu() => new(
        Id, IsAlcohol == true, AlcoholCategory, RequiresMarking == true, MarkingRequired == true,
        MarkingKind, Archived == true, MenuItemId, VariantId);

    public string? Name { get; init; }
    public double? Price { get; init; }

    /// <summary>Единица остатка (<c>pcs</c>, <c>kg</c>, <c>l</c> …).</summary>
    public string? Unit { get; init; }

    /// <summary>
    /// Переопределённая цена; <c>null</c> — без переопределения.
    /// </summary>
    public JsonNode? PriceOverride { get; init; }
}

/// <summary>
/// Ссылка на позицию каталога или её вариацию.
/// </summary>
public sealed record ScannedCatalogRef(string ItemId, string? VariantId = null);

public sealed record ScanSku(string VariantId, string? Label = null, double? Price = null);

public sealed record ScanIndexRef(string ItemId, string? VariantId = null);

/// <summary>
/// Индекс штрихкодов: код → позиция (и вариация).
/// </summary>
public sealed record ScanIndexFile(
    int Version,
    IReadOnlyDictionary<string, ScanIndexRef> Codes,
    string? UpdatedAt = null)
{
    public static ScanIndexFile Empty { get; } = new(1, new Dictionary<string, ScanIndexRef>(), null);

    public static ScanIndexFile Parse(string raw)
    {
        // Invalid JSON also throws from JsonNode.Parse; only a non-object root gets this message.
        if (JsonNode.Parse(raw) is not JsonObject root)
            throw new JsonException("barcode-index.json: не объект");
        // Codes are matched ordinally, so lookups are case-sensitive and need the exact
        // characters.
        var codes = new Dictionary<string, ScanIndexRef>(StringComparer.Ordinal);
        if (root["codes"] is JsonObject codesObj)
        {
            foreach (var (code, entryNode) in codesObj)
            {
                // Entries that are not objects are skipped without an error, so one bad entry does
                // not reject the whole index.
                if (entryNode is not JsonObject entry) continue;
                var itemId = Str(entry, "itemId");
                // A code whose itemId is absent or not a JSON string, such as the number 42, is
                // left out of the index.
                if (itemId is null) continue;
                codes[code] = new ScanIndexRef(itemId, Str(entry, "variantId"));
            }
        }
        // A missing or non-integer version falls back to 1, the same as Empty; for example,
        // "version": "2" as a string gives 1.
        return new ScanIndexFile(Int(root, "version") ?? 1, codes, Str(root, "updatedAt"));
    }

    static string? Str(JsonObject o, string k) =>
        o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Returns null for strings, fractions and values outside the int range.
    /// </summary>
    static int? Int(JsonObject o, string k) =>
        o[k] is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;
}

/*
 * Describes one sellable variant as a JSON record where only Id is required and every other member
 * is left out of the output while it is null.
 */
using System.Text.Json.Serialization;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Barcode and Barcodes are separate members, and nothing in this record keeps them in step. Price
/// and Position are nullable doubles, so a price missing from the input stays null rather than
/// becoming 0.
/// </summary>
public sealed record PosSkuVariant(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("optionValueIds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? OptionValueIds = null,
    [property: JsonPropertyName("sku"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Sku = null,
    [property: JsonPropertyName("barcode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Barcode = null,
    [property: JsonPropertyName("barcodes"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Barcodes = null,
    [property: JsonPropertyName("price"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Price = null,
    [property: JsonPropertyName("status"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Status = null,
    [property: JsonPropertyName("position"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Position = null);

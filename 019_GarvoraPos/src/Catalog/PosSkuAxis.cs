/*
 * Models an option axis and its selectable values as JSON records.
 */
using System.Text.Json.Serialization;

namespace Garvora.Pos.Catalog;

public sealed record PosSkuAxisValue(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("valueTranslations"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, string>? ValueTranslations = null,
    [property: JsonPropertyName("swatchHex"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SwatchHex = null);

/// <summary>
/// Id, Name and Values carry no ignore condition, so a null Values is written as null rather than
/// dropped, unlike ValueTranslations and SwatchHex.
/// </summary>
public sealed record PosSkuAxis(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("values")] IReadOnlyList<PosSkuAxisValue> Values);

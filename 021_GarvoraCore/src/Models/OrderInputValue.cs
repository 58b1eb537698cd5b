using System.Text.Json.Serialization;
using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>
/// One menu-item customization input, human-readable so kitchen
/// / customer display can render it without re-fetching the menu
/// config. Sparse over the wire.
/// </summary>
public sealed record OrderInputValue : WireModel
{
    /// <summary>
    /// Defaults to an empty string, never null, when the field id is missing from the payload.
    /// </summary>
    [JsonPropertyName("fieldId")]
    [JsonInclude]
    public string FieldId { get; init; } = "";

    [JsonPropertyName("label")]
    [JsonInclude]
    public string? Label { get; init; }

    /// <summary>
    /// Free-form string; nothing here restricts it to a fixed set of input types.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonInclude]
    public string? Type { get; init; }

    /// <summary>
    /// Scalar answer for non-file types. Numbers and booleans are
    /// stringified with invariant culture so the display surface
    /// doesn't have to know the type to format them.
    /// </summary>
    [JsonPropertyName("value")]
    [JsonInclude]
    public string? Value { get; init; }

    /// <summary>
    /// FileKey, FileMime and FileSize describe a file answer and are all nullable, so a scalar
    /// answer can leave them out.
    /// </summary>
    [JsonPropertyName("fileKey")]
    [JsonInclude]
    public string? FileKey { get; init; }

    [JsonPropertyName("fileMime")]
    [JsonInclude]
    public string? FileMime { get; init; }

    /// <summary>
    /// Stored as long so sizes beyond the int range survive a round trip.
    /// </summary>
    [JsonPropertyName("fileSize")]
    [JsonInclude]
    public long? FileSize { get; init; }

    /// <summary>
    /// Null means no price change was sent, which differs from a delta of 0.
    /// </summary>
    [JsonPropertyName("priceDelta")]
    [JsonInclude]
    public double? PriceDelta { get; init; }
}

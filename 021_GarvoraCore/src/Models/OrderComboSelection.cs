using System.Text.Json.Serialization;
using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>
/// One combo slot's pick, human-readable so kitchen / customer
/// display can render it without re-resolving catalog ids.
/// Sparse over the wire.
/// </summary>
public sealed record OrderComboSelection : WireModel
{
    /// <summary>
    /// Non-nullable with an empty default, so a missing slotId deserializes to an empty string
    /// rather than null.
    /// </summary>
    [JsonPropertyName("slotId")]
    [JsonInclude]
    public string SlotId { get; init; } = "";

    [JsonPropertyName("itemId")]
    [JsonInclude]
    public string ItemId { get; init; } = "";

    /// <summary>
    /// Optional display copy of the item's name; null when the sender left it out.
    /// </summary>
    [JsonPropertyName("name")]
    [JsonInclude]
    public string? Name { get; init; }

    /// <summary>
    /// Nullable so an absent delta stays distinct from an explicit zero.
    /// </summary>
    [JsonPropertyName("priceDelta")]
    [JsonInclude]
    public double? PriceDelta { get; init; }
}

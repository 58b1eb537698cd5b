using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

/// <summary>
/// A modifier <i>option</i> (value) as it appears in a CDN item's modifier group — a
/// different (wider) shape than the tenant-face <c>CDNModifier</c>. iOS
/// <c>CDNModel.CDNLocation.Item.Modifier.ModifierValue</c> (<c>Data/Service/CDN.swift</c>):
/// an id, a name, a price, an optional default, and optional stop-list flags. Shared by the
/// manager catalogue screen and the tenant menu (mk.1).
/// </summary>
public sealed record CdnModifierOption : WireModel
{
    /// <summary>Modifier value id — unique across the whole <c>cdn.locations</c> catalogue (iOS comment).</summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Empty when absent. Nothing here requires a name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Price is a double, so sums of several options can carry binary rounding.
    /// </summary>
    public double Price { get; set; }

    /// <summary>The option pre-selected when the item is added.</summary>
    public bool IsDefault { get; set; }

    public bool Stoplist { get; set; }

    /// <summary>
    /// Kept as a raw string. Nothing here parses it or checks it against Stoplist.
    /// </summary>
    public string? StoplistUntil { get; set; }
}

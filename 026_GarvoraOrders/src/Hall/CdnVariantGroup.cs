using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

/// <summary>One variant group of a CDN menu item (size, dough …): the guest picks one of its variants.</summary>
public sealed record CdnVariantGroup : WireModel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<CdnVariant> Variants { get; set; } = [];
}

/// <summary>One variant of a group; its price replaces the item's price.</summary>
public sealed record CdnVariant : WireModel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double Price { get; set; }
    public bool IsDefault { get; set; }
    public bool Stoplist { get; set; }
    public string? StoplistUntil { get; set; }
}

using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

/// <summary>One paid add-on of a CDN menu item.</summary>
public sealed record CdnAddon : WireModel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double Price { get; set; }
    public bool Stoplist { get; set; }
    public string? StoplistUntil { get; set; }
}

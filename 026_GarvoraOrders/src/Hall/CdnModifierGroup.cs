using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

/// <summary>One modifier group of a CDN menu item: its options, the selection bounds, and the prefixes
/// ("extra", "no" …) it offers with their price multipliers.</summary>
public sealed record CdnModifierGroup : WireModel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<CdnModifierOption> Options { get; set; } = [];
    public bool? Required { get; set; }
    public bool? Multiple { get; set; }
    public double? MinSelections { get; set; }
    public double? MaxSelections { get; set; }
    public double? FreeSelections { get; set; }
    public List<string> Prefixes { get; set; } = [];
    public Dictionary<string, double> PrefixMultipliers { get; set; } = [];
}

using System.Text.Json.Nodes;
using Garvora.Core;

namespace Garvora.Tsd.Cutting;

/// <summary>One configured yield output: a product and the expected share of the mass.</summary>
public sealed record CutTemplateOutput(string ProductId, double YieldPct, double? CostSharePct = null);

/// <summary>One permitted decomposition of an input product into output products with their yields.</summary>
public sealed record CutTemplate(string Id, string Name, string InputProductId, IReadOnlyList<CutTemplateOutput> Outputs)
{
    /// <summary>
    /// Outputs are compared element by element in order, since list references would otherwise
    /// differ between equal templates.
    /// </summary>
    public bool Equals(CutTemplate? o) =>
        o is not null && Id == o.Id && Name == o.Name && InputProductId == o.InputProductId && Outputs.SequenceEqual(o.Outputs);

    /// <summary>
    /// Hashing only Id and InputProductId stays consistent with Equals: equal templates always
    /// share these fields.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, InputProductId);
}

/// <summary>A product the terminal may reference by id. Unit is its measure, where the catalog knows it.</summary>
public sealed record CutProductInfo(string Name, string Unit);

/// <summary>The cutting editor's reference data, all scoped to one cutting warehouse.</summary>
public sealed record CutBases(
    string WarehouseId,
    IReadOnlyList<CutTemplate> Templates,
    IReadOnlyDictionary<string, CutProductInfo> Products)
{
    public static CutBases Empty { get; } = new("", [], new Dictionary<string, CutProductInfo>());

    /// <summary>
    /// Returns a new list each time; a null id yields an empty list instead of matching nothing by
    /// accident.
    /// </summary>
    public IReadOnlyList<CutTemplate> For(string inputProductId) =>
        inputProductId is null ? new List<CutTemplate>() : Templates.Where(t => t.InputProductId == inputProductId).ToList();
}

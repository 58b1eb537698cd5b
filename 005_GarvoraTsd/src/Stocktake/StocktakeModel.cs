using Garvora.Core; using Garvora.Sync;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Stocktake;

/// <summary>An inventory-product snapshot.  Category and supplier are read from the product's Json.</summary>
public sealed record StProduct(string Id, string Name, string Unit, double? PackSize, string? Category, string? SupplierId, bool Marking)
{
    public static StProduct Of(TsdProduct p) { var o = TsdJson.ParseObject(p.Json);
        return new StProduct(p.Id, p.Name, p.Unit, p.PackSize, TsdJson.Str(o, "category"), TsdJson.Str(o, "supplierId"), p.Marking); }
    /// <summary>
    /// Fallback when no product record is known: the id also serves as the name, and the unit is
    /// pcs.
    /// </summary>
    public static StProduct Bare(string id) => new(id, id, "pcs", null, null, null, false);
}

/// <summary>The basket's product selection.  `full` is it all; categories/suppliers/cells/products
/// select by the listed ids.</summary>
public sealed record StScope(string Scope = StScope.Full, IReadOnlyList<string>? Ids = null)
{
    public const string Full = "full", Categories = "categories", Suppliers = "suppliers", Cells = "cells", Products = "products";
    public static IReadOnlyList<string> All { get; } = [Full, Categories, Suppliers, Cells, Products];
    public IReadOnlyList<string> IdList => Ids ?? Array.Empty<string>();
    public bool IsFull => Scope == Full;
    /// <summary>
    /// Ids are compared in order, so the same ids in a different order are not equal. A null Ids
    /// list equals an empty one.
    /// </summary>
    public bool Equals(StScope? o) => o is not null && Scope == o.Scope && IdList.SequenceEqual(o.IdList);
    /// <summary>
    /// Hashes only the count, which stays consistent with Equals because equal lists have equal
    /// counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Scope, IdList.Count);

    /// <summary>Whether the product falls in this selection; <paramref name="cellsOf"/> gives the
    /// cells a product lies in. A non-full scope with no ids selects nothing.</summary>
    public bool Includes(StProduct p, Func<string, IReadOnlySet<string>> cellsOf) => Scope switch
    {
        Full => true,
        Categories => p.Category is { } c && IdList.Contains(c),
        Suppliers => p.SupplierId is { } s && IdList.Contains(s),
        Cells => cellsOf(p.Id).Overlaps(IdList),
        Products => IdList.Contains(p.Id),
        _ => false,
    };

    /// <summary>The basis object — type stocktake-scope, always scope;
    /// ids only for the non-full scopes with a non-empty selection.</summary>
    public JsonObject BasisJson()
    {
        var o = new JsonObject { ["type"] = "stocktake-scope", ["scope"] = Scope };
        // Ids are never written for full, so a full scope always round-trips without ids.
        if (!IsFull && IdList.Count > 0)
            o["ids"] = new JsonArray(IdList.Select(i => (JsonNode?)i).ToArray());
        return o;
    }

    /// <summary>The scope a basis says; absent/unknown ⇒ full.
    /// The ids are taken as stored.</summary>
    public static StScope FromBasis(JsonObject? o)
    {
        if (o is null || TsdJson.Str(o, "type") != "stocktake-scope") return new StScope();
        string? s = TsdJson.Str(o, "scope");
        // An unknown scope string falls back to full but keeps any stored ids. BasisJson then
        // omits those ids.
        return new StScope(s is not null && All.Contains(s) ? s : Full, TsdJson.Strings(TsdJson.Arr(o, "ids")));
    }
}

/// <summary>The live diff — expected vs counted.</summary>
public sealed record StDiscrepancy(StProduct Product, double Expected, double Counted)
{
    /// <summary>
    /// Positive means a surplus, e.g. counted 9.5 against expected 10 gives −0.5.
    /// </summary>
    public double Delta => StocktakeMath.Round6(Counted - Expected);
}

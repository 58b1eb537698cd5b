namespace Garvora.Tsd.Stocktake;

/// <summary>A slot's aggregate — what a count sheet prints and what gets exported.</summary>
public sealed record StSlot(string ProductId, string Cell, string Zone, double Qty, IReadOnlySet<string> Subs, int Events);

/// <summary>A distinct accepted code of a cell's stock. <see cref="ProductId"/> empty = its
/// designator did not address a product row.</summary>
public sealed record StCounted(string ProductId, string Cell, double Qty, IReadOnlyList<string> BaseRevs)
{
    /// <inheritdoc/>
    public bool Equals(StCounted? o) =>
        o is not null && ProductId == o.ProductId && Cell == o.Cell && Qty.Equals(o.Qty) && BaseRevs.SequenceEqual(o.BaseRevs);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(ProductId, Cell, Qty);
}

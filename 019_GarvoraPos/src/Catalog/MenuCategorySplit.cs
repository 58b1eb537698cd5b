/*
 * Bundles two filtered category lists with the tree index and navigation built from them, so the
 * menu screen gets all four from one split and compares whole splits by value.
 */
using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

/// <summary>Menu categories split: drop 0-item leaves, keep 0-item nodes as headers.</summary>
public sealed record MenuCategorySplit(
    IReadOnlyList<CdnCategory> Sellable,
    IReadOnlyList<CdnCategory> Nodes,
    CategoryTreeIndex Index,
    CategoryNav Nav)
{
    public static MenuCategorySplit Empty { get; } = new(
        Array.Empty<CdnCategory>(), Array.Empty<CdnCategory>(),
        CategoryTreeIndex.Empty, CategoryNav.Empty);

    /// <summary>
    /// Lists compare in order, so reordered categories make splits unequal.
    /// </summary>
    public bool Equals(MenuCategorySplit? other) =>
        other is not null &&
        Sellable.SequenceEqual(other.Sellable) &&
        Nodes.SequenceEqual(other.Nodes) &&
        Index.Equals(other.Index) &&
        Nav.Equals(other.Nav);

    /// <summary>
    /// Equal splits have equal list lengths, so counts alone keep the hash consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Sellable.Count, Nodes.Count);
}

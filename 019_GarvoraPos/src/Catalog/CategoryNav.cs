using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

/// <summary>Category navigation: parent→children + cumulative counts for the menu UI.</summary>
public sealed record CategoryNav(
    IReadOnlyDictionary<string, CdnCategory> ById,
    IReadOnlyDictionary<string, int> OwnCount,
    IReadOnlyDictionary<string, int> SubtreeCount,
    IReadOnlyDictionary<string, IReadOnlyList<CdnCategory>> NavChildren,
    bool HasNesting)
{
    /// <summary>
    /// Shared instance with no categories; every lookup on it yields an empty list, an empty string
    /// or zero.
    /// </summary>
    public static CategoryNav Empty { get; } = new(
        new Dictionary<string, CdnCategory>(),
        new Dictionary<string, int>(),
        new Dictionary<string, int>(),
        new Dictionary<string, IReadOnlyList<CdnCategory>>(),
        false);

    /// <summary>Children of <paramref name="parentId"/>.</summary>
    public IReadOnlyList<CdnCategory> Children(string parentId) =>
        NavChildren.GetValueOrDefault(parentId) ?? Array.Empty<CdnCategory>();

    /// <summary>
    /// Only children with items somewhere below them are stored, so a category whose sub-categories
    /// are all empty counts as having no children.
    /// </summary>
    public bool HasChildren(string categoryId) => Children(categoryId).Count > 0;

    /// <summary>Items directly in this category.</summary>
    public int OwnCountOf(string categoryId) => OwnCount.GetValueOrDefault(categoryId);

    /// <summary>Items in this category or any descendant.</summary>
    public int SubtreeCountOf(string categoryId) => SubtreeCount.GetValueOrDefault(categoryId);

    /// <summary>Active leaf → its parent level; empty root; else active itself.</summary>
    public string LevelIdFor(CategoryTreeIndex index, string activeCategoryId) =>
        activeCategoryId == "" ? "" :
        !HasChildren(activeCategoryId) ? index.ParentOrRoot(activeCategoryId) :
        activeCategoryId;

    /// <summary>Root→leaf category chain; unknown ids are skipped.</summary>
    public IReadOnlyList<CdnCategory> Trail(CategoryTreeIndex index, string categoryId) =>
        categoryId == "" ? new List<CdnCategory>() :
        CategoryTree.TrailIds(index, categoryId)
            .Select(id => ById.GetValueOrDefault(id))
            .OfType<CdnCategory>()
            .ToList();

    // IReadOnlyDictionary has no structural equality; compare sizes + keys instead.
    public bool Equals(CategoryNav? other) =>
        other is not null &&
        HasNesting == other.HasNesting &&
        ById.Count == other.ById.Count && ById.Keys.SequenceEqual(other.ById.Keys) &&
        SubtreeCount.Count == other.SubtreeCount.Count &&
        SubtreeCount.All(kv => other.SubtreeCount.GetValueOrDefault(kv.Key) == kv.Value);

    /// <summary>
    /// Hashes only fields that Equals also compares, so equal navs hash alike; navs of the same
    /// size will share a hash and Equals decides.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ById.Count, HasNesting);
}

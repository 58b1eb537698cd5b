namespace Garvora.Pos.Catalog;

/// <summary>
/// The menu's category tree, of any depth, narrowed to the two reads every till consumer makes: a category's parent
/// and a category's direct children. <see cref="Empty"/> is the flat answer while there is no tree to read.
/// </summary>
public sealed record CategoryTreeIndex(
    IReadOnlyDictionary<string, string> ParentOf,
    IReadOnlyDictionary<string, IReadOnlyList<string>> ChildrenOf,
    IReadOnlyList<string> RootIds)
{
    /// <summary>
    /// One shared instance; its maps are empty, so Knows is always false and every id reads as a
    /// root with no children.
    /// </summary>
    public static CategoryTreeIndex Empty { get; } = new(
        new Dictionary<string, string>(),
        new Dictionary<string, IReadOnlyList<string>>(),
        Array.Empty<string>());

    /// <summary>True only once <see cref="ParentOf"/> actually knows this id.</summary>
    public bool Knows(string categoryId) => ParentOf.ContainsKey(categoryId);

    /// <summary>A category's parent, or an empty string for a root or an id the index does not know.</summary>
    public string ParentOrRoot(string categoryId) => ParentOf.GetValueOrDefault(categoryId) ?? "";

    /// <summary>
    /// An unknown parent gives an empty list rather than null, so callers can enumerate without
    /// checking.
    /// </summary>
    public IReadOnlyList<string> Children(string parentId) => ChildrenOf.GetValueOrDefault(parentId) ?? Array.Empty<string>();

    /// <summary>Equal when the roots, the parent map and the children lists hold the same contents.</summary>
    public bool Equals(CategoryTreeIndex? other)
        => other is not null
           && RootIds.SequenceEqual(other.RootIds)
           && ParentOf.Count == other.ParentOf.Count
           && ParentOf.All(kv => other.ParentOf.TryGetValue(kv.Key, out var parent) && parent == kv.Value)
           && ChildrenOf.Count == other.ChildrenOf.Count
           && ChildrenOf.All(kv => other.ChildrenOf.TryGetValue(kv.Key, out var children) && children.SequenceEqual(kv.Value));

    /// <summary>
    /// Uses only counts, which is consistent with Equals because equal indexes always have equal
    /// counts; it just collides often between indexes of the same size.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ParentOf.Count, ChildrenOf.Count, RootIds.Count);
}

using Garvora.Orders.Hall;

namespace Garvora.Pos.Taking;

/// <summary>The menu's tag context: item tags + the item's OWN category + the category path up
/// to the root. Items are looked up by id; the first category listing an item wins.</summary>
public sealed class AgeCheckMenu
{
    /// <summary>
    /// Maps item id to the item and its own category. A null category means only the item's own
    /// tags apply.
    /// </summary>
    readonly Dictionary<string, (CdnMenuItem Item, string? OwnCategory)> _items =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Maps category id to parent id, where null marks a root. GetValueOrDefault also yields null
    /// for an unknown id.
    /// </summary>
    readonly Dictionary<string, string?> _parents = new(StringComparer.Ordinal);

    /// <summary>The browse source's categories plus an optional node list, used only to
    /// reconstruct the parent chain of categories the browse source lacks. Where both carry a
    /// category, the browse categories' parent wins.</summary>
    public AgeCheckMenu(IEnumerable<CdnCategory> categories, IEnumerable<CdnCategory>? nodes = null)
    {
        Categories = categories;
        // Nodes first; then the browse categories, whose own parentId wins over any node's.
        foreach (var c in (nodes ?? []).Concat(categories))
            if (!string.IsNullOrEmpty(c.Id))
                _parents[c.Id] = string.IsNullOrEmpty(c.ParentId) ? null : c.ParentId;
        // Items come only from the browse categories. Nodes only supply parents.
        foreach (var c in categories)
        {
            // An empty id or the uncategorized pseudo-category gives no own category, so no
            // category tags are added.
            var cat = string.IsNullOrEmpty(c.Id) || c.Id == UncategorizedId ? null : c.Id;
            foreach (var it in c.Items)
                _items.TryAdd(it.Id, (it, cat));   // first wins: the tag chain shouldn't depend on order
        }
    }

    /// <summary>The pseudo-category the CDN assigns to items in no category — never a tree node;
    /// items under it keep only their own tags.</summary>
    public const string UncategorizedId = "__uncat__";

    public IEnumerable<CdnCategory> Categories { get; }

    /// <summary>The menu item with this id, or null when it is not on the menu.</summary>
    public CdnMenuItem? Item(string itemId) =>
        _items.TryGetValue(itemId, out var found) ? found.Item : null;

    /// <summary>The required age of one item: its own tags + its OWN category + the ancestors'
    /// tags up to the root, walked by the reconstructed parents. Null when the item is not on the
    /// menu, or when there are no settings.</summary>
    public int? AgeOf(string itemId, AgeCheckSettings? st) =>
        st is not null && _items.TryGetValue(itemId, out var found)
            ? AgeCheckRules.AgeOf(
                AgeCheckRules.TagsOf(found.Item), found.OwnCategory, st,
                id => _parents.GetValueOrDefault(id))
            : null;   // no settings, or not on the menu: the caller falls back to the item's own tags
}

using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

/// <summary>Menu tree index + grouping helpers.</summary>
public static class CategoryTree
{
    public const string Root = "";

    /// <summary>First-wins dedupe; self/dangling/cyclic parents → root.</summary>
    public static CategoryTreeIndex BuildIndex(IReadOnlyList<CdnCategory> categories)
    {
        // With no input there is nothing to index, so the shared empty index is returned.
        if (categories.Count == 0) return CategoryTreeIndex.Empty;

        // First record for an id wins.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var unique = new List<CdnCategory>(categories.Count);
        foreach (var c in categories)
        {
            // Skips empty ids, since the empty id is the Root key, and skips later records with an
            // id already seen.
            if (c.Id.Length == 0 || !seen.Add(c.Id)) continue;
            unique.Add(c);
        }

        var parentOf = new Dictionary<string, string?>(StringComparer.Ordinal);
        var childrenOf = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var parents = new List<string>();
        var roots = new List<string>();
        foreach (var c in unique)
        {
            var p = c.ParentId;
            // A parent is kept only if it names a kept id other than itself. An empty,
            // self-referencing or unknown parent makes this category a root.
            string? pp = string.IsNullOrEmpty(p) || p == c.Id || !seen.Contains(p!) ? null : p;
            parentOf[c.Id] = pp;
            if (pp is null)
            {
                roots.Add(c.Id);
            }
            else
            {
                if (!childrenOf.TryGetValue(pp, out var kids))
                {
                    childrenOf[pp] = kids = new List<string>();
                    // Records parents in first-seen order so the children map follows input order.
                    parents.Add(pp);
                }
                kids.Add(c.Id);
            }
        }

        // Cycle guard: every node must be reachable from a root via resolved children.
        // Anything not reachable is in a cycle → promote to root.
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        void MarkFrom(string start)
        {
            // Iterative DFS over resolved children (childrenOf) from a reachable start.
            var stack = new Stack<string>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                var id = stack.Pop();
                // A node reached twice is expanded only once.
                if (!reachable.Add(id)) continue;
                if (childrenOf.TryGetValue(id, out var kids))
                    foreach (var k in kids) stack.Push(k);
            }
        }

        // Iterates over a copy, because nodes promoted below are appended to roots afterwards.
        foreach (var r in roots.ToList()) MarkFrom(r);
        // Runs in input order. Promoting one node of a loop and marking from it reaches the rest
        // of that loop, so each loop gives up one root. Example: A→B and B→A leaves both
        // unreachable. A is cut from B's children, becomes a root, and B is then reached under A.
        foreach (var c in unique)
        {
            if (reachable.Contains(c.Id)) continue;
            // Cut this node's parent edge so it stands alone as a root.
            var old = parentOf[c.Id];
            if (old is not null && childrenOf.TryGetValue(old, out var kids))
            {
                kids.Remove(c.Id);
                if (kids.Count == 0)
                {
                    childrenOf.Remove(old);
                    // Keeps parents in step with childrenOf so the index never holds an empty
                    // child list.
                    parents.Remove(old);
                }
            }
            parentOf[c.Id] = null;
            roots.Add(c.Id);
            MarkFrom(c.Id);
        }

        var children = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var pid in parents) children[pid] = childrenOf[pid].ToList();
        return new CategoryTreeIndex(parentOf, children, roots.ToList());
    }

    /// <summary>Unknown id → none. Otherwise id + all descendants: the SQL bind.</summary>
    public static IReadOnlyList<string> SubtreeIds(CategoryTreeIndex index, string categoryId)
    {
        // An unknown id yields nothing, not a list holding just that id.
        if (!index.Knows(categoryId)) return Array.Empty<string>();
        var outList = new List<string> { categoryId };
        var seen = new HashSet<string> { categoryId };
        // outList grows while it is walked, giving a breadth-first order: the id first, then its
        // descendants level by level.
        for (var i = 0; i < outList.Count; i++)
        {
            foreach (var kid in index.Children(outList[i]))
                if (seen.Add(kid)) outList.Add(kid);
        }
        return outList;
    }

    /// <summary>Root→node chain; stops at missing parent or cycle.</summary>
    public static IReadOnlyList<string> TrailIds(CategoryTreeIndex index, string categoryId)
    {
        if (!index.Knows(categoryId)) return Array.Empty<string>();
        var acc = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // seen ends the walk if the parent chain loops. A root (null parent) or an unknown id also
        // ends it.
        for (string? id = categoryId; id is not null && index.Knows(id) && seen.Add(id); id = index.ParentOf[id])
            acc.Add(id);
        // Ids are collected from the node upward, so reversing puts the root first.
        acc.Reverse();
        return acc;
    }

    /// <summary>Path-up target after picking a node. <paramref name="levelId"/> "" = root.</summary>
    public static string StripUpTarget(
        CategoryTreeIndex index, string activeCategoryId, string levelId, bool includeSubtree = false)
    {
        if (levelId == "") return Root;
        if (includeSubtree) return levelId;                    // stay, show subtree
        // Picking another node moves to that level; picking the current level again goes up one.
        if (activeCategoryId != levelId) return levelId;       // switching level
        return index.ParentOrRoot(levelId);                    // drill up
    }

    /// <summary>Splits menu categories into sellable leaves and navigation nodes with index and nav.</summary>
    public static MenuCategorySplit SplitMenuCategories(IReadOnlyList<CdnCategory> categories)
    {
        if (categories.Count == 0) return MenuCategorySplit.Empty;
        var index = BuildIndex(categories);
        var nav = BuildNav(categories, index);
        // Uses subtree counts, so a category with no items of its own qualifies when a descendant
        // has items.
        var sellable = categories.Where(c => nav.SubtreeCountOf(c.Id) > 0).ToList();  // incl. sections that contain items
        var nodes = sellable.Where(c => c.Items.Count > 0).ToList();                  // actual leaves
        return new MenuCategorySplit(nodes, sellable, index, nav);
    }

    /// <summary>Menu screen filter: no query → active subtree or all; query → typeahead tree.</summary>
    public static IReadOnlyList<CdnCategory> FilterMenuTree(
        IReadOnlyList<CdnCategory> categories,
        CategoryTreeIndex index,
        string activeCategoryId,
        bool includeSubtree,
        string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            if (activeCategoryId == Root) return categories;
            if (!includeSubtree)
                return categories.Where(c => c.Id == activeCategoryId).ToList();
            // An empty set means the id is unknown to the index.
            var ids = SubtreeIds(index, activeCategoryId).ToHashSet(StringComparer.Ordinal);
            return ids.Count > 0
                ? categories.Where(c => ids.Contains(c.Id)).ToList()
                : categories.Where(c => c.Id == activeCategoryId).ToList();
        }

        // With search text, the active category and subtree flag play no part.
        return MenuFilter.FilterMenu(
            categories, null, query, null);
    }

    /// <summary>Builds navigation with visible = non-empty only (subtree &gt; 0).</summary>
    public static CategoryNav BuildNav(IReadOnlyList<CdnCategory> nodes, CategoryTreeIndex index)
    {
        if (nodes.Count == 0) return CategoryNav.Empty;

        var byId = new Dictionary<string, CdnCategory>(StringComparer.Ordinal);
        // The first record per id wins, matching BuildIndex.
        foreach (var c in nodes) if (c.Id.Length > 0) byId.TryAdd(c.Id, c);

        // Own count = direct item count.
        var ownCount = byId.ToDictionary(kv => kv.Key, kv => kv.Value.Items.Count, StringComparer.Ordinal);

        // Subtree count = own + descendants, processed bottom-up over the ownership tree (acyclic).
        var order = new List<string>(byId.Count);
        // Depth-first from the roots. BuildIndex has removed loops, so each reachable node is
        // listed once.
        var stack = new List<string>(index.RootIds);
        while (stack.Count > 0)
        {
            var id = stack[^1];
            stack.RemoveAt(stack.Count - 1);
            order.Add(id);
            stack.AddRange(index.Children(id));
        }

        var subtreeCount = new Dictionary<string, int>(order.Count, StringComparer.Ordinal);
        // `order` lists a node before its descendants, so walk it in reverse (post-order).
        for (var i = order.Count - 1; i >= 0; i--)
        {
            var id = order[i];
            // Example: own 2, with children whose subtree counts are 3 and 0, gives 5.
            var total = ownCount.GetValueOrDefault(id);
            foreach (var kid in index.Children(id))
                total += subtreeCount.GetValueOrDefault(kid);
            subtreeCount[id] = total;
        }

        // Children grouping: roots under "" root key + non-root parents, in index order.
        var navChildren = new Dictionary<string, IReadOnlyList<CdnCategory>>(StringComparer.Ordinal)
        {
            [Root] = Resolve(index.RootIds),
        };
        foreach (var (parentId, kids) in index.ChildrenOf)
            navChildren[parentId] = Resolve(kids);

        // True only when some non-root category has at least one item in its subtree.
        var hasNesting = index.ParentOf.Any(kv => kv.Value is not null && subtreeCount.GetValueOrDefault(kv.Key) > 0);

        return new CategoryNav(byId, ownCount, subtreeCount, navChildren, hasNesting);

        // Drops ids whose subtree holds no items and ids that have no record in byId.
        IReadOnlyList<CdnCategory> Resolve(IEnumerable<string> ids) =>
            ids.Where(id => subtreeCount.GetValueOrDefault(id) > 0)
               .Select(id => byId.GetValueOrDefault(id)).OfType<CdnCategory>().ToList();
    }
}

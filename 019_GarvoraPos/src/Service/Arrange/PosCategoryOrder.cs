using System.Collections.Immutable;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.Arrange;

/// <summary>
/// How a category id is moved inside its siblings.
/// <see cref="Index"/> uses the index passed to <see cref="PosCategoryOrder.Move"/>;
/// the other kinds resolve theirs.
/// </summary>
public enum CategoryMoveKind
{
    /// <summary>One place toward the front.</summary>
    Up,

    /// <summary>One place toward the back.</summary>
    Down,

    /// <summary>To the front.</summary>
    First,

    /// <summary>To the back.</summary>
    Last,

    /// <summary>To the exact index passed to the move.</summary>
    Index
}

/// <summary>
/// The category ordering file (categoryOrder) and the arithmetic over it.
/// Every function here is pure: read, validate, apply, move, patch and
/// serialize hold no state.
/// </summary>
/// <remarks>
/// <para><see cref="Read"/> validates, <see cref="SetParent(System.Collections.Generic.IReadOnlyDictionary{string,System.Collections.Generic.IReadOnlyList{string}}, string, System.Collections.Generic.IReadOnlyList{string})"/>
/// is what an edit emits, the <c>Apply</c> overloads are the layering and
/// <see cref="ApplyToIndex"/> reorders an index built by <see cref="CategoryTree"/>.</para>
/// <para>Resolution is an ordered union: a parent's ordered ids first in list
/// order (layers in priority order), then every other sibling in observed
/// order — a newly created category appears where the catalog put it.</para>
/// </remarks>
public static class PosCategoryOrder
{
    /// <summary>The placeholder key for top-level siblings.</summary>
    public const string Root = "";

    /// <summary>Parents kept from a file, in file order.</summary>
    public const int MaxParents = 300;

    /// <summary>Ids kept per parent list.</summary>
    public const int MaxIds = 300;

    /// <summary>The longest id accepted.</summary>
    public const int IdMax = 128;

    /// <summary>
    /// The shared empty order, Ordinal like every map here. Read and SetParent return this same
    /// instance when nothing is left.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>> None { get; } =
        new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<string>>(System.StringComparer.Ordinal);

    /// <summary>
    /// Accepts 1 to IdMax (128) characters; null fails.
    /// </summary>
    private static bool GoodId(string? s) => s is { Length: > 0 } && s.Length <= IdMax;

    /// <summary>
    /// Non-string JSON values become null, which GoodId then rejects.
    /// </summary>
    private static string? StrOf(System.Text.Json.Nodes.JsonNode? n)
        => n is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>
    /// Validated, order-preserving ordered-id list for <b>one parent</b>:
    /// drops non-strings, blank ids, ids over <see cref="IdMax"/>, anything
    /// past <see cref="MaxIds"/>, and repeats (first kept) — anything but an
    /// array is empty.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> SanitizeIds(System.Text.Json.Nodes.JsonNode? raw)
        => raw is System.Text.Json.Nodes.JsonArray arr ? SanitizeIds(arr.Select(StrOf)) : [];

    /// <summary>
    /// Same rules for an in-memory list of ids — what editors submit for one
    /// parent. Null and empty entries drop.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> SanitizeIds(System.Collections.Generic.IEnumerable<string?> ids)
    {
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var order = new System.Collections.Generic.List<string>();
        foreach (var raw in ids)
        {
            // The first occurrence wins; later repeats are skipped.
            if (!GoodId(raw) || !seen.Add(raw!)) continue;
            order.Add(raw!);
            if (order.Count >= MaxParents) break;
        }
        return order;
    }

    /// <summary>
    /// <c>parentId</c> → ordered child ids from a stored file: each value
    /// <see cref="SanitizeIds(System.Text.Json.Nodes.JsonNode?)"/>-ed, parent keys
    /// over <see cref="IdMax"/> and empty lists dropped, at most
    /// <see cref="MaxParents"/> parents; anything but an object is <see cref="None"/>.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>> Read(
        System.Text.Json.Nodes.JsonNode? raw)
    {
        var o = raw as System.Text.Json.Nodes.JsonObject;
        if (o is null) return None;
        var map = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<string>>(System.StringComparer.Ordinal);
        foreach (var (parent, child) in o)
        {
            // The empty key is accepted; it is Root, the top-level siblings.
            if (parent!.Length > IdMax) continue;
            var ids = SanitizeIds(child);
            if (ids.Count == 0) continue;
            map[parent] = ids;
            // Stops after MaxParents entries kept. Later parents in the file are dropped.
            if (map.Count >= MaxParents) break;
        }
        // An empty result is the shared None instance, not a new map.
        return map.Count == 0 ? None : map;
    }

    /// <summary>
    /// One place's own order from a workspace: design.categoryOrder.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>> ReadPlace(System.Text.Json.Nodes.JsonNode? workspace)
    {
        // A missing or non-object workspace or design yields None through Read(null).
        var design = (workspace as System.Text.Json.Nodes.JsonObject)?["design"] as System.Text.Json.Nodes.JsonObject;
        return Read(design?["categoryOrder"]);
    }

    /// <summary>True when the file orders anything.</summary>
    public static bool Has(System.Text.Json.Nodes.JsonNode? raw) => Read(raw).Count > 0;

    /// <summary>
    /// Back to a JSON object: entry order kept, each list an array of strings.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject ToJson(System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>> order)
    {
        var o = new System.Text.Json.Nodes.JsonObject();
        foreach (var (parent, ids) in order)
            o[parent] = new System.Text.Json.Nodes.JsonArray([.. ids.Select(id => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(id))]);
        return o;
    }

    /// <summary>
    /// Every layer that can drive the order in a place, priority first.
    /// <paramref name="device"/> last, only where the place cannot publish.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<
        System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>> Layers(
        System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>? point,
        System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>? place,
        System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>? device,
        bool canPublish)
    {
        var layers = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>>
        {
            point ?? None,
            place ?? None
        };
        // The list has three layers only when the place cannot publish, otherwise two.
        if (!canPublish) layers.Add(device ?? None);
        return layers;
    }

    /// <summary>True when a layer list orders anything.</summary>
    public static bool AnyLayer(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>>? layers)
        => layers is not null && layers.Any(l => l is { Count: > 0 });

    /// <summary>
    /// Each id's <em>effective</em> parent, in catalog order: unknown, self and
    /// cyclic parents become top level, invalid ids are skipped and the first
    /// occurrence of an id is kept.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> Parents(
        System.Collections.Generic.IEnumerable<(string Id, string Parent)> categories)
    {
        var knownParent = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        var known = new System.Collections.Generic.List<string>();
        foreach (var (id, parent) in categories)
        {
            if (!GoodId(id) || knownParent.ContainsKey(id)) continue;
            // A null parent means top level.
            knownParent[id] = parent ?? Root;
            known.Add(id);
        }

        // effParent: own parent when that id exists and is not self.
        var effParent = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        foreach (var id in known)
        {
            var parent = knownParent[id];
            // Unknown parents and self-parents become Root here. Cycles through other ids are
            // handled below.
            effParent[id] = parent.Length > 0 && parent != id && knownParent.ContainsKey(parent) ? parent : Root;
        }

        // An id whose parent chain leads back to itself has no top-level
        // ancestor: it is cut to top level.
        var eff = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
        // The walk marks an id as cyclic only when its own chain returns to it. With A→B, B→A and
        // C→A, both A and B are cut to top level. C's walk meets A twice, stops without flagging,
        // and C keeps A as its parent, which is now top level.
        foreach (var id in known)
        {
            var p = effParent[id];
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal) { id };
            var inCycle = false;
            while (p.Length > 0)
            {
                if (p == id) { inCycle = true; break; }
                if (!seen.Add(p)) break;
                p = effParent.GetValueOrDefault(p) ?? Root;
            }

            // Stores the one-step parent, not where the walk ended. Non-cyclic ids therefore keep
            // their real parent.
            eff[id] = inCycle ? Root : effParent[id];
        }

        var entries = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>(known.Count);
        foreach (var id in known) entries.Add(new System.Collections.Generic.KeyValuePair<string, string>(id, eff[id]));
        return entries;
    }

    /// <summary>
    /// One parent's siblings ordered by each list in turn: known ids in list
    /// order (duplicates dropped), then the rest in their previous order.
    /// <paramref name="menuIds"/> must already be distinct. A list naming none
    /// of the ids leaves the order unchanged.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> OrderSiblings(
        System.Collections.Generic.IReadOnlyList<string> menuIds,
        System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyList<string>?> lists)
    {
        var order = menuIds;
        // Lists are applied from the last to the first, each moving the ids it names to the front
        // of the result so far. For those ids, the first list that names them sets their final order.
        foreach (var layer in lists.Reverse())
        {
            if (layer is not { Count: > 0 }) continue;
            var known = new System.Collections.Generic.HashSet<string>(order, System.StringComparer.Ordinal);
            var taken = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            var head = new System.Collections.Generic.List<string>();
            // Only ids already in this sibling group are taken, so ids from other parents or
            // deleted categories are ignored. Example: order [a,b,c] with list [c,x,a,c] gives
            // head [c,a], then [c,a,b].
            foreach (var id in layer)
            {
                if (known.Contains(id) && taken.Add(id)) head.Add(id);
            }

            // Without this check, a list that names only foreign ids would produce an empty head
            // and drop nothing. The order would be the same, but this skips the copy.
            if (head.Count == 0) continue; // a list for other parents never drops siblings
            head.AddRange(order.Where(id => !taken.Contains(id)));
            order = head;
        }

        return order;
    }

    /// <summary>
    /// Sibling order per parent and the resulting parent-before-child order of
    /// a category catalog, the layers applied in priority order.
    /// </summary>
    public static CategoryOrderResult Apply(
        System.Collections.Generic.IEnumerable<(string Id, string Parent)> categories,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>>? layers = null)
    {
        var parentOf = Parents(categories);

        // Children lists in catalog order.
        var children = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(System.StringComparer.Ordinal);
        // Parents in the order first seen, so result entries follow catalog order.
        var kids = new System.Collections.Generic.List<string>();
        foreach (var (id, parent) in parentOf)
        {
            if (!children.TryGetValue(parent, out var list))
            {
                children[parent] = list = [];
                kids.Add(parent);
            }
            list.Add(id);
        }

        var result = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<string>>(System.StringComparer.Ordinal);
        foreach (var parent in kids)
            result[parent] = OrderSiblings(children[parent], (layers ?? []).Select(l => l?.GetValueOrDefault(parent)));
        // Parents ends every chain at top level, so a walk from Root reaches each known id.
        return new CategoryOrderResult(result, [.. Preorder(result, Root)]);
    }

    /// <summary>The same over catalog categories.</summary>
    public static CategoryOrderResult Apply(
        System.Collections.Generic.IReadOnlyList<CdnCategory> categories,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>> layers)
        => Apply(categories.Select(c => (c.Id, c.ParentId)), layers);

    /// <summary>
    /// Preorder of the children-by-parent map from <paramref name="root"/> —
    /// explicit stack, a node reachable through several parents listed once.
    /// </summary>
    private static System.Collections.Generic.List<string> Preorder(
        System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>> children,
        string root)
    {
        var seen = new System.Collections.Generic.List<string>();
        var visited = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var stack = new System.Collections.Generic.Stack<System.Collections.Generic.IEnumerator<string>>();

        // An explicit stack of enumerators instead of recursion, so deep trees cannot exhaust the
        // call stack. The top enumerator is always the current node's children, so a subtree
        // follows its node directly.
        stack.Push((children.GetValueOrDefault(root) ?? []).GetEnumerator());
        while (stack.Count > 0)
        {
            var it = stack.Peek();
            if (!it.MoveNext())
            {
                stack.Pop();
                continue;
            }

            var node = it.Current;
            // A node listed under several parents is emitted only at its first visit, and its
            // subtree is not walked again.
            if (!visited.Add(node)) continue;
            seen.Add(node);

            var below = children.GetValueOrDefault(node);
            if (below is { Count: > 0 }) stack.Push(below.GetEnumerator());
        }

        return seen;
    }

    /// <summary>
    /// The layers applied to a built tree index: same parents and same depths,
    /// only the sibling order changes. The same instance when nothing moved.
    /// </summary>
    public static CategoryTreeIndex ApplyToIndex(
        CategoryTreeIndex index,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>>? layers)
    {
        // With no layer ordering anything, the caller gets its own instance back. OrderCategories
        // and Split rely on that reference check.
        if (!AnyLayer(layers)) return index;
        var changed = false;

        System.Collections.Generic.IReadOnlyList<string> Order(string parent, System.Collections.Generic.IReadOnlyList<string> ids)
        {
            var group = OrderSiblings(ids, layers!.Select(l => l?.GetValueOrDefault(parent)));
            // Set through the closure. Any group whose order differs forces a new index.
            if (!Enumerable.SequenceEqual(group, ids)) changed = true;
            return group;
        }
        var root = Order(Root, index.RootIds);
        var kids = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<string>>(System.StringComparer.Ordinal);
        foreach (var (id, k) in index.ChildrenOf) kids[id] = Order(id, k);
        // ParentOf is reused as is, because only sibling order changes.
        return changed ? new CategoryTreeIndex(index.ParentOf, kids, root) : index;
    }

    /// <summary>
    /// Parent-before-child order of an already built index.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Preorder(CategoryTreeIndex index)
    {
        var children = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<string>>(index.ChildrenOf, System.StringComparer.Ordinal)
        {
            [Root] = index.RootIds
        };
        return Preorder(children, Root);
    }

    /// <summary>
    /// Stable sort by rank in <paramref name="preorder"/>: unknown ids last,
    /// ties kept in input order.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<T> Sort<T>(
        System.Collections.Generic.IReadOnlyList<T> items,
        System.Func<T, string?> idOf,
        System.Collections.Generic.IReadOnlyList<string> preorder)
    {
        var rank = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
        // TryAdd keeps the first position of an id that appears more than once.
        for (var i = 0; i < preorder.Count; i++) rank.TryAdd(preorder[i], i);
        // Unknown ids all share the largest rank. The index tiebreak keeps them in input order at
        // the end.
        const int unranked = int.MaxValue;
        return items
            .Select((t, i) => (Item: t, Index: i, Rank: rank.TryGetValue(idOf(t)!, out var r) ? r : unranked))
            .OrderBy(x => x.Rank)
            .ThenBy(x => x.Index)
            .Select(x => x.Item)
            .ToList();
    }

    /// <summary>
    /// Iteration order for a category catalog with every layer applied; the
    /// same list instance when no layer changes anything.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<CdnCategory> OrderCategories(
        System.Collections.Generic.IReadOnlyList<CdnCategory> categories,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>> layers)
    {
        // Fewer than two categories cannot be reordered.
        if (!AnyLayer(layers) || categories.Count < 2) return categories;
        var index = CategoryTree.BuildIndex(categories);
        var applied = ApplyToIndex(index, layers);
        if (ReferenceEquals(applied, index)) return categories;

        // The sort may still leave the list as it was: then the original
        // instance is returned.
        var ordered = Sort(categories, c => c.Id, Preorder(applied));
        // Returning the original instance lets Split detect "nothing moved" by reference.
        return ordered.SequenceEqual(categories) ? categories : ordered;
    }

    /// <summary>
    /// <see cref="CategoryTree.SplitMenuCategories"/> over the ordered
    /// categories, the Nav rebuilt over the ordered tree.
    /// </summary>
    public static MenuCategorySplit Split(
        System.Collections.Generic.IReadOnlyList<CdnCategory> categories,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>> layers)
    {
        var ordered = OrderCategories(categories, layers);
        var split = CategoryTree.SplitMenuCategories(ordered);
        if (ReferenceEquals(ordered, categories)) return split; // the same object, not an equal one

        // SplitMenuCategories builds its own index, so the layers are applied to it again. Nav is
        // rebuilt only when that changes the index.
        var index = ApplyToIndex(split.Index, layers);
        return ReferenceEquals(index, split.Index)
            ? split
            : split with { Index = index, Nav = CategoryTree.BuildNav(split.Nodes, index) };
    }

    /// <summary>
    /// Move inside one sibling group: the order shown now
    /// (<paramref name="shown"/>) without the id, plus the id at the clamped
    /// target; <c>null</c> for an unknown id.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string>? Move(System.Collections.Generic.IReadOnlyList<string> shown, string id, CategoryMoveKind kind, int index = 0)
    {
        var from = -1;
        for (var i = 0; i < shown.Count; i++)
        {
            if (shown[i] != id) continue;
            from = i;
            break;
        }

        if (from < 0) return null;
        var lastIndex = shown.Count - 1;
        var target = kind switch
        {
            CategoryMoveKind.Up => from - 1,
            CategoryMoveKind.Down => from + 1,
            CategoryMoveKind.First => 0,
            CategoryMoveKind.Last => lastIndex,
            _ => index
        };
        // Up at index 0 gives -1, and an Index beyond the end is pulled back, so an edge move
        // returns the list unchanged. lastIndex is at least 0 because the id was found.
        target = Math.Max(0, Math.Min(lastIndex, target));
        // Removes every entry equal to id, so shown is expected to hold each id once.
        var next = shown.Where(x => x != id).ToList();
        // The target indexes the list after removal. For [a,b,c], Down on a inserts at 1 of [b,c],
        // giving [b,a,c]. Last inserts at 2, giving [b,c,a].
        next.Insert(target, id);
        return next;
    }

    /// <summary>
    /// One edit's emission: <paramref name="parent"/>'s children getting
    /// <paramref name="ids"/> as their order, every other parent unchanged.
    /// For a null parent: the order unchanged when ids are given, else
    /// <see cref="None"/>.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>? SetParent(System.Text.Json.Nodes.JsonNode? order, string? parent, System.Collections.Generic.IReadOnlyList<string>? ids)
        => SetParent(Read(order), parent, ids);

    /// <summary>The same over an order already passed through <see cref="Read"/>.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>? SetParent(
        System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>? order,
        string? parent,
        System.Collections.Generic.IReadOnlyList<string>? ids)
    {
        // With a null parent, null ids clears every parent's order. Any non-null ids return the
        // given order as it is, which may itself be null.
        if (parent is null) return ids is null ? None : order;
        var group = ids is null ? [] : SanitizeIds(ids);
        var map = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyList<string>>(System.StringComparer.Ordinal);
        // The edited parent is re-added after all the others. Its entry therefore moves to the
        // end, and ToJson keeps that entry order.
        foreach (var (p, list) in order ?? None)
        {
            if (p != parent) map[p] = list;
        }

        // A null or empty id list, after sanitizing, removes the parent's entry. Keys over IdMax
        // are never stored, matching what Read would drop.
        if (group.Count > 0 && parent.Length <= IdMax) map[parent] = group;
        return map.Count == 0 ? None : map;
    }

    /// <summary>
    /// Applies edits to the stored file: each valid change sets or removes one
    /// parent's order; a reset drops the whole order and, when asked, empties
    /// the tile order. <see cref="CategoryOrderPatchKind.NoFile"/> without a
    /// file, <see cref="CategoryOrderPatchKind.Unchanged"/> when nothing
    /// changed, else the new file with a new updatedAt revision.
    /// </summary>
    public static CategoryOrderPatch PatchFile(System.Text.Json.Nodes.JsonObject? file, System.Collections.Generic.IReadOnlyList<CategoryOrderChange> changes, DateTimeOffset now)
    {
        if (file is null) return new CategoryOrderPatch(CategoryOrderPatchKind.NoFile, null, null, false);
        // The clone keeps the caller's file untouched. SameKey can then compare old and new
        // content below.
        var next = (System.Text.Json.Nodes.JsonObject)file.DeepClone();
        var cleared = false;
        foreach (var change in changes)
        {
            if (!change.IsValid) continue;
            if (change.Reset)
            {
                next.Remove("categoryOrder");
                if (!change.TileOrder) continue;
                // Replaced only when the tile order is not already an empty array. Cleared
                // therefore means the tile order really changed.
                if (next["tileOrder"] is not System.Text.Json.Nodes.JsonArray arr || arr.Count != 0)
                {
                    next["tileOrder"] = new System.Text.Json.Nodes.JsonArray();
                    cleared = true;
                }

                continue;
            }

            var parent = change.Parent!;
            var orderObj = (next["categoryOrder"] as System.Text.Json.Nodes.JsonObject)?.DeepClone() as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
            // Ids that sanitize to nothing remove this parent's entry instead of storing an empty
            // array.
            var group = change.Ids is null ? System.Array.Empty<string>() : SanitizeIds(change.Ids);
            if (group.Count > 0)
                orderObj[parent] = new System.Text.Json.Nodes.JsonArray([.. group.Select(id => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(id))]);
            else
                orderObj.Remove(parent);
            // An order with no parents left is removed rather than kept as an empty object.
            if (orderObj.Count > 0)
                next["categoryOrder"] = orderObj;
            else
                next.Remove("categoryOrder");
        }

        // Compares content, not edits made. Changes that put back the same order report Unchanged
        // and get no new revision.
        if (SameKey(file, next, "categoryOrder") && (!cleared || SameKey(file, next, "tileOrder")))
            return new CategoryOrderPatch(CategoryOrderPatchKind.Unchanged, null, null, false);
        // The new revision is derived from the previous updatedAt string and now.
        var revision = PosTileOrder.NextRev(StrOf(file["updatedAt"]), now);
        next["updatedAt"] = revision!;
        // The flag is true only when a reset emptied a tile order that differed from the file's.
        return new CategoryOrderPatch(CategoryOrderPatchKind.Changed, next, revision, cleared && !SameKey(file, next, "tileOrder"));
    }

    private static bool SameKey(System.Text.Json.Nodes.JsonObject a, System.Text.Json.Nodes.JsonObject b, string key)
        => a.ContainsKey(key) == b.ContainsKey(key) && System.Text.Json.Nodes.JsonNode.DeepEquals(a[key], b[key]);

    /// <summary>
    /// <paramref name="file"/> as JSON text, with relaxed escaping.
    /// </summary>
    public static string Text(System.Text.Json.Nodes.JsonObject file)
        => file.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
}

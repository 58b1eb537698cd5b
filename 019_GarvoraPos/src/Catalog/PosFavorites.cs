using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

/// <summary>The quick-access block (<see cref="PosScreenCatalog.Quick"/>) — three tabs of 24
/// menu buttons ("fast buttons"). A tab is an ORDERED list of menu item ids. Only its
/// FIRST <see cref="DockMax"/> items reach the slim single-row dock. Pure mapping, no UI.</summary>
public static class PosFavorites
{
    /// <summary>The pinned-dock size: the first six buttons of the first non-empty tab.</summary>
    public const int DockMax = 6;

    /// <summary>How many tabs the block holds; extra entries are ignored, missing tabs are empty.</summary>
    public const int TabCount = 3;

    /// <summary>Fast-button slots PER TAB.</summary>
    public const int TabSize = 24;

    /// <summary>Id prefix of a QUICK TILE in a tab (<c>qt:2</c> = slot 2).</summary>
    public const string QuickTilePrefix = "qt:";

    /// <summary>Resolved buttons of ONE tab, in its own order (at most <paramref name="max"/>),
    /// dropping ids the menu doesn't have and repeated item ids. Quick tiles (<c>qt:N</c>) are
    /// taken from <paramref name="tiles"/> and named with <paramref name="names"/>.</summary>
    public static IReadOnlyList<PosFavoriteItem> Tab(
        IReadOnlyList<string> ids, Func<string, CdnMenuItem?> resolve, int max = TabSize,
        IReadOnlyDictionary<string, PosQuickTile>? tiles = null, PosQuickTileNames? names = null)
    {
        // Ordinal, so ids differing only in case count as different items.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var grid = new List<PosFavoriteItem>();
        foreach (var tab in PosQuickTiles.TabEntries(ids, tiles ?? PosQuickTiles.None, id => resolve(id) is not null))
        {
            // The cap counts tiles and items alike; a max of zero or less gives an empty grid.
            if (grid.Count >= max) break;
            // Quick tiles skip the repeat check, so a tile for an item already on the grid still
            // gets its own button.
            if (tab.TileId is { } qid) { grid.Add(new PosFavoriteItem(resolve(tab.ItemId), qid, tiles![qid], names)); continue; }
            if (seen.Add(tab.ItemId)) grid.Add(new PosFavoriteItem(resolve(tab.ItemId)));
        }
        return grid;
    }

    /// <summary>The terminal's <b>pinned dock</b>: the FIRST non-empty tab, at most
    /// <paramref name="max"/> of its buttons.
    /// Returns the chosen tab's index (-1 when every tab is empty) and its buttons.</summary>
    public static (int Tab, IReadOnlyList<PosFavoriteItem> Items) Dock(
        IReadOnlyList<IReadOnlyList<string>> tabs, Func<string, CdnMenuItem?> resolve, int max = DockMax,
        IReadOnlyDictionary<string, PosQuickTile>? tiles = null, PosQuickTileNames? names = null)
    {
        // The choice counts raw ids, not resolved buttons, so a tab whose ids are all off the menu
        // still wins and gives its index with an empty list.
        for (int t = 0; t < tabs.Count; t++)
            if (tabs[t].Count > 0) return (t, Tab(tabs[t], resolve, max, tiles, names));
        return (-1, []);
    }

    /// <summary>Non-empty tab indices, ascending.</summary>
    public static IReadOnlyList<int> NonEmptyTabs(IReadOnlyList<IReadOnlyList<string>> tabs)
    {
        var result = new List<int>();
        foreach (var i in Enumerable.Range(0, tabs.Count))
            if (tabs[i].Count > 0) result.Add(i);
        return result;
    }

    /// <summary>Whether a quick block element is shown at all: without a screen layout the
    /// element's own toggle answers, with one the layout decides.</summary>
    public static bool BlockShown(PosViewSettings view, string id)
    {
        if (!view.Screen.HasLayout)
        {
            // An id the catalogue doesn't know is hidden when there is no layout.
            var e = PosScreenCatalog.Element(id);
            return e is not null && view.ScreenFlags.On(e);
        }
        return view.Screen.Shows(id);
    }

    /// <summary>Item lookup over the displayed categories, first hit wins.</summary>
    public static Func<string, CdnMenuItem?> Resolver(IReadOnlyList<CdnCategory> categories)
    {
        // TryAdd keeps the first category's item when an id repeats across categories.
        var byId = new Dictionary<string, CdnMenuItem>(StringComparer.Ordinal);
        foreach (var category in categories)
            foreach (var item in category.Items) byId.TryAdd(item.Id, item);
        return id => byId.GetValueOrDefault(id);
    }

    /// <summary>Every TAB of the saved quick menu (<c>posFavoriteTabs</c>): <see cref="TabCount"/>
    /// lists, a missing tab is empty, only non-empty strings kept, each capped at <see cref="TabSize"/>
    /// in order. A non-array, or all tabs empty, gives no tabs.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> QuickMenuTabs(System.Text.Json.Nodes.JsonNode? v)
    {
        if (v is not System.Text.Json.Nodes.JsonArray arr) return Array.Empty<IReadOnlyList<string>>();
        // A missing or non-array tab becomes an empty list and non-string entries are dropped; the
        // cap applies after filtering, so 30 strings with 3 empty keep the first 24 of the 27
        // left.
        var tabs = Enumerable.Range(0, TabCount)
            .Select(i => (IReadOnlyList<string>)((i < arr.Count ? arr[i] as System.Text.Json.Nodes.JsonArray : null) ?? new()).Select(x => x is System.Text.Json.Nodes.JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null).Where(static s => !string.IsNullOrEmpty(s))
            .Take(TabSize).ToList()).ToList();
        // All tabs empty means nothing is saved.
        return tabs.Any(t => t.Count > 0) ? tabs : (IReadOnlyList<IReadOnlyList<string>>)new List<IReadOnlyList<string>>();
    }
}

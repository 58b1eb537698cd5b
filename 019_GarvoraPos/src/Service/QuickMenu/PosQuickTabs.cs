using System.Runtime.CompilerServices;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.QuickMenu;

/// <summary>Which chips row holds the Quick-menu term, or nowhere.</summary>
public enum PosQuickChipsPlace { None, Strip, Row }

/// <summary>The decisions for the Quick-menu tabs shown with the category chips.</summary>
public static class PosQuickTabs
{
    /// <summary>Indexes of the tabs to show: none when hidden, all three while arranging,
    /// else the non-empty ones, or the first when every tab is empty.</summary>
    public static IReadOnlyList<int> Visible(
        IReadOnlyList<IReadOnlyList<string>> tabs, bool shown, bool arrange)
    {
        if (!shown) return Array.Empty<int>();
        if (arrange) return [.. Enumerable.Range(0, 3)]; // every tab, empty or not
        var live = PosFavorites.NonEmptyTabs(tabs);
        // When every tab is empty, tab 0 still shows so there is somewhere to add to.
        return live.Count > 0 ? live : [0];
    }

    /// <summary>Where the Quick-menu term belongs. While drilled down it takes the row; otherwise
    /// it goes into the shown category strip unless the strip comes before the quick menu in the
    /// menu column.</summary>
    public static PosQuickChipsPlace Place(
        int visibleCount, bool drilldown, IReadOnlyList<string> menuColumnOrder, bool stripShown, bool searching)
    {
        // Searching hides the term entirely, even when tabs would show.
        if (visibleCount == 0 || searching) return PosQuickChipsPlace.None;
        if (drilldown) return PosQuickChipsPlace.Row;
        static int at(IReadOnlyList<string> order, string id)
        { for (var i = 0; i < order.Count; i++) if (order[i] == id) return i; return -1; }
        // A missing id gives -1. If only categoryStrip is missing, the strip counts as first. For
        // example, ["quickMenu","categoryStrip"] gives 1 < 0, which is false, so a shown strip
        // gets the term.
        var stripFirst = at(menuColumnOrder, "categoryStrip")
                       < at(menuColumnOrder, "quickMenu");
        return !stripFirst && stripShown ? PosQuickChipsPlace.Strip : PosQuickChipsPlace.Row;
    }

    /// <summary>The loaded screen's menu-column rows in stored order, unknown ids kept.</summary>
    public static IReadOnlyList<string> MenuColumnOrder(PosScreenView screen)
        => PosScreenBlocks.RowOrder(screen.RowOrder("menuColumn"), "menuColumn");

    /// <summary>Clicking the showing tab's chip closes it; else it shows.</summary>
    public static int? Toggle(int? active, int tab) => active == tab ? null : tab;

    /// <summary>Which tab a Quick-menu replacement overwrites: the active one while the Quick
    /// menu shows and nothing's typed; else none.</summary>
    public static int? Replacing(int? active, bool shown, string query)
        => active is { } at && shown && string.IsNullOrWhiteSpace(query) && at >= 0 && at < 3 ? at : null;

    /// <summary>The Quick-menu tab the screen settles on.</summary>
    /// <remarks>
    /// Once per <paramref name="key"/>, when the first non-empty load shows the Quick menu on a
    /// drilled or strip screen, keeps <paramref name="active"/> or else takes the first tab with
    /// anything on it, and records <paramref name="key"/> as done.
    /// </remarks>
    public static (int? Active, string DoneKey) Start(
        int? active, string doneKey, string key, bool firstNonEmpty,
        bool shown, bool drilldown, bool stripShown,
        IReadOnlyList<IReadOnlyList<string>> tabs)
    {
        // The key is not recorded in these cases, so a later load can still settle the tab.
        if (!firstNonEmpty || !shown || (!drilldown && !stripShown) || doneKey == key) return (active, doneKey);
        var lowest = -1;
        for (var i = 0; i < tabs.Count; i++) if (tabs[i].Count > 0) { lowest = i; break; }
        // An existing active tab wins over the lowest non-empty one. For [[],["a"],[]] with no
        // active tab, the result is (1, key). With no non-empty tab the key stays unrecorded.
        return lowest < 0 ? (active, doneKey) : (active ?? lowest, key);
    }

    /// <summary>The active tab when it is in range, else the first.</summary>
    public static int DefaultTab(int? active) => active is { } at && at >= 0 && at < 3 ? at : 0;

    /// <summary>The chips the given Quick-menu tab shows, resolved exactly as POS resolves its own.</summary>
    public static IReadOnlyList<PosFavoriteItem> Items(
        PosViewSettings view, int tab, IReadOnlyList<CdnCategory> categories, PosQuickTileNames? names = null)
        => tab >= 0 && tab < view.QuickMenuTabs.Count
            ? PosFavorites.Tab(view.QuickMenuTabs[tab], PosFavorites.Resolver(categories), 24, view.QuickTiles, names)
            : Array.Empty<PosFavoriteItem>();

    /// <summary>
    /// Identifies what a Quick-menu replacement edits: the tab and the configured tabs and tiles,
    /// by reference. Empty when nothing is being replaced.
    /// </summary>
    public static string Signature(int? replacing, PosViewSettings view)
        => replacing is { } at
            ? $"{at}:{RuntimeHelpers.GetHashCode(view.QuickMenuTabs)}:{RuntimeHelpers.GetHashCode(view.QuickTiles)}"
            : "";
}

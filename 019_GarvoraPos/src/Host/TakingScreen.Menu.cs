using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Host;

/// <summary>Чистая область меню: категории → модель навигации → видимые позиции. Без Avalonia — данные для
/// <c>CatalogBrowser</c>.</summary>
public static partial class TakingScreen
{
    /// <summary>Такт пересчета расписаний меню.</summary>
    public static readonly TimeSpan ScheduleTick = TimeSpan.FromSeconds(30);

    /// <summary>Область меню: дерево категорий, полоса категорий, видимые категории и признак плиток.
    /// Поиск работает в обоих режимах без смены уровня.</summary>
    public static TakingMenuArea Compute(
        TakingUi ui,
        PosCategoryNavMode mode,
        string activeCatId,
        bool includeSubtree,
        string query,
        IReadOnlyDictionary<string, string>? searchIndex = null)
    {
        // The nested node tree is preferred; the flat category list is used only when there are no
        // nodes.
        IReadOnlyList<CdnCategory> roots = ui.CategoryNodes.Count > 0 ? ui.CategoryNodes : ui.Categories;
        CategoryTreeIndex tree = CategoryTree.BuildIndex(roots);
        CategoryNav nav = CategoryTree.BuildNav(roots, tree);
        // An unknown or stale active id resets to the root "".
        string activeId = activeCatId != "" && nav.ById.ContainsKey(activeCatId) ? activeCatId : "";
        bool subtreeActive = includeSubtree && activeId != "";
        // This is true when the query is blank. The drill, strip and tile rules below use it as
        // "no query typed".
        bool searching = string.IsNullOrWhiteSpace(query);
        // Drill navigation needs Drilldown mode, a nested tree, a blank query and a chosen
        // category, all four.
        bool drillNav = mode == PosCategoryNavMode.Drilldown && nav.HasNesting && searching
                          && activeId != "";
        CategoryStripKind stripKind = CategoryStripKind.None;
        // There is no strip while loading or with an empty menu. Drilldown mode never gets one,
        // and Strip mode loses it while a query is typed.
        if (!ui.Loading && ui.Categories.Count > 0)
        {
            if (mode == PosCategoryNavMode.Classic || (mode == PosCategoryNavMode.Strip && searching))
                stripKind = mode == PosCategoryNavMode.Strip && nav.HasNesting
                    ? CategoryStripKind.Jit : CategoryStripKind.Chips;
        }

        // A chip exists only for categories in ui.Categories; an active id found only deeper in
        // the tree gives null.
        string? chipId = activeId != "" && ui.Categories.Any(c => c.Id == activeId) ? activeId : null;
        // Classic drops the chip filter when a query is typed, so the search covers every
        // category.
        IReadOnlyList<CdnCategory> visible = mode == PosCategoryNavMode.Classic
            ? MenuFilter.FilterMenu(ui.Categories, searching ? chipId : null, query, searchIndex)
            : CategoryTree.FilterMenuTree(ui.Categories, tree, activeId, subtreeActive, query);
        CategoryNavItems navItems = NavItems(mode, nav, activeId, subtreeActive, query);
        // At the root with children, the nav shows child categories instead of items, so the item
        // list is empty.
        IReadOnlyList<CdnCategory> navCats = navItems.RootLevel && navItems.Kids.Count > 0
            ? []
            : visible;
        // Tiles are hidden only when a category is selected (a chip in Classic, a non-subtree
        // active id otherwise) and the query is blank.
        bool tiles = mode == PosCategoryNavMode.Classic
            ? chipId is null || !searching
            : activeId == "" || subtreeActive || !searching;
        return new TakingMenuArea(tree, nav, activeId, subtreeActive, drillNav, stripKind, chipId,
            navCats, navItems, tiles);
    }

    /// <summary>Модель уровня навигации drilldown: корень, поддерево или дети активной категории.</summary>
    public static CategoryNavItems NavItems(
        PosCategoryNavMode mode, CategoryNav nav, string activeId, bool subtreeActive, string query)
    {
        // Any mode other than Drilldown, or a typed query, yields an empty model, so search runs
        // flat.
        if (mode != PosCategoryNavMode.Drilldown || !string.IsNullOrWhiteSpace(query))
            return new CategoryNavItems(false, false, null, null);
        if (activeId == "")
            return new CategoryNavItems(true, false, nav.Children(""), null);
        if (subtreeActive)
            return new CategoryNavItems(false, true, null, null);
        IReadOnlyList<CdnCategory> kids = nav.Children(activeId);
        // The subtree count is given only when the category has children; a leaf gets null.
        return new CategoryNavItems(false, true, kids, kids.Count > 0 ? nav.SubtreeCountOf(activeId) : null);
    }

    /// <summary>Индекс поиска по меню — только при карточке блюда.</summary>
    public static IReadOnlyDictionary<string, string>? SearchIndex(TakingUi ui, bool dishCard) =>
        dishCard ? MenuSearch.BuildIndex(ui.Categories) : null;

    /// <summary>Количество в чеке по ключу позиции.</summary>
    public static IReadOnlyDictionary<string, double> QtyByItem(IEnumerable<TicketLine> lines) =>
        lines.GroupBy(l => l.ItemId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity), StringComparer.Ordinal);

    /// <summary>Позиция без вариантов, добавок и модификаторов.</summary>
    public static bool IsPlain(CdnMenuItem item) =>
        item.VariantGroups.Count == 0 && item.Addons.Count == 0 && item.Modifiers.Count == 0;

    /// <summary>Позиция выключена: в стоп-листе или скрыта.</summary>
    public static bool IsDisabled(CdnMenuItem item) => item.Stoplist || item.Status == "hidden";

    /// <summary>Позиция выключена или вне расписания.</summary>
    public static bool IsDisabled(CdnMenuItem item, TakingUi ui) => IsDisabled(item) || ui.OffSchedule(item, null);

    /// <summary>В меню есть позиции с расписанием доступности.</summary>
    public static bool HasMenuSchedules(TakingUi ui) =>
        ui.Categories.Any(c => c.Items.Any(i => i.AvailabilitySchedules.Count > 0));

    /// <summary>Показывать период меню: есть расписания или действует ручное переопределение точки.</summary>
    public static bool ShowsMenuPeriod(TakingUi ui) =>
        HasMenuSchedules(ui)
        || PointSchedule.OverrideActive(ui.Location?.PointRules?.MenuPeriodOverride, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>Ключ набора позиций вне расписания (id через запятую); без расписаний — пусто.</summary>
    public static string OffScheduleKey(TakingUi ui)
    {
        // Without any schedules the scan is skipped and the key is "", so it compares equal on
        // every tick.
        if (!HasMenuSchedules(ui)) return "";
        // One timestamp serves all items, so the key is consistent within a single call.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return string.Join(",", ui.Categories.SelectMany(c => c.Items).Where(i => ui.OffSchedule(i, now)).Select(i => i.Id));
    }
}

public static partial class TakingScreen
{
    /// <summary>Ступень вверх: из поддерева — к самой категории без поддерева; иначе к родителю.</summary>
    public static (string Cat, bool Scope) DrillUp(TakingMenuArea area)
    {
        // Leaving a subtree keeps the same category with scope off; a second step goes to the
        // parent.
        if (area.SubtreeOn) return (area.ActiveId, false);
        return (area.Tree.ParentOrRoot(area.ActiveId), false);
    }

    /// <summary>Ступень вверх в полосе категорий.</summary>
    public static string StripUp(TakingMenuArea area)
    {
        string levelId = area.Nav.LevelIdFor(area.Tree, area.ActiveId);
        return CategoryTree.StripUpTarget(area.Tree, area.ActiveId, levelId, area.SubtreeOn);
    }
}

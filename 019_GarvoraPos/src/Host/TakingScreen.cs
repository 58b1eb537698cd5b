using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking;
using static Garvora.Pos.Catalog.CategoryTree;
using static Garvora.Pos.Catalog.DualPricing;

namespace Garvora.Pos.Host;

/// <summary>
/// The Taking screen's pure logic: the menu area, the submit/pay gates, the title and the
/// display helpers.
/// </summary>
public static class TakingScreen
{
    public const int LineNoteMax = 140;
    public const int OrderNotesMax = 500;

    /// <summary>
    /// The whole menu area: the snapshot's categories as displayed — the level's CHILDREN while
    /// drilling (current level first) or inside a drilled subtree, else the activeId's subtree
    /// from the root — then the <see cref="MenuFilter"/> pass.
    /// </summary>
    /// <param name="mode">The LOCATION's configured nav mode (from the snapshot).</param>
    /// <param name="activeCatId">The selected level "" = the page root (every top-level tile).</param>
    /// <param name="includeSubtree">
    /// True drills the whole selected level's subtree; false is the current tile-by-tile level.
    /// </param>
    public static TakingMenuArea Compute(
        TakingUi ui,
        PosCategoryNavMode mode,
        string activeCatId,
        bool includeSubtree,
        string? query,
        IReadOnlyDictionary<string, string>? searchIndex = null)
    {
        // Nested nodes win when present; the flat category list is the fallback for both the index
        // and the navigation.
        var baseCats = ui.CategoryNodes.Count > 0 ? ui.CategoryNodes : ui.Categories;
        var tree = BuildIndex(baseCats);
        var nav = BuildNav(baseCats, tree);
        // A stale or unknown id falls back to the root (""), so a category removed by a reload
        // cannot strand the screen.
        var activeId = activeCatId != "" && nav.ById.ContainsKey(activeCatId) ? activeCatId : "";
        var subtreeActive = includeSubtree && activeId != "";
        var searching = string.IsNullOrWhiteSpace(query);
        var onRoot = mode == PosCategoryNavMode.Drilldown && nav.HasNesting && searching && activeId != "";
        var strip = CategoryStripKind.None;
        // No strip while loading or with no categories. Tabs always get one; Strip gets one only
        // while the query is blank.
        if (!ui.Loading && ui.Categories.Count > 0 &&
            (mode == PosCategoryNavMode.Flat || (mode == PosCategoryNavMode.Strip && searching)))
        {
            strip = mode == PosCategoryNavMode.Strip && nav.HasNesting
                ? CategoryStripKind.Level
                : CategoryStripKind.Flat;
        }
        // Set only when the id is among ui.Categories, not merely a node in the nav.
        var navActive = activeId != "" && ui.Categories.Any(c => c.Id == activeId) ? activeId : null;
        // Tabs filter by the active tab only while the query is blank; a typed query searches
        // every category.
        var menuCats = mode == PosCategoryNavMode.Flat
            ? MenuFilter.FilterMenu(ui.Categories, searching ? navActive : null, query, searchIndex)
            : FilterMenuTree(ui.Categories, tree, activeId, subtreeActive, query);
        var items = NavItems(mode, nav, activeId, subtreeActive, query);
        // At the root with child tiles to show, the dish list is empty so only the tiles appear.
        var menu = items.RootLevel && items.Kids.Count > 0
            ? (IReadOnlyList<CdnCategory>)[]
            : menuCats;
        // Several category sections show at the root, inside a drilled subtree, while a query is
        // typed, or under Tabs with no active tab.
        var multi = mode == PosCategoryNavMode.Flat
            ? navActive is null || !searching
            : activeId == "" || subtreeActive || !searching;
        return new TakingMenuArea(tree, nav, activeId, subtreeActive, onRoot, strip, navActive, menu, items, multi);
    }

    /// <summary>
    /// The drill-down level list: nothing outside drill-down or while typing; the root's children at
    /// the root; no list inside a drilled subtree; else the level's children with its subtree count.
    /// </summary>
    public static CategoryNavItems NavItems(
        PosCategoryNavMode mode,
        CategoryNav nav,
        string activeId,
        bool subtreeActive,
        string query)
    {
        // Any non-blank query hides the level list, even in drill-down mode.
        if (mode != PosCategoryNavMode.Drilldown || !string.IsNullOrWhiteSpace(query))
            return new CategoryNavItems(false, false, null, null);
        if (activeId == "")
            return new CategoryNavItems(true, false, nav.Children(""), null);
        if (subtreeActive)
            return new CategoryNavItems(false, true, null, null);
        var kids = nav.Children(activeId);
        // The subtree count is attached only when the level has children; a leaf level gets null.
        return new CategoryNavItems(false, true, kids, kids.Count > 0 ? nav.SubtreeCountOf(activeId) : null);
    }

    /// <summary>
    /// Where one up-step lands: leave a drilled subtree back to the same selected level, else the
    /// native parent (or the root) and not subtree.
    /// </summary>
    public static (string activeId, bool includeSubtree) DrillUp(TakingMenuArea area)
    {
        // Leaving a drilled subtree keeps the same level and only clears the subtree flag.
        if (area.SubtreeOn)
            return (area.ActiveId, false);
        // Otherwise the step goes to the parent, or to the root for a top-level id.
        return (area.Tree.ParentOrRoot(area.ActiveId), false);
    }

    /// <summary>
    /// Where one Strip-up step lands, from the strip level of the active category.
    /// </summary>
    public static string StripUp(TakingMenuArea area)
    {
        var level = area.Nav.LevelIdFor(area.Tree, area.ActiveId);
        return StripUpTarget(area.Tree, area.ActiveId, level, area.SubtreeOn);
    }

    /// <summary>
    /// The search index — ONLY when a "dish" card needs it. Null for "category" (a tile IS the match).
    /// </summary>
    public static IReadOnlyDictionary<string, string>? SearchIndex(TakingUi ui, bool dishCard) =>
        dishCard ? MenuSearch.BuildIndex(ui.Categories) : null;

    /// <summary>
    /// itemId → total quantity already taken across <paramref name="lines"/>.
    /// </summary>
    public static IReadOnlyDictionary<string, double> QtyByItem(IEnumerable<TicketLine> lines) =>
        lines.GroupBy(l => l.ItemId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity), StringComparer.Ordinal);

    /// <summary>
    /// A plain item — no variant groups, add-ons or modifiers declared.
    /// </summary>
    public static bool IsPlain(CdnMenuItem item) =>
        item.VariantGroups.Count == 0 && item.Addons.Count == 0 && item.Modifiers.Count == 0;

    /// <summary>
    /// Disabled = hidden by status or out of stock; with the UI, also when the item is off-schedule now.
    /// </summary>
    public static bool IsDisabled(CdnMenuItem item) => item.Stoplist || item.Status == "hidden";

    /// <summary>
    /// Only this overload checks the schedule; the one-argument form looks at status and stoplist
    /// alone.
    /// </summary>
    public static bool IsDisabled(CdnMenuItem item, TakingUi ui) => IsDisabled(item) || ui.OffSchedule(item);

    /// <summary>
    /// Whether any menu item of the location has authored availability schedules.
    /// </summary>
    public static bool HasMenuSchedules(TakingUi ui) =>
        ui.Categories.Any(c => c.Items.Any(i => i.AvailabilitySchedules.Count > 0));

    /// <summary>
    /// The menu-wide period gate: authored menu hours, else an active menu-period override on the point.
    /// </summary>
    public static bool ShowsMenuPeriod(TakingUi ui) =>
        HasMenuSchedules(ui) || PointSchedule.OverrideActive(ui.Location?.PointRules?.MenuPeriodOverride, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>
    /// Every item id off-schedule RIGHT NOW, joined in menu order — the tick's value diff.
    /// </summary>
    public static string OffScheduleKey(TakingUi ui)
    {
        // With no schedules the key is always "", so each tick compares equal and nothing
        // refreshes.
        if (!HasMenuSchedules(ui))
            return "";
        // One timestamp for every item, so a single key never mixes two instants.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Menu order keeps the string stable: the same off-schedule set always yields the same
        // key, and any change alters it.
        return string.Join(",", ui.Categories.SelectMany(c => c.Items)
            .Where(i => ui.OffSchedule(i, now)).Select(i => i.Id));
    }

    /// <summary>
    /// The placeholder's background colour. Deterministic per item id (so a reload keeps the colour).
    /// </summary>
    public static uint PlaceholderArgb(string itemId)
    {
        // Math.floorMod on the Java-style string hash.
        var hash = JavaHash(itemId);
        var count = PlaceholderPalette.Count;
        // Maps a negative hash into range: for hash -7 and 6 colours, -7 % 6 = -1, then (-1 + 6) %
        // 6 = 5.
        return PlaceholderPalette[((hash % count) + count) % count];
    }

    /// <summary>
    /// First letter of a name, uppercased for display ("burger" → "B"), empty for a blank name.
    /// </summary>
    public static string Monogram(string name)
    {
        var t = name.Trim();
        if (t.Length <= 0)
            return "";
        // Invariant upper-casing, so the device culture cannot change the letter shown.
        return t[..1].ToUpperInvariant();
    }

    /// <summary>Java-style string hash, wrapping at 32 bits.</summary>
    private static int JavaHash(string s)
    {
        var h = 0;
        // Overflow wraps silently. Example: "ab" gives 31 * 97 + 98 = 3105; long ids can go
        // negative.
        foreach (var ch in s)
            h = unchecked(31 * h + ch);
        return h;
    }

    /// <summary>
    /// What the Send action does by state: a delivery ticket goes to the courier
    /// (<see cref="SubmitKind.SendToCourier"/>); a draft sends a new round
    /// (<see cref="SubmitKind.SendNew"/>); otherwise counter charges and table sends to the kitchen.
    /// </summary>
    public static SubmitKind SubmitKindOf(TakingUi ui, PosServiceMode mode)
    {
        // Delivery is checked first, so a delivery ticket in draft mode still goes to the courier.
        if (ui.IsDeliveryTicket)
            return SubmitKind.SendToCourier;
        if (ui.DraftMode)
            return SubmitKind.SendNew;
        // Counter mode charges on Send; every other service mode sends to the kitchen.
        return mode == PosServiceMode.Counter ? SubmitKind.Charge : SubmitKind.SendToKitchen;
    }

    /// <summary>Delivery and table tickets send their lines before any settle.</summary>
    public static bool SendsWithoutPay(TakingUi ui, PosServiceMode mode) =>
        ui.IsDeliveryTicket || mode == PosServiceMode.Table;

    /// <summary>
    /// The Pay button sits beside Send for non-delivery tickets that send without pay.
    /// </summary>
    public static bool ShowsPayButton(TakingUi ui, PosServiceMode mode) =>
        !ui.IsDeliveryTicket && SendsWithoutPay(ui, mode);

    /// <summary>Pay is open while not submitting, off delivery, with lines or a draft on an existing order.</summary>
    public static bool CanPay(TakingUi ui) => !ui.Submitting && !ui.IsDeliveryTicket && (ui.Lines.Count > 0 || (ui.DraftMode && ui.TargetOrder is not null));

    /// <summary>
    /// A draft needs new lines or changed fields. Otherwise it needs lines and a valid delivery,
    /// with no geocoding running; a null Delivery does not block.
    /// </summary>
    public static bool CanSubmit(TakingUi ui) => ui.DraftMode
        ? ui.NewCount > 0 || ui.FieldsChanged
        : ui.Lines.Count > 0 && ui.DeliveryValid && ui.Delivery?.Geocoding != true;

    /// <summary>
    /// Notes alone are enough to open an empty ticket.
    /// </summary>
    public static bool CanOpenTicket(TakingUi ui, bool orderNotes) => ui.Lines.Count > 0 || ui.DraftMode || orderNotes;

    /// <summary>An order's size in items — fractional quantities round UP (3.5 still shows "4").</summary>
    public static int TicketCount(IEnumerable<TicketLine> lines) => (int)Math.Ceiling(lines.Sum(l => l.Quantity));

    /// <summary>The sent rows' size: a weighed row counts once (1 kg of meat).</summary>
    public static int SentCount(IEnumerable<TicketLine> sent) =>
        (int)Math.Ceiling(sent.Sum(l => l.SoldByWeight ? 1d : l.Quantity));

    /// <summary>
    /// On a draft, the table's name with the round title; else the table's name, else "New order" / "Add items".
    /// </summary>
    /// <param name="draftAppendTitle">The round-titled string, e.g. "Order #1042 · Add items".</param>
    public static string Title(TakingUi ui, string newOrder, string addItems, Func<int, string> draftAppendTitle)
    {
        var target = ui.TargetOrder;
        // A draft with no target order falls through to the plain titles.
        if (ui.DraftMode && target is not null)
        {
            var append = draftAppendTitle(target.OrderNumber);
            var name = ui.Table?.Name;
            return name is null ? append : $"{name} · {append}";
        }
        // A table name always wins over "New order" / "Add items".
        return ui.Table?.Name ?? (target is null ? newOrder : addItems);
    }

    /// <summary>
    /// Null when online with nothing queued; else whether the device is offline and the queued
    /// count (never negative).
    /// </summary>
    public static OfflineIndicatorState? OfflineIndicator(bool online, int queued) =>
        online && queued <= 0 ? null : new OfflineIndicatorState(!online, Math.Max(0, queued));

    /// <summary>
    /// Matching is exact and case-sensitive; any unknown status shows as New.
    /// </summary>
    public static SentLineStatus StatusOf(string workflowStatus) => workflowStatus switch
    {
        "preparing" => SentLineStatus.Preparing,
        "ready" => SentLineStatus.Ready,
        "served" or "completed" => SentLineStatus.Served,
        "cancelled" or "rejected" => SentLineStatus.Cancelled,
        _ => SentLineStatus.New,
    };

    /// <summary>
    /// The suggested cash charge: the total less the cash discount, or null when there is no discount.
    /// </summary>
    public static double? CashPrice(double total, double cashDiscountPercent)
    {
        var deductible = CashDiscount(total, cashDiscountPercent);
        // Null when the deduction is zero or negative, so no cash price shows without a discount.
        return deductible > 0 ? Round2(total - deductible) : null;
    }

    /// <summary>
    /// The guest count shows only on dine-in table tickets, when the panel and the view keep it.
    /// </summary>
    public static bool GuestCountOn(TakingUi ui, TakingScreenOptions o, PosServiceMode mode) =>
        o.Guests && ui.View.ShowGuestCount && mode == PosServiceMode.Table && ui.OrderType == "dine-in";

    /// <summary>Whether the saved screen layout places the ticket header.</summary>
    public static bool TicketHeaderInTicket(PosViewSettings view) => view.Screen.HasLayout;

    /// <summary>Table/Guest placement follows the saved Screen order; current availability stays independent of layout.</summary>
    public static IReadOnlyList<string> TicketHeaderRow(PosViewSettings view, bool tableOn, bool guestCountOn)
    {
        var available = new List<string>(2);
        if (tableOn)
            available.Add("table");
        if (guestCountOn)
            available.Add("guestCount");
        // With fewer than two entries there is nothing to order.
        if (available.Count < 2)
            return available;

        var order = view.Screen.Order("ticketHeader");
        return [.. available.OrderBy(id =>
        {
            for (var i = 0; i < order.Count; i++)
                if (order[i] == id)
                    return i;
            // Ids missing from the saved order sort after every listed one and keep table before
            // guestCount. OrderBy is stable, so ties keep insertion order.
            return order.Count + available.IndexOf(id);
        })];
    }

    /// <summary>
    /// The segmented toggle shows only when the panel is on, the location keeps it, AND the
    /// visible order actually places it.
    /// </summary>
    public static bool OrderTypeOn(TakingUi ui, TakingScreenOptions o) =>
        o.OrderType && ui.View.ShowOrderTypeToggle && ui.View.Screen.Shows("orderType");

    public static IReadOnlyList<PosCustomOrderType> OrderTypeChoices(TakingUi ui) =>
        PosOrderTypes.NativeCustomChoices(ui.Location?.OrderTypes, ui.CustomOrderType);

    public static string OrderTypeValue(TakingUi ui) =>
        PosOrderTypes.ChoiceValue(ui.OrderType, ui.CustomOrderType);

    /// <summary>
    /// The custom type's name is appended only when it is non-empty.
    /// </summary>
    public static string LockedOrderTypeLabel(TakingUi ui, string delivery) =>
        "🚚 " + delivery + ((ui.CustomOrderType?.Name is { } custom && custom.Length > 0) ? " · " + custom : "");

    public static bool GuestBarOn(TakingUi ui, TakingScreenOptions o, PosServiceMode mode) =>
        o.Guests && mode == PosServiceMode.Table && TicketService.GuestBarVisible(ui.View.ShowGuestAssign, ui.GuestBarCount);

    public static bool LineGuestOn(TakingUi ui, TakingScreenOptions o) =>
        o.Guests && ui.View.ShowGuestAssign && ui.GuestBarCount > 0;

    public static bool LineCourseOn(TakingUi ui, TakingScreenOptions o) =>
        o.Courses && ui.View.Coursing.Enabled;

    /// <summary>
    /// The sent rows' guest rail: on with guest assign, or when any sent row carries a guest.
    /// </summary>
    public static bool ShowSentGuest(TakingUi ui) =>
        ui.View.ShowGuestAssign || ui.SentLines.Any(l => l.GuestNo.GetValueOrDefault() > 0);

    /// <summary>The guest-count steppers: stepping down to zero clears the count (null).</summary>
    public static int? GuestsMinus(int? guests)
    {
        // A null count counts as 1, so minus on null stays null: 1 → null, 3 → 2.
        var next = guests.GetValueOrDefault(1) - 1;
        return next <= 0 ? null : next;
    }

    /// <summary>
    /// Plus on a null count starts at 1.
    /// </summary>
    public static int GuestsPlus(int? guests) => guests.GetValueOrDefault(0) + 1;

    /// <summary>The course's name: the custom one, else the caller's label.</summary>
    public static string CourseName(CoursingSettings coursing, int course, Func<int, string> courseLabel) =>
        coursing.CustomName(course) ?? courseLabel(course);

    /// <summary>The minus action's target line, per the ticket's minus rule.</summary>
    public static string? MinusLineId(IReadOnlyList<TicketLine> lines, string itemId) =>
        Ticket.MinusTarget(lines, itemId)?.LineId;

    public static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(120);
    public static readonly TimeSpan UndoWindow = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Opaque ARGB colours. Reordering or resizing this list changes every item's placeholder
    /// colour.
    /// </summary>
    public static readonly IReadOnlyList<uint> PlaceholderPalette = [0xFF7E57C2u, 0xFF5C6BC0u, 0xFF26A69Au, 0xFFEF6C00u, 0xFF8D6E63u, 0xFF546E7Au];
    public static readonly TimeSpan ScheduleTick = TimeSpan.FromSeconds(30);
}

/// <summary>
/// The line-note composer's working set: named presets toggled on and off, plus ONE free
/// note — compose builds the line (preset order as configured, then the trimmed free text joined
/// with ", ", clamped at <see cref="TakingScreen.LineNoteMax"/>).
/// </summary>
public sealed record LineNoteDraft(IReadOnlySet<string> Selected, string Free)
{
    public LineNoteDraft Toggle(string preset)
    {
        var next = new HashSet<string>(Selected, StringComparer.Ordinal);
        // Remove fails only when the preset is absent, so one call flips it. The comparison is
        // ordinal, so case matters.
        if (!next.Remove(preset))
            next.Add(preset);
        return this with { Selected = next };
    }

    public string Compose(IReadOnlyList<string> presets)
    {
        // Output follows the configured preset order, not toggle order; selected names no longer
        // configured are dropped.
        var parts = presets.Where(Selected.Contains).ToList();
        var free = Free.Trim();
        if (free.Length > 0)
            parts.Add(free);
        var joined = string.Join(", ", parts);
        // A cut in UTF-16 chars that may fall mid-word: a 150-char note keeps its first 140.
        return joined.Length <= TakingScreen.LineNoteMax ? joined : joined[..TakingScreen.LineNoteMax];
    }
}

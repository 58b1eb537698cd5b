using System.Threading;
using Garvora.Core.Models;
using Garvora.Orders;
using Garvora.Orders.Hall;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>
    /// Явное обновление данных (pull to refresh): свежее меню, витрина цен и условия точки.
    /// <c>false</c> — точки нет или меню недоступно.
    /// </summary>
    public async Task<bool> RefreshDataAsync(CancellationToken ct = default)
    {
        var loc = T.Location;
        if (loc is null) return false;

        CdnMenu? fresh = null;
        try
        {
            // Any failure other than cancellation is swallowed and treated as an unavailable menu,
            // so the method returns false.
            fresh = await _s.Menu.FetchMenuOrNullAsync(loc.S3Prefix, _o.Locale, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch { }

        // Меню недоступно — показанное на экране меню остаётся как есть.
        if (fresh is null) return false;

        try
        {
            // A zero max age forces a reload regardless of cache age, because this is an explicit
            // user action.
            var inventory = await _s.Products.RefreshIfOlderThanAsync(TimeSpan.Zero, ct); // всегда — явное действие
            // An Empty index means the load produced nothing, so the previous price mirrors are
            // kept instead of being wiped.
            if (!ReferenceEquals(inventory, InventoryIndex.Empty)) _priceMirrors = inventory.ByItemId;
        }
        catch (OperationCanceledException) { throw; }
        catch { }

        // The fresh menu is applied only when the current location is still the one the menu was
        // loaded for; otherwise the screen keeps its menu.
        if (loc.Id == _rawMenuLocationId) ApplyMenu(fresh, default, loc.Id);

        var latestViewSettings = _s.ViewSettings;
        if (latestViewSettings is not null)
        {
            try
            {
                // The menu was already refreshed, so a view settings failure is ignored and the
                // method still returns true.
                var view = await latestViewSettings.FetchAsync(loc.Id, ct);
                if (view is not null) ApplyViewSettings(loc.Id, view);
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }

        return true;
    }

    /// <summary>Прогрев кэша меню точки в фоне; ошибки молча пропускаются.</summary>
    public void PrefetchMenu(string? locationId = null)
    {
        var loc = LocationFor(locationId);
        if (loc is null) return;
        Launch(async ct =>
        {
            try { await _s.Menu.FetchMenuOrNullAsync(loc.S3Prefix, _o.Locale, ct); }
            catch (OperationCanceledException) { throw; }
            catch { /* молчаливо */ }
        });
    }

    /// <summary>
    /// Условия точки: сначала кэшированные (stale-while-revalidate), затем свежие.
    /// </summary>
    private void LoadViewSettingsInto(LocationInfo loc)
    {
        var latest = _s.ViewSettings;
        if (latest is null) return;
        // Starting a new job through _viewLoad lets a later location switch replace this load
        // instead of racing it.
        var ct = StartJob(ref _viewLoad);
        LaunchJob(ct, async ct =>
        {
            PosViewSettings? cached = null;
            try { cached = await latest.PeekAsync(loc.Id, ct); }
            catch (OperationCanceledException) { throw; }
            catch { /* молчаливо */ }
            // The cached settings go on screen first so the view is filled in before the network
            // fetch finishes; the fresh result then overwrites them.
            if (cached is not null) ApplyViewSettings(loc.Id, cached);
            PosViewSettings? fresh = null;
            try { fresh = await latest.FetchAsync(loc.Id, ct); }
            catch (OperationCanceledException) { throw; }
            catch { /* молчаливо */ }
            if (fresh is not null) ApplyViewSettings(loc.Id, fresh);
        });
    }

    /// <summary>Условия точки из кэша; <c>null</c> — ещё не загружены.</summary>
    public PosViewSettings ViewFor(string locationId) =>
        _viewSettingsCache.GetValueOrDefault(locationId);

    /// <summary>Условия точки легли в кэш.</summary>
    public event Action<string, PosViewSettings>? ViewSettingsLoaded;

    /// <summary>
    /// Условия точки под формат устройства: в кэш и на открытый стол этой точки.
    /// </summary>
    private void ApplyViewSettings(string locationId, PosViewSettings raw)
    {
        // The cache stores the device-specific form, so ViewFor never returns the raw settings.
        var view = raw.ForDevice(_s.FormFactor);
        _viewSettingsCache[locationId] = view;
        // Only an active ticket on the same location picks up the settings; an order for another
        // location is left alone.
        SetTaking(t => t.Active && t.Location?.Id == locationId ? t with { View = view } : t);
        // A failing subscriber must not break the cache update or the background job that called
        // this.
        try { ViewSettingsLoaded?.Invoke(locationId, view); }
        catch { }
    }

    /// <summary>
    /// Витрина цен обновляется в фоне; пришла новая — цены накладываются на меню повторно.
    /// </summary>
    private void RefreshPriceMirrors() => Launch(async ct =>
    {
        InventoryIndex inventory;
        try { inventory = await _s.Products.RefreshIfOlderThanAsync(PriceMirrorsMaxAge, ct); }
        catch (OperationCanceledException) { throw; }
        catch { return; }
        // Nothing is reapplied when the index is empty or the same mirror dictionary instance is
        // already in use, which avoids rebuilding categories for no reason.
        if (ReferenceEquals(inventory, InventoryIndex.Empty) || ReferenceEquals(inventory.ByItemId, _priceMirrors)) return;
        _priceMirrors = inventory.ByItemId;
        ReapplyPrices();
    });

    private void ReapplyPrices()
    {
        var raw = _rawMenu;
        if (raw is null) return;
        var t = T;
        // Prices are reapplied only while the open ticket shows the location the raw menu belongs
        // to.
        if (!t.Active || t.Location?.Id != _rawMenuLocationId) return;
        var cats = MenuCategoriesOf(PricedMenu(raw));
        var split = CategoryTree.SplitMenuCategories(cats);
        SetTaking(x => x with { Categories = split.Sellable, CategoryNodes = split.Nodes });
    }

    /// <summary>Дата по часовому поясу точки. <c>null</c> — у точки нет правил.</summary>
    private string? PointDate()
    {
        var rules = T.Location?.PointRules;
        return rules is null ? null
            : PointSchedule.LocalNowAt(rules.Timezone, _time.GetUtcNow().ToUnixTimeMilliseconds()).Date;
    }

    /// <summary>
    /// Меню с ценами на дату точки и с ценами витрины (<see cref="CatalogPrice.WithPriceOverrides"/>).
    /// </summary>
    private CdnMenu PricedMenu(CdnMenu menu)
    {
        // The date used is stored so that RefreshPriceDate can tell when the location's day has
        // rolled over.
        _pricedDate = PointDate();
        var withChanges = CatalogPrice.WithPriceChangesOn(menu, _pricedDate);
        // Dated price changes come first and mirror overrides go on top, so a mirror price wins
        // over a dated one.
        return CatalogPrice.WithPriceOverrides(withChanges, _priceMirrors);
    }

    /// <summary>Дата точки сменилась — цены по дате накладываются заново.</summary>
    public void RefreshPriceDate()
    {
        var raw = _rawMenu;
        // A menu without dated prices never needs repricing when the date changes.
        if (raw is null || !CatalogPrice.HasPriceChanges(raw)) return;
        if (PointDate() != _pricedDate) ReapplyPrices();
    }

    /// <summary>
    /// Показать меню точки, для которой его грузили; меню другой точки отбрасывается.
    /// </summary>
    private void ApplyMenu(CdnMenu menu, long? cachedAtMs, string locationId)
    {
        // A menu for a location that is no longer current is dropped, so a late response cannot
        // overwrite the menu on screen.
        if (locationId != _rawMenuLocationId)
        {
            return;
        }
        _rawMenu = menu;
        var cats = MenuCategoriesOf(PricedMenu(menu));
        var split = CategoryTree.SplitMenuCategories(cats);
        SetTaking(t => t with { Loading = false, Categories = split.Sellable, CategoryNodes = split.Nodes,
            MenuCachedAtMs = cachedAtMs, MenuLoadFailed = false });
    }

    /// <summary>
    /// Активный период меню точки — в список точек и на открытый стол этой точки.
    /// </summary>
    public void ApplyMenuPeriod(string locationId, MenuPeriodOverride? active)
    {
        _orders.PatchLocations(l => l.Id == locationId ? l with { MenuPeriodActive = active } : l);
        SetTaking(t => t.Location?.Id == locationId && t.Location is { } loc
            ? t with { Location = loc with { MenuPeriodActive = active } }
            : t);
    }

    /// <summary>
    /// «Не сейчас» — оповещение о запланированной скидке скрыто до следующего заказа.
    /// </summary>
    public void DismissScheduledDiscount()
    {
        SetTaking(t => t with { ScheduledDiscountDismissed = true });
        ScheduleDraftSave();
    }

    /// <summary>
    /// Локальная правка позиции: имя и цена меняются в меню и сразу применяются.
    /// </summary>
    public void ApplyItemEdit(string itemId, string name, double price)
    {
        var raw = _rawMenu;
        if (raw is null) return;
        var patched = PosItemEdit.PatchMenu(raw, itemId, name, price);
        // The menu's cache time is kept, so a local edit does not make the menu look freshly
        // loaded.
        ApplyMenu(patched, Taking.Value.MenuCachedAtMs, _rawMenuLocationId);
    }

    private List<CdnCategory> MenuCategoriesOf(CdnMenu menu)
    {
        // Активные позиции, которые продаются только как сопутствующие.
        var companions = new Dictionary<string, CdnMenuItem>(StringComparer.Ordinal);
        foreach (var it in menu.Categories.SelectMany(c => c.Items).Concat(menu.Uncategorized))
        {
            // An item with a null status counts as active.
            if (CompanionLines.IsCompanionOnly(it.ItemType) && (it.Status ?? "active") == "active")
                companions[it.Id] = it;
        }
        // This runs on every menu build and reprice, so companion lookups always match the menu
        // currently shown.
        _companionItems = companions;

        var cats = menu.Categories.Where(c => c.Status != "hidden").OrderBy(c => c.SortOrder)
            .Select(c => VisibleItems(c.Items) is var items && items.Count == c.Items.Count ? c : c with { Items = items })
            .ToList();
        var visibleUncategorized = VisibleItems(menu.Uncategorized);
        // The synthetic uncategorized group is added only when it has visible items, and it always
        // goes last, after the sorted categories.
        if (visibleUncategorized.Count > 0)
            cats.Add(new CdnCategory { Id = UncategorizedId, Name = Texts.Uncategorized, Items = visibleUncategorized });
        return cats;
    }

    /// <summary>
    /// Пересобирает сопутствующие позиции набора (<see cref="CompanionLines.ReconcileTicket"/>) и отражает
    /// их изменения в целевом заказе.
    /// </summary>
    private void ApplyCompanions()
    {
        var t = T;
        var companions = _companionItems;
        // Only lines added in this session count as session lines for reconciliation.
        var lines = CompanionLines.ReconcileTicket(t.Lines, l => _sessionLineIds.ContainsKey(l.LineId),
            itemId => ScanGatesBuilder.MenuItemOf(t.Categories, itemId)?.CompanionItemId is { } cid
                && !string.IsNullOrWhiteSpace(cid)
                    ? companions.GetValueOrDefault(cid) : null);
        // Reference equality with the old lines means nothing changed, so there is nothing to
        // store or sync.
        if (ReferenceEquals(lines, t.Lines)) return;
        Taking.Value = t with { Lines = lines };
        // Draft mode and the case with no target order only update the ticket locally and send
        // nothing to the order.
        if (t.TargetOrder is null || t.DraftMode) return;
        var desired = new Dictionary<string, TicketLine>(StringComparer.Ordinal);
        foreach (var l in t.Lines)
            if (l.IsCompanion) desired[l.LineId] = l;
        var now = new Dictionary<string, TicketLine>(StringComparer.Ordinal);
        foreach (var l in lines)
            if (l.IsCompanion) now[l.LineId] = l;
        // Companion lines are compared by line id: new ones are appended, ones whose quantity
        // changed are updated, and missing ones are removed from the target order.
        foreach (var (id, l) in now)
        {
            if (!desired.TryGetValue(id, out var d)) SyncAppendIfTargeting(l);
            else if (d.Quantity != l.Quantity) SyncQuantityIfTargeting(t, id, l.Quantity);
        }
        foreach (var id in desired.Keys)
            if (!now.ContainsKey(id)) SyncRemoveIfTargeting(t, id);
    }
}

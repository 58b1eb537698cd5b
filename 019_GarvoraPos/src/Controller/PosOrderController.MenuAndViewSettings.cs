using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Pos.Catalog;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Controller;

/// <summary>
/// POS order flow as a state machine. State is immutable records replaced via <c>with</c>.
/// </summary>
public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>Stores a fetched view-settings payload for <paramref name="locationId"/>, resolves it
    /// for the location's vertical, the workspace and the device, and pushes the result to the open
    /// screen when its content changed.</summary>
    private void ApplyViewSettings(string locationId, PosViewSettings raw)
    {
        // The payload is kept exactly as fetched. The cache below holds only the form resolved for
        // vertical, workspace and device.
        _viewSettingsRaw[locationId] = raw;
        LocationInfo? location = _orders.Orders.Locations.FirstOrDefault(l => l.Id == locationId);
        PosViewSettings vertical = raw.WithVertical(location?.BusinessType, location?.PosServiceMode);
        PosWorkspaceContext? workspace = null;
        // If the workspace callback throws, the settings resolve as if there were no workspace.
        try
        {
            workspace = _o.WorkspaceContext?.Invoke(locationId);
        }
        catch (Exception)
        {
        }

        PosViewSettings scoped = vertical.ForWorkspace(workspace);
        // A rejected local choice is forgotten only when one was actually supplied. A failure
        // while forgetting it is ignored.
        if (scoped.Workspace.LocalChoiceRejected && workspace?.LocalChoice is not null)
        {
            try
            {
                _o.ForgetWorkspaceChoice?.Invoke(locationId);
            }
            catch (Exception)
            {
            }
        }

        string? sizeClass = null;
        try
        {
            sizeClass = _o.SizeClassNow?.Invoke();
        }
        catch (Exception)
        {
        }

        PosViewSettings view = scoped.ForDevice(_o.FormFactorNow?.Invoke() ?? _s.FormFactor, _o.FunctionPad, sizeClass);
        // The previous view must be read before the cache entry is overwritten, so the
        // equal-content check below still compares against what the screen holds.
        _viewSettingsCache.TryGetValue(locationId, out PosViewSettings? previous);
        _viewSettingsCache[locationId] = view;
        if (_o.HallMode?.Invoke() ?? false)
        {
            view = view.WithHallDefaults();
        }

        if (previous is not null && SameViewContent(previous, view))
        {
            view = previous; // equal content keeps the instance the screen already holds
        }

        _viewSettingsCache[locationId] = view;
        // Only the active screen of this location is touched, and only when the content really
        // differs. Any other state instance is returned unchanged.
        SetTaking(t => !t.Active || t.Location?.Id != locationId || SameViewContent(t.View, view)
            ? t
            : t with { View = view });
        try
        {
            // A throwing subscriber cannot undo or interrupt the apply. The cache and screen are
            // already updated.
            ViewSettingsLoaded?.Invoke(locationId, view);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Value equality of two view settings; any failure while comparing counts as different.</summary>
    internal static bool SameViewContent(PosViewSettings? a, PosViewSettings? b)
    {
        // This also covers both being null.
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        try
        {
            return ContentEqual(a, b, 0);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Field-by-field value comparison, bounded by <see cref="ContentEqualMaxDepth"/>.</summary>
    private static bool ContentEqual(object? a, object? b, int depth)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        if (a is null || b is null)
        {
            return false;
        }

        Type type = a.GetType();
        // Beyond the depth limit, values count as different. A cyclic or very deep graph then
        // compares unequal instead of recursing without end.
        if (type != b.GetType() || depth > ContentEqualMaxDepth)
        {
            return false;
        }

        // Leaf values use their own Equals. Delegates and Type objects are compared the same way,
        // not walked field by field.
        if (type.IsPrimitive || type.IsEnum
            || a is string or decimal or DateTime or DateTimeOffset or TimeSpan or Guid or Delegate or Type)
        {
            return a.Equals(b);
        }

        // JSON trees are compared by content. Their internal fields are not compared.
        if (a is JsonNode node)
        {
            return JsonNode.DeepEquals(node, (JsonNode)b);
        }

        if (a is JsonElement element)
        {
            return JsonElement.DeepEquals(element, (JsonElement)b);
        }

        // Sequences compare element by element in enumeration order. Two sets with the same
        // members, enumerated in a different order, count as different.
        if (a is IEnumerable sequence)
        {
            if (!SameSequence(sequence, (IEnumerable)b, depth))
            {
                return false;
            }

            // For System collection types, equal elements are enough. Other enumerable types also
            // have their fields compared below.
            if (type.Namespace?.StartsWith("System", StringComparison.Ordinal) ?? false)
            {
                return true;
            }
        }

        // The walk covers the whole base chain. DeclaredOnly reads each field once, and non-public
        // fields are included, so record backing fields take part.
        for (Type? current = type; current is not null && current != typeof(object); current = current.BaseType)
        {
            foreach (FieldInfo field in current.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!ContentEqual(field.GetValue(a), field.GetValue(b), depth + 1))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static bool SameSequence(IEnumerable a, IEnumerable b, int depth)
    {
        // Both enumerators are disposed in the finally, also on the early returns.
        IEnumerator left = a.GetEnumerator();
        IEnumerator right = b.GetEnumerator();
        try
        {
            while (true)
            {
                // Both sides advance on every step. If one runs out first, the lengths differ and
                // the result is false.
                bool more = left.MoveNext();
                if (more != right.MoveNext())
                {
                    return false;
                }

                if (!more)
                {
                    return true;
                }

                if (!ContentEqual(left.Current, right.Current, depth + 1))
                {
                    return false;
                }
            }
        }
        finally
        {
            (left as IDisposable)?.Dispose();
            (right as IDisposable)?.Dispose();
        }
    }

    /// <summary>Applies the cached inventory's sell prices, then refreshes the inventory when it is
    /// older than <see cref="PriceMirrorsMaxAge"/> and applies the result.</summary>
    private void RefreshPriceMirrors()
    {
        // The cached index is applied at once, so prices show without waiting for the refresh.
        Launch(async ct =>
        {
            try
            {
                ApplyPriceMirrors(await _s.Products.InventoryIndexAsync(ct));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }

            InventoryIndex refreshed;
            try
            {
                // A read failure above is ignored so the refresh still runs. Cancellation
                // propagates from either step.
                refreshed = await _s.Products.RefreshIfOlderThanAsync(PriceMirrorsMaxAge, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // If the refresh fails, the prices applied from the cached index stay.
                return;
            }

            ApplyPriceMirrors(refreshed);
        });
    }

    private void ApplyPriceMirrors(InventoryIndex index)
    {
        // An empty index would clear every override, so it is skipped. The same dictionary
        // instance means nothing changed.
        if (ReferenceEquals(index, InventoryIndex.Empty) || ReferenceEquals(index.ByItemId, _priceMirrors))
        {
            return;
        }

        _priceMirrors = index.ByItemId;
        ReapplyPrices();
    }

    /// <summary>Re-prices the shown menu and rebuilds the tiles only when the priced tree changed.</summary>
    private void ReapplyPrices()
    {
        CdnMenu? raw = _rawMenu;
        if (raw is null)
        {
            return;
        }

        TakingUi current = T;
        // Repricing applies only while the open screen shows the location the raw menu belongs to.
        if (!current.Active || current.Location?.Id != _rawMenuLocationId)
        {
            return;
        }

        CdnMenu priced = PricedMenu(ShownMenu(raw));
        // When no tiles are built yet, this falls through and builds them even though the priced
        // instance is unchanged.
        if (ReferenceEquals(priced, _appliedPricedMenu) && current.Categories.Count > 0)
        {
            return;
        }

        // This compares against the previously applied menu, so it must run before that field is
        // replaced.
        bool keepCategories = current.Categories.Count > 0 && SamePricedContent(_appliedPricedMenu, priced);
        _appliedPricedMenu = priced;
        if (keepCategories)
        {
            return;
        }

        MenuCategorySplit split = CategoryTree.SplitMenuCategories(MenuCategoriesOf(priced));
        SetTaking(x => x with { Categories = split.Sellable, CategoryNodes = split.Nodes });
    }

    /// <summary>The raw menu with the localized names and the cashier's tile edits laid over it,
    /// memoized by raw menu, names and locale.</summary>
    private CdnMenu ShownMenu(CdnMenu raw)
    {
        MenuNames? names = _orders.Orders.MenuNames;
        string locale = _o.Locale;
        ShownMenuMemo? memo = _shownMenu;
        // The memo is keyed by reference. A new names instance with equal content still re-derives
        // the shown menu.
        if (memo is not null && ReferenceEquals(memo.Raw, raw) && ReferenceEquals(memo.Names, names) && memo.Locale == locale)
        {
            return memo.Shown;
        }

        // Tile edits are laid over the localized names, so a pending cashier edit wins over a
        // translation.
        CdnMenu shown = PosItemEdit.PatchNames(CdnMenuLang.Overlay(raw, names, locale), TileEditNames(names, locale));
        _shownMenu = new ShownMenuMemo(raw, names, locale, shown);
        return shown;
    }

    /// <summary>The translated name of an item for a locale, else its base name; null without a dictionary.</summary>
    private static string? DictItemName(MenuNames? names, string itemId, string locale) =>
        names is null ? null
        : MenuNames.Translation(names.ItemTranslations.GetValueOrDefault(itemId), locale)
        ?? names.ItemBaseNames.GetValueOrDefault(itemId);

    /// <summary>The pending tile-name edits for <paramref name="locale"/>. An edit whose name the
    /// server already reports, or whose dictionary name changed since it was made, is pruned.</summary>
    private IReadOnlyDictionary<string, string?> TileEditNames(MenuNames? names, string locale)
    {
        if (_tileEdits.Count == 0)
        {
            return EmptyTileEdits;
        }

        Dictionary<string, string?> edits = new(StringComparer.Ordinal);
        // The loop walks a snapshot, because entries are removed from the live dictionary inside
        // it.
        foreach ((string id, TileEdit edit) in _tileEdits.ToList())
        {
            // The lookup uses the locale the edit was made in, not the current one.
            string? fresh = DictItemName(names, id, edit.Locale);
            // Example: an edit to "Latte XL" made while the dictionary said "Latte". If the server
            // now reports "Latte XL", the edit is pruned. If the dictionary changes to "Café
            // Latte", the edit is also pruned. An edit without a recorded dictionary name is
            // pruned only on convergence.
            if (fresh == edit.Name || (edit.DictName is not null && fresh != edit.DictName))
            {
                _tileEdits.Remove(id); // server converged, or superseded → prune
            }
            else if (MenuNames.BaseLang(edit.Locale) == MenuNames.BaseLang(locale))
            {
                edits[id] = edit.Name; // still pending; the displayed override applies
            }
        }

        return edits;
    }

    /// <summary>The menu names changed: re-label the order lines when the shown menu is unchanged,
    /// otherwise re-apply the menu of the open location.</summary>
    public void OnMenuNamesChanged()
    {
        MenuNames? names = _orders.Orders.MenuNames;
        if (ReferenceEquals(names, _appliedMenuNames))
        {
            return; // same instance replayed: no per-name work, nothing to rebuild
        }

        CdnMenu? raw = _rawMenu;
        if (raw is null || _rawMenuLocationId is not { } revLocation)
        {
            return;
        }

        TakingUi current = T;
        if (!current.Active || current.Location?.Id != revLocation)
        {
            return;
        }

        PosMenuNameSnapshot? snapshot = _menuNames;
        // If the shown menu is still the applied instance, only the line labels need new names.
        // Otherwise the full menu is re-applied.
        if (snapshot is not null && ReferenceEquals(ShownMenu(raw), _appliedShownMenu))
        {
            _appliedMenuNames = names;
            string homeLocale = _o.Locale;
            SetTaking(t => t with
            {
                Lines = PosLineNames.Localize(t.Lines, snapshot, _prevMenuNames, names, homeLocale),
                SentLines = PosLineNames.Localize(t.SentLines, snapshot, _prevMenuNames, names, homeLocale),
            });
            return;
        }

        ApplyMenu(raw, current.MenuCachedAtMs, revLocation);
    }

    private string? PointDate()
    {
        PointRules? rules = T.Location?.PointRules;
        // This is the local date in the location's timezone. Without point rules there is no date,
        // and schedule pricing gets null.
        return rules is null ? null : PointSchedule.LocalNowAt(rules.Timezone, _time.GetUtcNow().ToUnixTimeMilliseconds()).Date;
    }

    // Price order: the point-rule schedule for today's date, then the device's price mirrors.
    private CdnMenu PricedMenu(CdnMenu menu) =>
        menu.WithPriceChangesOn(_pricedDate = PointDate()).WithPriceOverrides(_priceMirrors);

    /// <summary>Re-price the shown menu when the point date moved since the last pricing.</summary>
    public void RefreshPriceDate()
    {
        CdnMenu? raw = _rawMenu;
        // A menu without scheduled price changes does not depend on the date.
        if (raw is null || !raw.HasPriceChanges())
        {
            return;
        }

        // This compares with the date recorded by the last PricedMenu call.
        if (PointDate() != _pricedDate)
        {
            ReapplyPrices();
        }
    }

    /// <summary>Apply a menu for <paramref name="locationId"/>: derives the shown and priced menu,
    /// rebuilds the tiles unless the priced content is unchanged, and re-labels the order lines.</summary>
    private void ApplyMenu(CdnMenu menu, long? cachedAtMs, string locationId)
    {
        // A menu for another location than the one being loaded is stale.
        if (locationId != _rawMenuLocationId)
        {
            return;
        }

        MenuNames? names = _orders.Orders.MenuNames;
        // The menu is already shown as is. Only the loading flags and the cache timestamp are
        // updated.
        if (SameMenuApplied(menu, names))
        {
            SetTaking(t => t with { Loading = false, MenuCachedAtMs = cachedAtMs, MenuLoadFailed = false });
            return;
        }

        // The raw menu must be set before ShownMenu and PricedMenu derive from it.
        _rawMenu = menu;
        _appliedMenuNames = names;
        CdnMenu shown = ShownMenu(menu);
        _appliedShownMenu = shown;
        CdnMenu pricedSource = PricedMenu(shown);
        TakingUi c = T;
        // Equal priced content keeps the settled tiles.
        bool keepCategories = c.Active && c.Location?.Id == locationId
                                       && c.Categories.Count > 0 && SamePricedContent(_appliedPricedMenu, pricedSource);
        _appliedPricedMenu = pricedSource;
        MenuCategorySplit split = keepCategories
            ? MenuCategorySplit.Empty
            : CategoryTree.SplitMenuCategories(MenuCategoriesOf(pricedSource));
        // These record the inputs that SameMenuApplied checks on the next call.
        _appliedPriceMirrors = _priceMirrors;
        _appliedLocation = T.Location;
        _appliedLocale = _o.Locale;
        PosMenuNameSnapshot snapshot = PosMenuNameSnapshot.Of(shown);
        // Lines are re-labelled from the last snapshot. When none exists yet, the one before is
        // used. The older snapshot advances only when a current one existed.
        PosMenuNameSnapshot? prev = _menuNames ?? _prevMenuNames;
        if (_menuNames is not null) _prevMenuNames = _menuNames;
        _menuNames = snapshot;
        string homeLocale = _o.Locale;
        SetTaking(t => t with
        {
            Loading = false,
            Categories = keepCategories ? t.Categories : split.Sellable,
            CategoryNodes = keepCategories ? t.CategoryNodes : split.Nodes,
            MenuCachedAtMs = cachedAtMs,
            MenuLoadFailed = false,
            Lines = PosLineNames.Localize(t.Lines, snapshot, prev, names, homeLocale),
            SentLines = PosLineNames.Localize(t.SentLines, snapshot, prev, names, homeLocale),
        });
    }

    /// <summary>Whether two priced menus have the same content: same instance or equal JSON bytes.
    /// An unknown <paramref name="applied"/> is never equal.</summary>
    internal static bool SamePricedContent(CdnMenu? applied, CdnMenu next)
    {
        if (applied is null)
        {
            return false;
        }

        if (ReferenceEquals(applied, next))
        {
            return true;
        }

        // Comparison is on serialized bytes. Equal content serialized in a different dictionary
        // order counts as changed, which only causes a tile rebuild.
        return JsonSerializer.SerializeToUtf8Bytes(applied, GarvoraJson.Options)
            .AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(next, GarvoraJson.Options));
    }

    /// <summary>Whether <paramref name="menu"/> is already shown with the same names, prices, point
    /// date, location and locale.</summary>
    private bool SameMenuApplied(CdnMenu menu, MenuNames? names)
    {
        CdnMenu? raw = _rawMenu;
        if (raw is not null
            && ReferenceEquals(raw, menu)
            && ReferenceEquals(names, _appliedMenuNames)
            && ReferenceEquals(_priceMirrors, _appliedPriceMirrors)
            && PointDate() == _pricedDate)
        {
            TakingUi c = T;
            // Tiles must be built, and the same location instance and locale must be in use.
            // Otherwise the menu is re-applied.
            if (c.Active && c.Categories.Count > 0 && ReferenceEquals(c.Location, _appliedLocation)
                         && _o.Locale == _appliedLocale)
            {
                // After the memo is cleared, ShownMenu yields a new instance, so this returns
                // false and forces a re-apply.
                return ReferenceEquals(ShownMenu(menu), _appliedShownMenu);
            }
        }

        return false;
    }

    // --- Scheduled-discount banner ----------------------------------------------------------

    /// <summary>Hide the scheduled-discount banner (✕). The view renders from
    /// <see cref="TakingUi.ScheduledDiscountDismissed"/>.</summary>
    public void DismissScheduledDiscount()
    {
        SetTaking(x => x with { ScheduledDiscountDismissed = true });
        ScheduleDraftSave(); // persist the dismissal with the order
    }

    // --- Menu item name edit ----------------------------------------------------------------

    /// <summary>Apply the tile editor's save: a non-blank name is kept as a sticky tile edit, and
    /// the edit is patched into the raw menu, which is then re-applied.</summary>
    public void ApplyItemEdit(string itemId, string name, double price)
    {
        CdnMenu? source = _rawMenu;
        if (source is null)
        {
            return;
        }

        // A blank name is not stored as an edit, so the previous name stays.
        string locale = _o.Locale;
        string trimmedName = name.Trim();
        if (trimmedName.Length > 0)
        {
            // The dictionary name at edit time is stored, so a later dictionary change marks the
            // edit as superseded.
            _tileEdits[itemId] = new TileEdit(trimmedName, locale, DictItemName(_orders.Orders.MenuNames, itemId, locale));
        }

        // The shown menu must be derived again with the new edit.
        _shownMenu = null;
        // The patched menu goes through ApplyMenu with the current cache time, so tiles and line
        // labels follow the edit.
        ApplyMenu(PosItemEdit.PatchMenu(source, itemId, name, price), Taking.Value.MenuCachedAtMs, _rawMenuLocationId!);
    }

    /// <summary>The tile categories of a menu: visible categories by sort order with their live
    /// items, then a synthetic Uncategorized category for the live uncategorized items. Also
    /// collects the active companion items of the menu.</summary>
    private List<CdnCategory> MenuCategoriesOf(CdnMenu menu)
    {
        Dictionary<string, CdnMenuItem> companions = new(StringComparer.Ordinal);
        // Companions are collected from every category, including hidden ones, and from
        // uncategorized items. A missing status counts as active. A duplicate id keeps the last
        // item.
        foreach (CdnMenuItem i in menu.Categories.SelectMany(static c => c.Items).Concat(menu.Uncategorized))
        {
            if (CompanionLines.IsCompanionOnly(i.ItemType))
            {
                if ((i.Status ?? "active") == "active")
                {
                    companions[i.Id] = i;
                }
            }
        }

        // The map is replaced only when tiles are computed. When tiles are kept, the previous map
        // stays.
        _companionItems = companions;
        List<CdnCategory> live = [.. menu.Categories
            .Where(c => c.Status != "hidden")
            .OrderBy(static c => c.SortOrder)
            .Select(c =>
            {
                List<CdnMenuItem> items = LiveItems(c.Items);
                // A category with no items removed keeps its instance.
                return items.Count != c.Items.Count ? c with { Items = items } : c;
            })];
        List<CdnMenuItem> remainder = LiveItems(menu.Uncategorized);
        // The synthetic category is added only when it would have items.
        if (remainder.Count > 0)
        {
            live.Add(new CdnCategory
            {
                Id = UncategorizedId,
                Name = Texts.Uncategorized,
                Items = remainder,
            });
        }

        return live;
    }

    /// <summary>Reconcile the companion lines of the order with the current menu; on a sent order
    /// the added, changed and removed companion lines are synced.</summary>
    private void ApplyCompanions()
    {
        TakingUi current = T;
        IReadOnlyDictionary<string, CdnMenuItem> companions = _companionItems;
        IReadOnlyList<TicketLine> reconciled = CompanionLines.ReconcileTicket(
            current.Lines,
            l => _sessionLineIds.ContainsKey(l.LineId),
            itemId =>
            {
                // The companion is found through the tiles currently on screen, not the raw menu.
                string? companionId = ScanGatesBuilder.MenuItemOf(current.Categories, itemId)?.CompanionItemId;
                if (string.IsNullOrWhiteSpace(companionId))
                {
                    return null;
                }

                return companions.GetValueOrDefault(companionId);
            });
        // An unchanged list instance means nothing was reconciled.
        if (ReferenceEquals(reconciled, current.Lines))
        {
            return; // nothing moved
        }

        Taking.Value = current with { Lines = reconciled };

        // A draft, or an order not yet sent, changes only locally.
        if (current.TargetOrder is null || current.DraftMode)
        {
            return;
        }

        // Added, changed and removed companion lines are found by comparing line ids before and
        // after.
        Dictionary<string, TicketLine> before = new(StringComparer.Ordinal);
        foreach (TicketLine b in current.Lines)
        {
            if (b.IsCompanion)
            {
                before[b.LineId] = b;
            }
        }

        Dictionary<string, TicketLine> after = new(StringComparer.Ordinal);
        foreach (TicketLine a in reconciled)
        {
            if (a.IsCompanion)
            {
                after[a.LineId] = a;
            }
        }

        foreach ((string lineId, TicketLine line) in after)
        {
            if (!before.TryGetValue(lineId, out TicketLine? prev))
            {
                SyncAppendIfTargeting(line); // companion added
            }
            else if (prev.Quantity != line.Quantity)
            {
                SyncQuantityIfTargeting(current, lineId, line.Quantity);
            }
        }

        foreach (string lineId in before.Keys)
        {
            if (!after.ContainsKey(lineId))
            {
                SyncRemoveIfTargeting(current, lineId); // companion removed
            }
        }
    }

    // --- Table selection --------------------------------------------------------------------

    /// <summary>The cashier chose a table.</summary>
    public void SelectTable(TableCode table)
    {
        SetTaking(t => t with { Table = table });
        ApplyAutoTable(table);
    }

    // --- Tile open --------------------------------------------------------------------------

    /// <summary>The list price of <paramref name="item"/> at <see cref="PointDate"/>, with the live
    /// inventory's sell price, or the cached price mirror when the inventory has none.</summary>
    public async Task<double> ListPriceOfAsync(CdnMenuItem item, CancellationToken ct = default)
    {
        IReadOnlyDictionary<string, ScanProduct> byItemId;
        try
        {
            byItemId = (await _s.Products.InventoryIndexAsync(ct)).ByItemId;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            byItemId = new Dictionary<string, ScanProduct>(); // live inventory unavailable
        }

        // A live inventory product takes precedence over the cached price mirror.
        return CatalogPrice.PosListPrice(
            item.WithPriceOn(PointDate()).Price,
            byItemId.GetValueOrDefault(item.Id) ?? _priceMirrors.GetValueOrDefault(item.Id));
    }

    /// <summary>Open a tapped item. In a marking country the tap is first checked against the sale
    /// gate; a refusal is shown as the error, and a passing tap clears a refusal shown earlier.</summary>
    public Task OpenItemOptionsAsync(CdnMenuItem item)
    {
        // Outside marking countries, the item opens synchronously without reading the inventory.
        if (!Garvora.Orders.RuSale.RuSaleGate.IsRuMarkingCountry(T.Location?.Country))
        {
            OpenItemOptionsChecked(item);
            return Task.CompletedTask;
        }

        Task flow = Run(async ct =>
        {
            InventoryIndex index = await _s.Products.InventoryIndexAsync(ct);
            string itemId = item.Id, itemName = item.Name;
            Garvora.Orders.RuSale.RuSaleIndex? ru = index.Ru;
            bool ruOrder = true;
            string? legalChoice = EgaisTapTemplate(T.Location?.Country);
            string? markingChoice = MarkingTapTemplate(T.Location?.Country, item.SoldByWeight == true);
            string? notice = Garvora.Orders.RuSale.RuSaleGate.TapRefusalText(
                itemId, itemName, ru, ruOrder, legalChoice, markingChoice,
                T.TargetOrder is { } target ? Garvora.Orders.RuSale.AlcoholRemoteSale.Of(target) : null,
                Texts.AlcoholRemoteRefused);
            if (notice is not null)
            {
                // The notice is remembered, so a later passing tap clears only this gate's error.
                _egaisTapNotice = notice;
                SetTaking(t => t with { Error = notice });
                return;
            }

            // The tap passed: lift a refusal this gate showed earlier.
            string? prev = _egaisTapNotice;
            if (prev is not null)
            {
                // The error is cleared only if it is still this notice. An error set since then
                // stays.
                SetTaking(t => t.Error == prev ? t with { Error = null } : t);
            }

            _egaisTapNotice = null;

            OpenItemOptionsChecked(item);
            return;
        }, _lifeToken);
        Track(flow);
        return flow;
    }

    /// <summary>Fire-and-forget entry over <see cref="OpenItemOptionsAsync"/>.</summary>
    public void OpenItemOptions(CdnMenuItem item) => OpenItemOptionsAsync(item);

    private void OpenItemOptionsChecked(CdnMenuItem item)
    {
        // The blocking checks run before any prompt or line is added.
        if (ForeignBlocked())
        {
            return;
        }

        if (FiscalFirstLocked())
        {
            return;
        }

        // The weigh prompt first, then the combo picker.
        if (TryOpenWeigh(item))
        {
            return;
        }

        if (TryRequestComboAdd(item))
        {
            return;
        }

        if (item.VariantGroups.Count == 0 && item.Addons.Count == 0 && item.Modifiers.Count == 0)
        {
            // No choices: add the line directly.
            AddLine(item, EmptyVariants, Array.Empty<string>(), 1, false);
            return;
        }

        // A remembered choice may add the line directly; otherwise the options editor opens.
        if (!TryStickyTap(item))
        {
            SetTaking(t => t with { Editing = item, EditingPreset = null });
        }
    }

    /// <summary>Close the item options editor.</summary>
    public void CloseItemOptions() => SetTaking(t => t with { Editing = null, EditingPreset = null });
}

/*
 * Handles the taking stage: choosing a table, working out an item's list price, opening an item
 * from the menu and changing line quantities. Every change to the open ticket goes through the
 * shared Taking state (read as T). After the ticket lines change, the calls keep one order: update
 * Taking, mirror the change to the target order when one is set, reconcile companion lines with
 * ApplyCompanions, then ScheduleDraftSave. In a marking country, opening an item first runs an
 * async sale check. That check keeps the last refusal text in _egaisTapNotice so a later tap that
 * passes can clear it.
 */
using System.Threading;
using Garvora.Core.Orders;
using Garvora.Orders.Hall;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>Выбор стола на этапе стола.</summary>
    public void SelectTable(TableCode table) =>
        SetTaking(t => t with { Table = table });

    /// <summary>
    /// Прейскурантная цена позиции: цена на дату точки с учётом витрины
    /// (<see cref="CatalogPrice.PosListPrice"/>).
    /// </summary>
    public async Task<double> ListPriceOfAsync(CdnMenuItem item, CancellationToken ct = default)
    {
        IReadOnlyDictionary<string, ScanProduct> mirrors;
        // Reads the inventory index again for fresh price mirrors. If that fails with anything
        // other than cancellation, an empty map is used, and the lookup below falls back to the
        // cached _priceMirrors.
        try { mirrors = (await _s.Products.InventoryIndexAsync(ct)).ByItemId; }
        catch (OperationCanceledException) { throw; }
        catch { mirrors = new Dictionary<string, ScanProduct>(); }
        // The item price is first resolved for the point's local date. The mirror entry for the
        // item, fresh first and then cached, is handed to PosListPrice.
        return CatalogPrice.PosListPrice(CatalogPrice.WithPriceOn(item, PointDate()).Price,
            mirrors.GetValueOrDefault(item.Id) ?? _priceMirrors.GetValueOrDefault(item.Id));
    }

    /// <summary>
    /// Берём позицию из списка: без конфигов — сразу в набор, с конфигами — на экран «модификации».
    /// В стране с маркировкой сначала проверяется, можно ли продать позицию.
    /// </summary>
    public Task OpenItemOptionsAsync(CdnMenuItem item)
    {
        // Outside a marking country there is no sale check, so the item opens synchronously and an
        // already completed task is returned.
        if (!RuSaleGate.IsRuMarkingCountry(T.Location?.Country))
        {
            OpenItemOptionsChecked(item);
            return Task.CompletedTask;
        }
        // The check runs under the controller's lifetime token. The job is tracked and also
        // returned, so callers may await it.
        var job = Run(async ct =>
        {
            var products = await _s.Products.InventoryIndexAsync(ct);
            // A remote-sale context is passed only when a target order exists; a fresh ticket gets
            // null.
            var tap = RuSaleGate.TapRefusalText(item.Id, item.Name, products.Ru,
                markingMapEmpty: true,
                egaisRefusedText: Texts.EgaisSaleRefused,
                markingRefusedText: Texts.MarkingSaleRefused,
                remote: T.TargetOrder is { } order ? AlcoholRemoteSale.Of(order) : null,
                remoteRefusedText: Texts.AlcoholRemoteRefused);
            if (tap is not null)
            {
                // Keeps the refusal text so the next tap that passes can remove exactly this
                // error.
                _egaisTapNotice = tap;
                SetTaking(t => t with { Error = tap });
                return;
            }
            var prev = _egaisTapNotice;
            // Clears the error only while it still equals the stored refusal, so any error set
            // since then stays on screen.
            if (prev is not null) // прежний отказ больше не актуален — снять его
                SetTaking(t => t.Error == prev ? t with { Error = null } : t);
            _egaisTapNotice = null;
            OpenItemOptionsChecked(item);
        }, _life.Token);
        Track(job);
        return job;
    }

    /// <summary>
    /// Fire-and-forget form of OpenItemOptionsAsync; the task is discarded.
    /// </summary>
    public void OpenItemOptions(CdnMenuItem item) => _ = OpenItemOptionsAsync(item);

    private void OpenItemOptionsChecked(CdnMenuItem item)
    {
        // With no variant groups, addons or modifiers, one unit is added at once; otherwise the
        // item goes to the options screen through Editing.
        if (item.VariantGroups.Count == 0 && item.Addons.Count == 0 && item.Modifiers.Count == 0)
            AddLine(item, EmptyVariants, System.Array.Empty<string>(), 1);
        else
            SetTaking(t => t with { Editing = item });
    }

    /// <summary>Закрыть «Модификации» без добавления.</summary>
    public void CloseItemOptions() => SetTaking(t => t with { Editing = null });

    /// <summary>
    /// Добавить позицию в набор: без конфигов она сливается с такой же строкой, иначе — новая строка.
    /// </summary>
    public void AddLine(CdnMenuItem item, IReadOnlyDictionary<string, string> variants,
        IReadOnlyList<string> addons, double quantity, bool forceNewLine = false,
        string? markingCode = null, bool soldByWeight = false, ScanSku? sku = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? modifiers = null,
        IReadOnlyDictionary<string, string>? modifierPrefixes = null)
    {
        // Null modifiers or prefixes fall back to the shared empty maps before compacting.
        var modifierOptions = ModifierGroups.Compact(modifiers ?? EmptyModifiers);
        var prefixes = ModifierGroups.CompactPrefixes(item.Modifiers, modifierOptions,
            modifierPrefixes ?? EmptyPrefixes);

        // Первая позиция нового заказа открывает его: таймер считает время приёма заказа.
        if (T is { Lines.Count: 0, TargetOrder: null })
            SetTaking(x => x with { OpenedAtMs = _time.GetUtcNow().ToUnixTimeMilliseconds(), ScheduledDiscountDismissed = false });

        // Re-read after the possible SetTaking above, so this snapshot already carries OpenedAtMs.
        var t = T;
        var guestForLine = TicketService.GuestForNewLine(t.View.ShowGuestAssign, t.ActiveGuestNo, t.GuestBarCount);
        // The line's course is the default for the item's category in the point's coursing
        // settings.
        var lineCourse = t.View.Coursing.DefaultCourseFor(CategoryIdOf(item.Id));
        // Only a plain line can merge with an existing one; any option, a marking code, or
        // forceNewLine always creates a new line.
        if (variants.Count == 0 && addons.Count == 0 && modifierOptions.Count == 0 && !forceNewLine
            && markingCode is null
            && Ticket.MergeAdd(t.Lines, item.Id, quantity,
                soldByWeight: soldByWeight, markingCode: null, guestNo: guestForLine, course: lineCourse,
                productId: sku?.VariantId) is { } merged)
        {
            Taking.Value = t with { Lines = merged.Lines, Editing = null };
            // Gets the pre-merge snapshot t with the merged line id and its new total quantity.
            SyncQuantityIfTargeting(t, merged.MergedLineId, merged.NewQuantity);
            ApplyCompanions();
            ScheduleDraftSave();
            return;
        }

        // Цены выбранных конфигов — из конфигурации позиции: строка корзины цену несёт своя.
        var variantPrices = new Dictionary<string, double>();
        var optionNames = new Dictionary<string, string>();
        foreach (var (groupId, variantId) in variants)
        {
            // An unknown group or variant id is skipped quietly, so that choice gets no price or
            // name entry.
            var v = item.VariantGroups.FirstOrDefault(g => g.Id == groupId)?.Variants.FirstOrDefault(v => v.Id == variantId);
            if (v is not null) { variantPrices[variantId] = v.Price; optionNames[variantId] = v.Name; }
        }
        var addonPrices = new Dictionary<string, double>();
        foreach (var addonId in addons)
        {
            var a = item.Addons.FirstOrDefault(a => a.Id == addonId);
            if (a is not null) { addonPrices[addonId] = a.Price; optionNames[addonId] = a.Name; }
        }
        var modifierPrices = ModifierGroups.PriceSnapshot(item.Modifiers, modifierOptions, prefixes);
        foreach (var group in item.Modifiers)
        {
            var chosen = modifierOptions.GetValueOrDefault(group.Id) ?? System.Array.Empty<string>();
            foreach (var option in group.Options.Where(o => chosen.Contains(o.Id)))
            {
                // Modifier names are keyed by group and option together, so the same option id in
                // two groups does not collide.
                var key = ModifierGroups.Key(group.Id, option.Id);
                optionNames[key] = ModifierPrefixWords.Label(option.Name,
                    prefixes.GetValueOrDefault(key), _o.Locale);
            }
        }
        var skuLabel = sku?.Label;
        // The SKU label is stored under the SKU's VariantId.
        if (skuLabel is not null) optionNames[sku!.VariantId!] = skuLabel;

        // A quantity of zero or less becomes 1, and a SKU price overrides the menu price.
        var line = new TicketLine
        {
            LineId = NewLineId(), ItemId = item.Id, Name = item.Name,
            Quantity = quantity > 0 ? quantity : 1, SoldByWeight = soldByWeight,
            ItemPrice = sku?.Price ?? item.Price,
            Variants = variants, VariantPrices = variantPrices, Addons = addons, AddonPrices = addonPrices,
            Modifiers = modifierOptions, ModifierPrices = modifierPrices, ModifierPrefixes = prefixes,
            OptionNames = optionNames, MarkingCode = markingCode,
            VariantId = sku?.VariantId,
            Course = lineCourse, Held = HeldForNew(lineCourse, T), GuestNo = guestForLine,
        };
        // Marks the line as added in this session; ApplyCompanions passes this check to
        // ReconcileTicket.
        _sessionLineIds[line.LineId] = 0;
        SetTaking(t => t with { Lines = [.. t.Lines, line], Editing = null });
        // Mirrors the append to the target order, if one is being edited, before companions are
        // reconciled.
        SyncAppendIfTargeting(line);
        ApplyCompanions();
        ScheduleDraftSave();
    }

    /// <summary>
    /// Изменить количество строки на <paramref name="delta"/>; уменьшение идёт через <c>WithSentVoid</c>.
    /// </summary>
    public void ChangeLineQty(string lineId, int delta)
    {
        var line = T.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line is null) return;
        // Количество сопутствующей позиции напрямую не правится.
        if (line.IsCompanion) return;
        // Only a decrease goes through WithSentVoid, which supplies the void metadata; an increase
        // passes null.
        if (delta < 0) WithSentVoid(line, v => { ApplyLineQty(lineId, delta, v); return; });
        else ApplyLineQty(lineId, delta, null);
    }

    private void ApplyLineQty(string lineId, int delta, VoidMeta? meta)
    {
        var t = T;
        var line = t.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line is null) return;
        // Example: quantity 1 with delta -1 gives 0, so the filter below drops the line. Quantity
        // 3 with delta -1 keeps the line with 2.
        var newQty = line.Quantity + delta;
        Taking.Value = t with { Lines = t.Lines
            // Количество дошло до нуля — строка убирается совсем, а не остаётся с нулём.
            .Where(l => l.LineId != lineId || newQty > 0)
            .Select(l => l.LineId == lineId ? l with { Quantity = newQty } : l).ToList() };
        // Sync gets the old snapshot and the new quantity, which is 0 when the line was removed.
        SyncQuantityIfTargeting(t, lineId, newQty, meta);
        // Companion lines follow the parent's new quantity or removal.
        ApplyCompanions();
        ScheduleDraftSave();
    }
}

/*
 * Handles combo items in order taking. A host may subscribe to open a configure window when an
 * item is added. The builder gets a block classifier that captures the taking state, clock and
 * Russian sale index once. Finished selections become a new ticket line or replace the picks on an
 * existing one. Picks come from a draft map via PosComboSuggest.Picks, with names resolved from
 * the current menu, and each write schedules a draft save.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    public event Action<CdnMenuItem> ComboAddRequested;

    private bool TryRequestComboAdd(CdnMenuItem item)
    {
        var handler = ComboAddRequested;
        // False with no subscriber, when the item does not ask on add, or when the handler throws,
        // so the caller can fall back to a plain add.
        if (handler == null || !PosComboConfigure.AsksOnAdd(item)) return false;
        try { handler(item); }
        catch (Exception ex) { _o.OnError?.Invoke(ex, "combo add window failed"); return false; }
        return true;
    }

    public CdnMenuItem MenuItem(string itemId) =>
        ScanGatesBuilder.MenuItemOf(T.Categories, itemId);

    /// Block classification for the builder (this gate excludes what the
    /// point of sale could never pick).
    public async Task<Func<string, PosComboBlock?>> ComboBlocksAsync(CancellationToken ct = default)
    {
        var t = T;
        var isRu = RuSaleGate.IsRuMarkingCountry(t.Location?.Country);
        var ru = RuSaleIndex.Empty;
        if (isRu)
        {
            // A failed index load is reported and the empty index is kept; cancellation
            // propagates.
            try { ru = (await _s.Products.InventoryIndexAsync(ct)).Ru; }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _o.OnError?.Invoke(ex, "combo ru index failed"); }
        }
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        // The closure keeps the snapshot t and the time taken here, so later calls judge schedules
        // and stoplist against this moment.
        return id =>
        {
            CdnMenuItem item = ScanGatesBuilder.MenuItemOf(t.Categories, id);
            var allowed = item is not null && !item.Stoplist
                          && item.Status != "hidden" && !t.OffSchedule(item, now);
            var r = isRu ? ru.SkuRuFlags(id, null) : new RuSkuFlags(false, false, false, false);
            return PosComboConfigure.Block(item is not null, allowed, isRu, r.IsAlcohol, r.RequiresMarking);
        };
    }

    public void AddComboLine(CdnMenuItem item, IReadOnlyDictionary<string, string> draft,
                             int quantity = 1)
    {
        var t = T;
        IReadOnlyList<OrderComboSelection> picks =
            PosComboSuggest.Picks(item.ComboSlots, draft, id => MenuItem(id)?.Name);
        // The first line on an empty, untargeted ticket stamps the opening time and resets the
        // scheduled-discount dismissal, manual discount and coupon.
        if (T is { Lines: { Count: 0 }, TargetOrder: null }) SetTaking(x => x with { OpenedAtMs = _time.GetUtcNow().ToUnixTimeMilliseconds(), ScheduledDiscountDismissed = false, ManualDiscount = null, Coupon = null });
        var guest = TicketService.GuestForNewLine(
            t.View.ShowGuestAssign, t.ActiveGuestNo, t.GuestBarCount);
        var course = t.View.Coursing.DefaultCourseFor(CategoryIdOf(item.Id));
        var line = new TicketLine
        {
            LineId = NewLineId(),
            ItemId = item.Id,
            Name = item.Name,
            Quantity = Math.Max(1, quantity),
            ItemPrice = item.Price,
            ComboSelections = picks,
            Course = course,
            Held = HeldForNew(course, T),
            GuestNo = guest,
        };
        _sessionLineIds[line.LineId] = 0;
        // The update delegate appends to the latest state rather than the snapshot and closes any
        // open edit.
        SetTaking(t => t with { Lines = [.. t.Lines, line], Editing = null });
        // After appending, the line is mirrored to a targeted order and companion items are
        // applied before the draft save.
        SyncAppendIfTargeting(line);
        ApplyCompanions();
        ScheduleDraftSave();
    }

    /// False when the line can't be edited or its item is no longer on the
    /// menu — nothing written.
    public bool SetComboSelections(string lineId, IReadOnlyDictionary<string, string> draft)
    {
        var t = T;
        TicketLine line = t.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line == null || !PosComboConfigure.Editable(t, line)) return false;
        CdnMenuItem item = MenuItem(line.ItemId);
        if (item == null) return false;
        IReadOnlyList<OrderComboSelection> picks =
            PosComboSuggest.Picks(item.ComboSlots, draft, id => MenuItem(id)?.Name);
        // Only the matching line gets new picks; the state is written directly from the snapshot
        // t.
        Taking.Value = t with
        {
            Lines = [.. t.Lines.Select(l => l.LineId != lineId ? l
                : l with { ComboSelections = picks })],
        };
        ScheduleDraftSave();
        return true;
    }
}

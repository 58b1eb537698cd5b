/*
 * Handles the ticket being taken at the register: order type, notes, guests, per-line guest and
 * course, closing and discarding, draft resume, remote sync deltas, repeating a line, course
 * firing, kitchen messages, tax-free receipts and appointment visit links. Most mutators read T
 * once, build a new immutable copy with `with`, and store it through Taking.Value or SetTaking.
 * After an edit they usually call ScheduleDraftSave, which debounces a draft write of the state as
 * it stands after the delay. Remote deltas go to the shared order list first and then to the open
 * ticket, but only when that ticket targets the delta's order.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Scan;
using Garvora.Pos.Service.Appointments;
using Garvora.Pos.Taking;
using Garvora.Sync;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    // ── order type ───────────────────────────────────
    public PosOrderTypeSelect SelectOrderType(string choice)
    {
        var t = T;
        // A locked order type refuses every choice before the choice is even parsed.
        if (t.OrderTypeLocked) return PosOrderTypeSelect.Refused;
        var native = PosOrderTypes.NativeCustomChoices(t.Location?.OrderTypes, t.CustomOrderType);
        var parsed = PosOrderTypes.ParseOrderTypeChoice(choice, native);
        if (parsed.Base == "delivery") return PosOrderTypeSelect.Refused;
        var nextCustom = PosOrderTypes.CustomTypeForBase(parsed.Custom, parsed.Base);
        // A ticket counts as pre-order when it has no target order yet or is in draft mode.
        var preOrder = t.TargetOrder == null || t.DraftMode;
        var departingDineIn = parsed.Base != "dine-in" && preOrder && t.Lines.Any(l => l.Held);
        // Noop needs all four conditions: the same base, the same custom type id, no held lines to
        // release, and no delivery data to clear. Re-picking the current type while Delivery is
        // set still goes through and clears it.
        if (t.OrderType == parsed.Base && t.CustomOrderType?.Id == nextCustom?.Id
            && departingDineIn == false && t.Delivery == null)
            return PosOrderTypeSelect.Noop;
        // Switching away from dine-in on a draft or new ticket releases its held lines;
        // lines on a live order that is not in draft mode are left alone.
        IReadOnlyList<TicketLine> lines = departingDineIn
            ? t.Lines.Select(l => l.Held ? l with { Held = false } : l).ToList()
            : t.Lines;
        Taking.Value = t with { OrderType = parsed.Base, CustomOrderType = nextCustom, Lines = lines, Delivery = null };
        ScheduleDraftSave();
        // RecheckCoupon runs after the new state is stored, so it sees the new order type and
        // lines.
        RecheckCoupon();
        return PosOrderTypeSelect.Applied;
    }

    public void SetOrderNotes(string? notes)
    {
        // Notes longer than OrderNotesMax are cut to their first OrderNotesMax characters; null
        // and shorter notes are stored as given.
        SetTaking(t => t with { OrderNotes = notes is { Length: > OrderNotesMax } ? notes[..OrderNotesMax] : notes });
        ScheduleDraftSave();
    }

    // ── guests / tabs ───────────────────────
    public void SetGuests(int? n)
    {
        var t = T;
        var clamped = TicketService.ClampGuests(n);
        // The bar size comes from the clamped count together with both unsent and sent lines.
        var bar = TicketService.GuestBarCount(clamped, [.. t.Lines, .. t.SentLines]);
        // The active guest is kept only while it still fits the bar; otherwise it falls back to 0.
        // For example, with active guest 4 and a bar of 3 it becomes 0.
        Taking.Value = t with { Guests = clamped, ActiveGuestNo = t.ActiveGuestNo <= bar ? t.ActiveGuestNo : 0 };
        ScheduleDraftSave();
    }

    /// <summary>
    /// The guest number is clamped to 0..bar, and a negative bar counts as 0, so without a bar only
    /// guest 0 can be selected.
    /// </summary>
    public void SelectGuest(int guestNo) => SetTaking(t => t with { ActiveGuestNo = Math.Clamp(guestNo, 0, Math.Max(0, t.GuestBarCount)) });

    public void AddGuest()
    {
        var t = T;
        var next = PosTicketBlocks.NextGuest(t.GuestBarCount);
        // Guest numbers above 99 are rejected with no change.
        if (next > 99) return;
        // Guests is raised to at least the new guest number so the bar grows to include it, and
        // that guest becomes active.
        Taking.Value = t with { Guests = TicketService.ClampGuests(Math.Max(t.Guests ?? 0, next)), ActiveGuestNo = next };
        ScheduleDraftSave();
    }

    public bool IsSessionLine(string lineId) => _sessionLineIds.ContainsKey(lineId);

    public void SetTicketTip(PosTicketTip tip) => SetTaking(t => t with { TicketTip = tip });

    public void CycleLineGuest(string lineId)
    {
        var t = T;
        var bar = t.GuestBarCount;
        // Returns when there is no guest bar, or when no non-companion line has this id, which
        // also covers an unknown id.
        if (bar <= 0 || t.Lines.All(l => l.LineId != lineId || l.IsCompanion)) return;
        Taking.Value = t with
        {
            Lines = CompanionLines.FollowGuest(t.Lines.Select(l => l.LineId == lineId
                ? l with { GuestNo = TicketService.NextGuest(l.GuestNo, bar) }
                : l).ToList()),
        };
        ScheduleDraftSave();
    }

    // A new line is held when its course is held for the order type or while a preorder hold is on.
    private static bool HeldForNew(int? course, TakingUi t) => TicketService.HeldFor(course, t.OrderType) || t.PreorderHold;

    public void CycleLineCourse(string lineId)
    {
        var t = T;
        var coursing = t.View.Coursing;
        // Same guard as CycleLineGuest, except that coursing must be enabled instead of a guest
        // bar existing.
        if (!coursing.Enabled || t.Lines.All(l => l.LineId != lineId || l.IsCompanion)) return;
        Taking.Value = t with {
            Lines = t.Lines.Select(l => { if (l.LineId != lineId) return l; var n = TicketService.NextCourse(l.Course, coursing.CourseCount); return l with { Course = n, Held = HeldForNew(n, t) }; }).ToList(),
        };
        ScheduleDraftSave();
    }

    private string? CategoryIdOf(string itemId)
    {
        var cat = T.Categories.FirstOrDefault(c => c.Items.Any(i => i.Id == itemId)); var id = cat?.Id;
        // The UncategorizedId category is treated like having no category and yields null.
        return id is null or UncategorizedId ? null : id;
    }

    // ── close / draft ──────────────────────────────
    public void CloseTaking()
    {
        // The order of steps matters. The snapshot is taken before the state is reset, so the
        // draft keeps the closed ticket. The pending debounced save is cancelled so it cannot
        // later save the empty state.
        NextTakingSession();
        var snapshot = T;
        _voidMetas.Clear();
        _sessionLineIds.Clear();
        _s.TicketSync?.Stop();
        CancelJob(ref _draftSave);
        Taking.Value = new TakingUi();
        if (_s.Drafts != null) Launch(ct => SaveTicketDraftAsync(snapshot, ct));
    }

    public void DiscardTicket()
    {
        // Unsent edits are rolled back to the sent values. The order type and custom type are
        // restored only when a sent order type exists. CloseTaking then saves a draft of this
        // rolled-back state.
        SetTaking(t => t with { Lines = [], OrderNotes = t.SentNotes, Guests = t.SentGuests, UnsentCount = 0, TabName = t.SentTabName, TicketTip = PosTicketTip.None, OrderType = t.SentOrderType ?? t.OrderType, CustomOrderType = t.SentOrderType != null ? t.SentCustomOrderType : t.CustomOrderType });
        CloseTaking();
    }

    private void ScheduleDraftSave()
    {
        if (_s.Drafts == null) return;
        var job = StartJob(ref _draftSave);
        // Each call starts a new job in the _draftSave slot. T is read only after
        // DraftSaveDebounce has passed, so the save carries the latest state rather than the state
        // at scheduling time.
        LaunchJob(job, async ct => { await Delay(DraftSaveDebounce, ct); await SaveTicketDraftAsync(T, ct); });
    }

    public Task CheckPendingDraftAsync()
    {
        var store = _s.Drafts;
        // With no draft store, or while orders are still loading, nothing is checked and a
        // completed task is returned.
        if (store == null || _orders.Orders.Loading) return Task.CompletedTask;
        var task = Run(async ct =>
        {
            var owner = await _s.OwnerId(ct);
            if (owner == null) return;
            TicketDraft? draft;
            try { draft = await store.LatestAsync(owner, ct); }
            catch (Exception ex) when (!(ex is OperationCanceledException)) { draft = null; }
            // Only drafts that pass TicketDrafts.ShouldOffer are offered; anything else clears the
            // pending offer.
            PendingDraft.Value = draft is not null && TicketDrafts.ShouldOffer(draft) ? draft : null;
        }, _lifeToken);
        Track(task);
        return task;
    }

    public void ResumeDraft()
    {
        if (PendingDraft.Value is not { } draft) return;
        var targetId = draft.TargetOrderId;
        // The draft's target is matched case-insensitively in the loaded order list. If it is
        // found, items are added to that order; otherwise a new order starts with the draft's
        // table code and location.
        var target = targetId == null ? null : _orders.Orders.Orders.FirstOrDefault(o => string.Equals(o.OrderId, targetId, StringComparison.OrdinalIgnoreCase));
        if (target != null) StartAddItems(target);
        else StartNewOrder(_codeCache.FirstOrDefault(c => c.Id == draft.TableId), draft.LocationId);
        var t = T;
        // If starting the order left the ticket inactive or in error, PendingDraft is kept so the
        // draft can be offered again.
        if (!t.Active || t.Error != null) return;
        // The draft's lines replace the current lines after localizing. Notes and guests fall back
        // to the current values when the draft has none.
        Taking.Value = t with { Lines = LocalizedLines(draft.Lines), OrderNotes = draft.OrderNotes ?? t.OrderNotes, Guests = draft.Guests ?? t.Guests };
        foreach (var l in draft.Lines) _sessionLineIds[l.LineId] = 0;
        PendingDraft.Value = null;
    }

    public void DiscardDraft()
    {
        if (PendingDraft.Value is not { } draft) return;
        // The offer is cleared at once, and the stored draft for that owner and location is
        // cleared in the background.
        PendingDraft.Value = null;
        if (_s.Drafts is { } store) Launch(ct => store.ClearAsync(draft.OwnerId, draft.LocationId, ct));
    }

    private void OnRemoteTicketDelta(TicketSyncDelta delta)
    {
        // Delta types not listed here are ignored.
        switch (delta.DeltaType)
        {
            case "appendItem":
                OrderItem? item;
                // A payload that fails to deserialize, or deserializes to null, is dropped without
                // effect.
                try { item = JsonSerializer.Deserialize<OrderItem>(delta.Payload, GarvoraJson.Options); }
                catch (Exception) { item = null; }
                if (item == null) return;
                _orders.ApplyRemoteAppend(delta.OrderId, item);
                UpsertTakingLine(delta.OrderId, item);
                break;
            case "removeItem":
                // Deltas missing a string lineId (or workflowStatus, or a numeric quantity) are
                // ignored.
                if (StrOf(delta.Payload, "lineId") is not { } removed) break;
                RemoveTakingLine(delta.OrderId, removed);
                break;
            case "changeItemStatus":
                if (StrOf(delta.Payload, "lineId") is not { } sl || StrOf(delta.Payload, "workflowStatus") is not { } wf) break;
                _orders.ApplyRemoteStatusChange(delta.OrderId, sl, wf);
                UpdateSentLineStatus(delta.OrderId, sl, wf);
                break;
            case "changeItemQuantity":
                if (StrOf(delta.Payload, "lineId") is not { } ql) break;
                if (delta.Payload["quantity"] is not JsonValue jv || !jv.TryGetValue<double>(out var qty)) break;
                UpsertTakingQuantity(delta.OrderId, ql, qty!);
                break;
        }
    }

    /// <summary>
    /// Returns null when the key is missing, the node is not a value, or the value is not a string.
    /// </summary>
    private static string? StrOf(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Ids are compared case-insensitively; a ticket with no target order never matches a delta.
    /// </summary>
    private bool Targets(TakingUi t, string orderId) => string.Equals(t.TargetOrder?.OrderId, orderId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An incoming item is skipped when this ticket is not the target or its line id is already
    /// among unsent or sent lines.
    /// </summary>
    private void UpsertTakingLine(string orderId, OrderItem item) =>
        SetTaking(t => !Targets(t, orderId) || t.Lines.Concat(t.SentLines).Any(l => l.LineId == item.LineId)
            ? t
            : t with { Lines = [.. t.Lines, RemoteLine(item)] });

    private TicketLine RemoteLine(OrderItem item)
    {
        var line = TicketLineMapping.ToTicketLine(item);
        // Names are localized only when _menuNames is set; otherwise the mapped line is used as
        // is.
        return _menuNames is { } now ? PosLineNames.Localize(line, now, _prevMenuNames, _orders.Orders.MenuNames, _o.Locale) : line;
    }

    private void RemoveTakingLine(string orderId, string lineId) =>
        SetTaking(t => !Targets(t, orderId) || t.Lines.All(l => l.LineId != lineId) ? t : t with { Lines = [.. t.Lines.Where(l => l.LineId != lineId)] });

    private void UpsertTakingQuantity(string orderId, string lineId, double qty) =>
        SetTaking(t => !Targets(t, orderId) ? t : t with { Lines = [.. t.Lines.Select(l => l.LineId == lineId ? l with { Quantity = qty } : l)] });

    private void UpdateSentLineStatus(string orderId, string lineId, string status) =>
        SetTaking(t => !Targets(t, orderId) ? t : t with { SentLines = [.. t.SentLines.Select(l => l.LineId == lineId ? l with { WorkflowStatus = status } : l)] });

    // ── tax-free receipts ────────────────
    /// <summary>The location's tax-free receipt history; empty when the receipts history cannot be opened.</summary>
    public async Task<IReadOnlyList<Pos.Money.TaxFree.TaxFreeReceipt>> TaxFreeReceiptsAsync(string locationId, CancellationToken ct = default)
    {
        // The history handle is disposed when the method returns, after the receipts have been
        // read.
        using var history = await _receipts.OpenHistoryAsync(locationId, ct).ConfigureAwait(false);
        return history is { } hist
            ? Pos.Money.TaxFree.PosTaxFreeReceipts.Read(hist.Db, locationId)
            : Array.Empty<Pos.Money.TaxFree.TaxFreeReceipt>();
    }

    /// <summary>A tax-free client bound to this host's signed POST.</summary>
    public Pos.Money.TaxFree.PosTaxFreeClient TaxFreeClient => new(_s.Post);

    // ── repeat line ─────────────────
    /// <summary>Repeat the chosen order line in the open ticket. A mergeable line is added again as a
    /// plain add-one; any other line is cloned with a new line id and a recomputed hold. Returns the
    /// blocked reason, or null when the line was repeated or a submit is in progress.</summary>
    public PosRepeatBlock? RepeatLine(string? preferLineId = null)
    {
        var t = T;
        if (t.Submitting) return null;
        var pick = PosRepeatLine.State(t.Lines, preferLineId);
        if (pick.Line is not { } src) return pick.Blocked;
        var menuItem = ScanGatesBuilder.MenuItemOf(t.Categories, src.ItemId);
        // The source item must still exist on the menu, not be on the stoplist, not be hidden and
        // be within its schedule; otherwise the result is NotFound.
        if (menuItem is null || menuItem.Stoplist || menuItem.Status == "hidden" || t.OffSchedule(menuItem))
            return PosRepeatBlock.NotFound;
        if (PosRepeatLine.Mergeable(src))
        {
            // A mergeable line is re-added as one plain unit with no variants or options, so any
            // merging with the existing line happens inside AddLine.
            AddLine(menuItem, EmptyVariants, [], 1, false, null, false, null, null, null, null);
            return null;
        }
        // The clone gets a fresh id and a hold worked out from its own course. It is registered as
        // a session line, appended, synced to the target order when there is one, run through
        // companion rules and queued for a draft save.
        var line = PosRepeatLine.Clone(src, NewLineId(), HeldForNew(src.Course, t));
        _sessionLineIds[line.LineId] = 0;
        SetTaking(x => x with { Lines = [.. x.Lines, line] });
        SyncAppendIfTargeting(line);
        ApplyCompanions();
        ScheduleDraftSave();
        return null;
    }

    // ── course firing ──
    /// <summary>Mark the given lines as fired on the local ticket.</summary>
    public void MarkLinesFired(IReadOnlyCollection<string> lineIds)
    {
        if (lineIds.Count == 0) return;
        // Ids are matched ordinally; matching lines are released by setting Held to false.
        var ids = lineIds.ToHashSet(StringComparer.Ordinal);
        SetTaking(x => x with { Lines = [.. x.Lines.Select(l => ids.Contains(l.LineId) ? l with { Held = false } : l)] });
    }

    /// <summary>Fire the next course on the open order and, on success, mark the local lines fired so
    /// the view shows it without a refetch. The course number is not sent.</summary>
    public async Task<SignalResult?> FireCourseAsync(PosNextCourse next, CancellationToken ct = default)
    {
        var target = T.TargetOrder;
        // Without an open target order, or with no line ids, it returns null and sends nothing.
        if (target == null || next.LineIds.Count == 0) return null;
        var r = await _orders.Actions.FireCourseAsync(_orders.OrderFolder(target.LocationId), target.OrderId, next.LineIds, ct);
        // Local lines are marked fired only after the server reports success, so a failure leaves
        // them held.
        if (r.Success) MarkLinesFired(next.LineIds);
        return r;
    }

    // ── kitchen messages ────────
    /// <summary>Send a kitchen message on the open order. Allowed when
    /// <see cref="PosKitchenMsgs.Available"/> holds and the order is saved; returns the stored message, or
    /// null when the guard fails, the text is empty or the update answers an error.</summary>
    public async Task<PosKitchenMsg?> SendKitchenMsgAsync(string text, CancellationToken ct = default)
    {
        var t = T;
        if (!PosKitchenMsgs.Available(t) || t.TargetOrder is not { } target) return null;
        var clean = PosKitchenMsgs.Normalize(text);
        // Text that normalizes to empty returns null before any request is made.
        if (clean.Length == 0) return null;
        // The id and timestamp are generated once and used for both the sent operation and the
        // returned message, so the local copy matches the stored one.
        var actor = Actor(); var id = PosKitchenMsgs.NewId(); var at = NowIso();
        var op = PosKitchenMsgs.SendOp(id, clean, at, actor?.Sub, actor?.Name);
        var r = await _orders.Actions.UpdateOrderFieldsAsync(_orders.OrderFolder(target.LocationId), target.OrderId, PosKitchenMsgs.Signal(op), ct);
        // A blank actor name is returned as a null name.
        return r.Success ? new PosKitchenMsg(id, clean, at, string.IsNullOrWhiteSpace(actor?.Name) ? null : actor.Value.Name) : null;
    }

    /// <summary>The open order's kitchen messages (empty when no order is open or the read fails).</summary>
    public async Task<IReadOnlyList<PosKitchenMsg>> KitchenMsgsAsync(CancellationToken ct = default)
    {
        var target = T.TargetOrder;
        if (target == null) return Array.Empty<PosKitchenMsg>();
        // Messages are read from the "kitchenMsgs" field of the freshly fetched order.
        try { return PosKitchenMsgs.Of((await _orders.FetchOrderCanonAsync(_orders.OrderFolder(target.LocationId), target.OrderId, ct))["kitchenMsgs"]); }
        catch (Exception ex) when (!(ex is OperationCanceledException)) { return Array.Empty<PosKitchenMsg>(); }
    }

    // ── service mode ──────
    public Task<InventoryIndex> CatalogIndexAsync(CancellationToken ct = default)
        => _s.Products.InventoryIndexAsync(ct);

    /// <summary>The open appointment visit, or null.</summary>
    public PreorderContext? AppointmentVisit
    {
        get
        {
            var pre = T.Preorder;
            // A preorder counts as an appointment visit only when its reservation is not Eligible
            // under ReservationPreorder.
            return pre != null && !ReservationPreorder.Eligible(pre.Reservation) ? pre : null;
        }
    }

    /// <summary>The booking page for the open visit; null without an open visit.</summary>
    public async Task<string?> BookVisitUrlAsync(string adminBase, string locale, CancellationToken ct = default)
    {
        if (AppointmentVisit is not { } v) return null;
        return PosAppointmentCheckout.BookVisitUrl(adminBase, locale, v.Reservation.Id, await LocParamAsync(v.LocationId, ct));
    }

    /// <summary>The hosted web checkout page for a visit.</summary>
    public async Task<string> VisitWebCheckoutUrlAsync(string rsvId, string locationId, string adminBase, string locale, CancellationToken ct = default)
        => PosAppointmentCheckout.WebCheckoutUrl(adminBase, locale, rsvId, await LocParamAsync(locationId, ct));

    private async Task<string?> LocParamAsync(string locationId, CancellationToken ct)
    {
        string? pin = null;
        // A failed owner lookup, other than a cancellation, leaves the pin null, and LocParam is
        // called with null.
        try { pin = await _s.OwnerId(ct); } catch (Exception ex) when (!(ex is OperationCanceledException)) { }
        return PosCabinetLink.LocParam(pin, locationId);
    }

    private async Task<(OrderFile? Full, OrderSummary? InList)> VisitOrderAsync(string folder, string id, CancellationToken ct)
    {
        var inList = _orders.Orders.Orders.FirstOrDefault(x => string.Equals(x.OrderId, id, StringComparison.OrdinalIgnoreCase));
        OrderFile? full;
        // The list entry and the full details are looked up independently, so a failed fetch still
        // returns the list entry with a null Full.
        try { full = await _orders.FetchOrderDetailsAsync(folder, id, ct); }
        catch (Exception ex) when (!(ex is OperationCanceledException)) { full = null; }
        return (full, inList);
    }
}

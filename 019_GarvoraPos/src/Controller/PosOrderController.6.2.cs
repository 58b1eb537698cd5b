using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Orders.Orders;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Orders.RuSale;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>Tap the line's combo advisory: expand the next combo from the
    /// latest full one and consume the single lines the ticket pattern bought
    /// it with, exactly like a full combo click (no revert line).</summary>
    public void ApplyComboSuggestion(string signature)
    {
        TakingUi t = T;
        Garvora.Pos.Taking.PosComboSuggest.Suggestion? s =
            Garvora.Pos.Taking.PosComboSuggest.ForTicket(t, _time.GetUtcNow().ToUnixTimeMilliseconds());
        // The advisory is recomputed and its signature compared, so a tap on a stale advisory
        // whose ticket has since changed does nothing.
        if (s == null || s.Signature != signature) return;
        // A fresh snapshot: the advisory came from one (the ticket image is
        // recomputed on every render it lives in).
        t = T;
        var combo = ScanGatesBuilder.MenuItemOf(t.Categories, s.ComboItemId);
        if (combo == null) return;
        var picks = Garvora.Pos.Taking.PosComboSuggest.Picks(combo.ComboSlots, s.Draft,
            kitchenName: id => ScanGatesBuilder.MenuItemOf(t.Categories, id)?.Name ?? id);
        // A combo whose slots yield no picks adds nothing, and no single line is consumed.
        if (picks.Count == 0) return;
        // The consumed singles are removed one at a time through the quantity path, and each
        // removal renders. The combo is built only after all of them have settled.
        foreach (var c in s.ConsumeLines) ApplyLineQty(c.LineId, -c.Quantity);
        // The snapshot must be re-read here; the one from before the consume loop would write back
        // the removed lines.
        t = T; // the consume renders are done; write from the settled base
        int? course = t.View.Coursing.DefaultCourseFor(CategoryIdOf(combo.Id));
        var line = new TicketLine
        {
            LineId = NewLineId(), ItemId = combo.Id, Name = combo.Name,
            Quantity = 1, ItemPrice = combo.Price, ComboSelections = picks,
            Course = course, Held = HeldForNew(course, t),
            GuestNo = TicketService.GuestForNewLine(t.View.ShowGuestAssign, t.ActiveGuestNo,
                t.GuestBarCount),
        };
        // Registering the id marks the line as created in this session, which is what lets it join
        // the merge on sync.
        _sessionLineIds[line.LineId] = 0;
        SetTaking(t2 => t2 with { Lines = t2.Lines.AddLine(line) });
        // Merge before companions: a pack is not a Lines row (its parent is).
        SyncAppendIfTargeting(line);
        ApplyCompanions();
        ScheduleDraftSave();
    }

    /// <summary>Dismiss the line's combo advisory for the session. Nothing is
    /// persisted.</summary>
    public void DismissComboSuggestion(string signature) =>
        SetTaking(t => t with
        {
            ComboSuggestDismissed = new HashSet<string>(t.ComboSuggestDismissed, StringComparer.Ordinal)
            {
                signature,
            },
        });

    /// <summary>Remove a line from the ticket. A companion line is derived
    /// from its parent and is not removed on its own. A sent line is a void:
    /// the gate runs (<c>WithSentVoid</c>) before the line goes
    /// (<c>docs/features-f5.md</c> § Guards).</summary>
    public void RemoveLine(string lineId)
    {
        var line = T.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line == null) return;
        if (line.IsCompanion) return; // derived from its parent, which goes
        WithSentVoid(line, meta =>
            SetTaking(t => t with { Lines = t.Lines.RemoveLine(lineId) }));
    }

    /// <summary>Run one change past the live-send void rules
    /// (<c>docs/features-f5.md</c> § Guards). A line outside a sent order's
    /// in-work set runs with <c>null</c>. A meta remembered for the line is
    /// reused without asking again; when there is no gate, or neither the
    /// policy nor the PIN asks, an empty meta is remembered and applied; else
    /// the gate asks and the decided meta is remembered for the session.</summary>
    private void WithSentVoid(TicketLine line, Action<VoidMeta?> apply)
    {
        var t = T;
        var target = t.TargetOrder;
        // Lines of an unsent ticket, a ticket in draft mode, or a line outside the in-work set are
        // plain edits. They run with a null meta and nothing is remembered.
        if (target == null || t.Location is not { } loc || t.DraftMode
            || !VoidAfterSend.LineInWork(line))
        {
            apply(null);
            return;
        }
        // The remembered decision is keyed by order and line together, so the same line id on
        // another order is asked about afresh. One approval covers every later change to this line
        // until CloseTaking clears the map.
        string key = target.OrderId + "|" + line.LineId;
        if (_voidMetas.TryGetValue(key, out var remembered))
        {
            apply(remembered);
            return;
        }
        var policy = VoidPolicyOf(loc.Id);
        bool needPin = VoidAfterSend.NeedsPin(policy, VoidPermissions());
        var gate = VoidGate;
        // With no gate wired, or when neither approval nor PIN is required, an empty meta stands
        // in for the decision. It is remembered so the policy is not re-read on the next change to
        // this line.
        if (gate == null || (!policy.Asks && !needPin))
        {
            var wide = new VoidMeta(null, null, null);
            _voidMetas[key] = wide;
            apply(wide);
            return;
        }
        // Approver null means no manager is being asked for.
        Launch(async ct =>
        {
            try
            {
                var meta = await gate(new VoidAsk(line.Name, line.RefundHoldsOf(),
                    policy.Asks
                        ? new VoidApprover(_s.ShiftOwner, VoidNeedsApproval.Needs(policy))
                        : null));
                // The decision is stored before it is applied, so a change that re-enters
                // WithSentVoid for the same line reuses it instead of prompting twice.
                _voidMetas[key] = meta;
                apply(meta);
            }
            catch (OperationCanceledException) { return; } // prompt abandoned
        });
    }

    /// <summary>Record one ``item_void_after_send`` risk event for a real
    /// change on an in-work line. Without a target order or a venue, or when
    /// the change makes no event, nothing is recorded.</summary>
    private void RecordSentVoid(TakingUi t, TicketLine line, double fromQty, double toQty,
        VoidMeta? meta)
    {
        if (t.TargetOrder is not { } o || t.Location is not { } loc) return;
        if (VoidAfterSend.Event(line, fromQty, toQty, meta) is not { } ev) return;
        RecordRisk("item_void_after_send", loc.Id, ev.Amount, ev.Detail,
            orderId: o.OrderId,
            orderNumber: o.OrderNumber > 0
                ? o.OrderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null,
            approval: ev.Approval,
            reason: meta.Reason);
    }

    /// <summary>Post a risk-journal entry, stamped with the station and the
    /// acting PIN holder (<c>docs/features-f9.md</c> § Справочник причин,
    /// § Журнал рисковых событий). Fire-and-forget. Over an active ticket the
    /// entry carries the order's identity.</summary>
    public void RecordRisk(string type, string locationId, double amount = 0,
        string? detail = null, string? orderId = null, string? orderNumber = null,
        string? receiptId = null, ReceiptApproval? approval = null,
        double tipAmount = 0, string? reason = null)
    {
        // A risk event without a venue is dropped, not posted.
        if (string.IsNullOrWhiteSpace(locationId)) return;
        var actor = Actor();
        // The free-text reason is kept as given; its code comes from the chip
        // labels and the owner's return reasons.
        string r = reason?.Trim() ?? "";
        // An empty or whitespace-only reason gets no code, and both fields are then sent as null
        // rather than as empty strings.
        string code = r.Length == 0 ? ""
            : Garvora.Pos.Money.PosVoidReasonCode.Code(r, Garvora.Pos.Money.PosVoidReasonCode.ChipLabels(_o.Text),
                Garvora.Pos.Money.PosVoidReasonCode.OwnerReasons(OwnerReturnReasons(locationId)));
        var input = new Garvora.Pos.Money.RiskEventInput(
            type,
            locationId,
            actor is (var sub, var name, var pin) ? new Garvora.Pos.Money.RiskEventCashier(sub, name, pin) : null,
            amount,
            tipAmount,
            CurrencyFor(locationId),
            detail,
            orderId,
            orderNumber,
            receiptId,
            approval?.BySub,
            approval?.ByName,
            Garvora.Orders.Pay.PosRegister.Of(_s.StationId, _s.StationName),
            r.Length > 0 ? r : null,
            code.Length > 0 ? code : null);
        Launch(async ct => await _risk.RecordAsync(input, ct));
    }

    private IReadOnlyList<Garvora.Pos.Money.ReturnReasonDef> OwnerReturnReasons(string locationId)
    {
        try
        {
            // A failing reason lookup degrades to an empty list, so code matching falls back to
            // the chip labels and the event is still recorded.
            return _s.ReturnReasonsOf?.Invoke(locationId) ?? [];
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return []; }
    }

    /// <summary>The sent lines that count as the round just rung.</summary>
    private static IReadOnlyList<TicketLine> SentLinesOf(TakingUi t) =>
        t.TargetOrder != null
            ? (t.DraftMode ? t.SentLines : t.Lines)
            : [];

    /// <summary>The current repeat-round state (U11) for the Repeat menu. A
    /// line is refused when its item is missing from the menu, stop-listed,
    /// off schedule, or alcohol on a Russian venue; when the alcohol check
    /// cannot be read, every sent line is refused.</summary>
    public async Task<PosRepeatRound.RoundState> RepeatRoundStateAsync(
        CancellationToken ct = default)
    {
        var t = T;
        var sent = SentLinesOf(t);
        var alcohol = new HashSet<string>();
        if (t.TargetOrder is { } target && t.Location is { } loc
            && RuSaleGate.IsRuMarkingCountry(loc.Country))
        {
            try
            {
                var inv = (await _s.Products.InventoryIndexAsync(ct)).Ru;
                foreach (var line in AlcoholRemoteSale.RefusedLines(
                             PosRepeatRound.LastRoundLines(sent)
                                 .Select(l => new RuSaleLine(l.ItemId, l.VariantId, l.Name)),
                             inv, exempt: true, AlcoholRemoteSale.Of(target)))
                    alcohol.Add(line.ItemId);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                // When the inventory read fails, every sent item id is marked as alcohol. The
                // whole round is then refused rather than risking a restricted item.
                foreach (var l in sent) alcohol.Add(l.ItemId);
            }
        }
        // A line is refused when its item is no longer on the menu, is stop-listed, is off
        // schedule, or is in the alcohol set.
        return PosRepeatRound.State(sent, l => ScanGatesBuilder.MenuItemOf(t.Categories, l.ItemId) is not { } d
            || d.Stoplist || t.OffSchedule(d, null) || alcohol.Contains(l.ItemId));
    }

    /// <summary>Apply the planned repeat round (U11): fresh-id copies, held
    /// under a preorder hold, added in one ticket change. Returns the number
    /// of lines added.</summary>
    public int ApplyRepeatRound(PosRepeatRound.Plan plan)
    {
        var t = T;
        // An inactive ticket or an empty plan adds nothing and returns 0.
        if (!t.Active || plan.Copy.Count == 0) return 0;
        bool hold = t.PreorderHold;
        var copies = plan.Copy
            .Select(l => PosRepeatRound.Copy(l, NewLineId(),
                ScanGatesBuilder.MenuItemOf(t.Categories, l.ItemId)?.Price))
            .Select(c => hold && !c.Held ? c with { Held = true } : c)
            .ToList();
        foreach (var c in copies) _sessionLineIds[c.LineId] = 0;
        SetTaking(t2 => t2 with
        {
            Lines = t2.Lines.AddLines(copies),
            Editing = null,
        });
        // Each copy is merged before ApplyCompanions runs, in the same order a combo uses.
        foreach (var c in copies) SyncAppendIfTargeting(c); // before companions (same as combos)
        ApplyCompanions();
        ScheduleDraftSave();
        return copies.Count;
    }

    /// <summary>Undo a line removal: re-add the line at its index. The
    /// original id rejoins the merge. Idempotent on a line already
    /// present.</summary>
    public void RestoreLine(TicketLine line, int index)
    {
        var t = T;
        // A line already present makes this a no-op, so a repeated undo does not duplicate it.
        if (t.Lines.Any(l => l.LineId == line.LineId)) return;
        var ls = t.Lines.ToList();
        // The index is clamped because the ticket may have shrunk since the removal. For example,
        // an index of 5 on a 3-line ticket appends at position 3.
        ls.Insert(Math.Clamp(index, 0, ls.Count), line);
        this.Taking.Value = t with { Lines = ls };
        SyncAppendIfTargeting(line); // before companions (a restored combo re-merges here)
        ApplyCompanions();
        ScheduleDraftSave();
    }

    /// <summary>Set one line's note, clamped to the 140-char contract field.</summary>
    public void SetLineNote(string lineId, string? note)
    {
        var t = T;
        string? trimmed = note?.Trim();
        string? clean = trimmed == null ? null
            : trimmed.Length > LineNoteMax ? trimmed[..LineNoteMax] : trimmed;
        // A note that is empty after trimming is stored as null. Trimming happens before the
        // length cut, so leading spaces do not count toward LineNoteMax.
        if (clean is { Length: 0 }) clean = null;
        if (t.Lines.All(l => l.LineId != lineId)) return;
        this.Taking.Value = t with
        {
            Lines = t.Lines
                .Select(l => l.LineId == lineId ? l with { Note = clean } : l)
                .ToList(),
        };
        ScheduleDraftSave();
    }

    /// <summary>Free-text client name for the open tab, clamped to
    /// <see cref="TabNameMax"/>.</summary>
    public void SetTabName(string? name) => SetTaking(t => t with
    {
        TabName = string.IsNullOrEmpty(name) ? null
            : name.Length > TabNameMax ? name[..TabNameMax] : name,
    });

    /// <summary>Set the order type from a menu choice, unless the type is
    /// locked; delivery is not chosen here.</summary>
    public void SetOrderType(string choice)
    {
        var t = T;
        if (t.OrderTypeLocked) return;
        var customs = PosOrderTypes.NativeCustomChoices(t.Location?.OrderTypes, t.CustomOrderType);
        var parsed = PosOrderTypes.ParseOrderTypeChoice(choice, customs);
        // Delivery choices are ignored here, and the current type is left unchanged.
        if (parsed.Base == "delivery") return;
        var custom = PosOrderTypes.CustomTypeForBase(parsed.Custom, parsed.Base);
        bool unsent = t.TargetOrder == null || t.DraftMode;
        // Leaving dine-in on an unsent ticket releases its held lines.
        IReadOnlyList<TicketLine> lines = parsed.Base != "dine-in" && unsent && t.Lines.Any(l => l.Held)
            ? t.Lines.Select(l => l.Held ? l with { Held = false } : l).ToList()
            : t.Lines;
        this.Taking.Value = t with
        {
            OrderType = parsed.Base,
            CustomOrderType = custom,
            Lines = lines,
        };
        ScheduleDraftSave();
    }

    /// <summary>Set the order notes, clamped to <see cref="OrderNotesMax"/>.</summary>
    public void SetOrderNotes(string? notes)
    {
        SetTaking(t => t with
        {
            OrderNotes = notes != null && notes.Length > OrderNotesMax
                ? notes[..OrderNotesMax]
                : notes,
        });
        ScheduleDraftSave();
    }

    /// <summary>Set the seat count (null clears).</summary>
    public void SetGuests(int? n)
    {
        var t = T;
        var g = TicketService.ClampGuests(n);
        // The active seat survives while the strip still shows it, else it
        // falls back to seat 0. Both sent and unsent lines feed the count.
        int bar = TicketService.GuestBarCount(
            g, [.. t.Lines, .. t.SentLines]);
        this.Taking.Value = t with
        {
            Guests = g,
            ActiveGuestNo = t.ActiveGuestNo <= bar ? t.ActiveGuestNo : 0,
        };
        ScheduleDraftSave();
    }

    /// <summary>Set the guest strip's active seat; 0 is the untagged seat. A
    /// pure UI move, no ticket change.</summary>
    public void SelectGuest(int guestNo)
    {
        SetTaking(t => t with
        {
            ActiveGuestNo = Math.Clamp(guestNo, 0, Math.Max(0, t.GuestBarCount)),
        });
    }

    /// <summary>Cycle one line's seat tag (0..bar); its companions follow the
    /// new seat.</summary>
    public void CycleLineGuest(string lineId)
    {
        var t = T;
        int bar = t.GuestBarCount;
        // Without seats there is nothing to cycle. Companion lines and unknown ids are ignored,
        // because companions follow their parent through FollowGuest.
        if (bar <= 0 || t.Lines.All(l => l.LineId != lineId || l.IsCompanion)) return;
        this.Taking.Value = t with
        {
            Lines = CompanionLines.FollowGuest(t.Lines
                .Select(l => l.LineId != lineId ? l
                    : l with { GuestNo = TicketService.NextGuest(l.GuestNo, bar) })
                .ToList()),
        };
        ScheduleDraftSave();
    }

    /// <summary>A new line is held when its course calls for it under the
    /// order type (<c>TicketService.HeldFor</c>), or under a preorder
    /// hold.</summary>
    private static bool HeldForNew(int? course, TakingUi t) =>
        TicketService.HeldFor(course, t.OrderType) || t.PreorderHold;

    /// <summary>Cycle one line's course tag (1..course_count) when coursing is
    /// on; the line's hold follows its new course
    /// (<c>docs/features-f4.md</c> § Курсы).</summary>
    public void CycleLineCourse(string lineId)
    {
        var t = T;
        var coursing = t.View.Coursing;
        if (!coursing.Enabled || t.Lines.All(l => l.LineId != lineId || l.IsCompanion)) return;
        this.Taking.Value = t with
        {
            Lines = t.Lines.Select(l => l.LineId != lineId ? l
                : TicketService.NextCourse(l.Course, coursing.CourseCount) is var c
                    ? l with { Course = c, Held = HeldForNew(c, t) }
                    : l).ToList(),
        };
        ScheduleDraftSave();
    }

    /// <summary>The menu category a line's item belongs to, for the new
    /// line's coursing default; the uncategorized bucket counts as none.</summary>
    private string? CategoryIdOf(string itemId)
    {
        string? c = T.Categories
            .FirstOrDefault(c => c.Items.Any(i => i.Id == itemId))?.Id;
        // The uncategorized bucket is treated like a missing category, so the line gets no
        // coursing default.
        return c is null or UncategorizedId ? null : c;
    }

    /// <summary>Tear down the menu surface: forget this session's void
    /// decisions and line ids, stop the ticket sync, cancel a pending draft
    /// save and persist the closed ticket's draft state once more.</summary>
    public void CloseTaking()
    {
        // The snapshot is taken before the ticket is reset, so the final draft write still sees
        // the lines that were open.
        var snapshot = T;
        _voidMetas.Clear();
        _sessionLineIds.Clear();
        _s.TicketSync?.Stop();
        // The pending debounced save is cancelled so it cannot write the reset, empty ticket after
        // the final persist.
        CancelJob(ref _draftSave);
        this.Taking.Value = new TakingUi();
        if (_s.Drafts != null)
            Launch(ct => PersistDraftAsync(snapshot, ct));
    }

    /// <summary>Drop the unsent changes back to the sent state, then close
    /// the ticket.</summary>
    public void DiscardTicket()
    {
        // Lines are emptied and the header fields return to their sent values. CloseTaking then
        // persists this reverted state, which ShouldSave can turn into a clear.
        SetTaking(t => t with
        {
            Lines = [],
            OrderNotes = t.SentNotes,
            Guests = t.SentGuests,
            UnsentCount = 0,
            TabName = t.SentTabName,
            OrderType = t.SentOrderType ?? t.OrderType,
            CustomOrderType = t.SentOrderType != null ? t.SentCustomOrderType : t.CustomOrderType,
        });
        CloseTaking();
    }

    /// <summary>Arm the local editor draft: ~1 s of silence, then the draft
    /// write. A newer edit restarts the debounce.</summary>
    private void ScheduleDraftSave()
    {
        if (_s.Drafts == null) return;
        var ct = StartJob(ref _draftSave);
        LaunchJob(ct, async ct =>
        {
            await Delay(DraftSaveDebounce, ct);
            // The ticket is re-read after the delay, so the save writes the latest state rather
            // than the one captured when the save was scheduled.
            await PersistDraftAsync(T, ct);
        });
    }

    /// <summary>Save the editable ticket, or clear it once nothing is worth
    /// saving. Sent lines are never written back here.</summary>
    private async Task PersistDraftAsync(TakingUi t, CancellationToken ct)
    {
        if (_s.Drafts is not { } store) return;
        string? owner;
        try { owner = await _s.OwnerId(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return; }
        // Without an owner or a venue, there is no key to store the draft under, so nothing is
        // saved or cleared.
        if (owner == null || t.Location is not { } loc) return;
        // A starting or recovering order, or an open editor other than the
        // draft's own, is mid-flight / browsing — never a draft's predecessor.
        if (t.Sending || t.Confirming || t.TargetOrder != null || t.Editing != null)
            return;
        string tableId = t.SeatedTableId ?? TicketDrafts.NoTable;
        var snap = t.Lines.Select(TicketEntryOf).ToList();
        try
        {
            // A ticket with nothing worth keeping clears the stored draft, so an emptied ticket is
            // not offered again later.
            if (!TicketDrafts.ShouldSave(snap, t.OrderNotes, t.Guests, t.TabName, t.OrderType,
                    t.CustomOrderType))
            {
                await store.ClearAsync(owner, loc.Id, ct);
                return;
            }
            await store.SaveAsync(new TicketDraft(
                OwnerId: owner,
                LocationId: loc.Id,
                TableId: tableId,
                Lines: t.Lines,
                OrderNotes: t.OrderNotes,
                Guests: t.Guests,
                TabName: t.TabName,
                OrderType: t.OrderType,
                CustomOrderType: t.CustomOrderType,
                TargetOrderId: null,
                Rev: 0,
                UpdatedAt: 0), ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            // Draft persistence is a crash net, never a sale gate.
        }
    }

    /// <summary>Read the unfinished ticket once the order list loads; a failed
    /// read offers nothing and never blocks a sale.</summary>
    public Task CheckPendingDraftAsync()
    {
        // While the order list is still loading, nothing is checked. The caller is expected to
        // call again once it has loaded.
        if (_s.Drafts is not { } store || _orders.Orders.Loading)
            return Task.CompletedTask;
        var job = Run(async ct =>
        {
            string? owner = await _s.OwnerId(ct);
            if (owner == null) return;
            TicketDraft? draft;
            try { draft = await store.LatestAsync(owner, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { draft = null; }
            PendingDraft.Value = draft != null && TicketDrafts.ShouldOffer(draft)
                ? draft : null;
        }, _life.Token);
        Track(job);
        return job;
    }

    /// <summary>Rehydrate the crashed-tablet ticket. A sent target resolves
    /// against the committed-order list; otherwise a new order opens at the
    /// draft's table and the draft is patched over it.</summary>
    public void ResumeDraft()
    {
        if (PendingDraft.Value is not { } draft) return;
        string? targetId = draft.TargetOrderId;
        var target = targetId == null
            ? null
            : _orders.Orders.Orders.FirstOrDefault(o =>
                string.Equals(o.OrderId, targetId, StringComparison.OrdinalIgnoreCase));
        if (target != null)
            StartAddItems(target, null);
        else
            StartNewOrder(_codeCache.FirstOrDefault(c => c.Id == draft.TableId),
                draft.LocationId);
        var t = T;
        // An open that failed leaves the draft on offer.
        if (!t.Active || t.Error != null) return;
        this.Taking.Value = t with
        {
            Lines = draft.Lines,
            OrderNotes = draft.OrderNotes ?? t.OrderNotes,
            Guests = draft.Guests ?? t.Guests,
        };
        // The restored line ids are registered as this session's, so they take part in the merge
        // like newly added lines.
        foreach (var l in draft.Lines) _sessionLineIds[l.LineId] = 0;
        PendingDraft.Value = null;
    }

    /// <summary>Decline the crash net's offer and delete the parked draft so
    /// the banner does not return on every list refresh.</summary>
    public void DiscardDraft()
    {
        if (PendingDraft.Value is not { } draft) return;
        // The offer is cleared at once; the stored draft is deleted in the background, and only
        // when a store exists.
        PendingDraft.Value = null;
        if (_s.Drafts is { } store)
            Launch(ct => store.ClearAsync(draft.OwnerId, draft.LocationId, ct));
    }
}

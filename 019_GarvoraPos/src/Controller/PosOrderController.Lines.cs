using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>Adds a menu item. Variants arrive keyed by group id. Each line
    /// carries its option prices and display names, so the bill reads and
    /// prices without the menu in hand. <paramref name="forceNewLine"/> is the
    /// explicit "keep separate".</summary>
    public void AddLine(
        CdnMenuItem item,
        IReadOnlyDictionary<string, string> variants,
        IReadOnlyList<string> addons,
        double quantity,
        bool forceNewLine = false,
        string? markingCode = null,
        bool soldByWeight = false,
        ScanSku? sku = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? modifiers = null,
        IReadOnlyDictionary<string, string>? modifierPrefixes = null,
        IReadOnlyList<OrderComboSelection>? combo = null)
    {
        if (ForeignBlocked()) return;

        if (FiscalFirstLocked()) return;

        var chosenModifiers = ModifierGroups.Compact(modifiers ?? EmptyModifiers);
        var chosenPrefixes = ModifierGroups.CompactPrefixes(item.Modifiers, chosenModifiers, modifierPrefixes ?? EmptyPrefixes);

        // Day start at the first add.
        if (T is { Lines.Count: 0, TargetOrder: null })
        {
            // An empty bill with no target order starts a new ticket. The open time resets and any
            // earlier discount, coupon or dismissal is cleared.
            SetTaking(x => x with { OpenedAtMs = _time.GetUtcNow().ToUnixTimeMilliseconds(), ScheduledDiscountDismissed = false, ManualDiscount = null, Coupon = null });
        }

        var d = T;
        var guestNo = TicketService.GuestForNewLine(showGuestAssign: d.View.ShowGuestAssign, activeGuestNo: d.ActiveGuestNo, barCount: d.GuestBarCount);
        var course = d.View.Coursing.DefaultCourseFor(CategoryIdOf(item.Id));

        // Simple add-to-bill: a plain line (no variants/addons/modifiers/combo) merges with an
        // equal existing one. Complex items and a forced new line keep the local branch below.
        if (variants.Count == 0 && addons.Count == 0 && chosenModifiers.Count == 0 && !forceNewLine
            && combo is not { Count: > 0 } && markingCode is null)
        {
            var p = T;
            // A null result means no equal line exists, and the add falls through to a new line.
            var mergeResult = Ticket.MergeAdd(p.Lines, item.Id, quantity, soldByWeight, null, guestNo, course, sku?.VariantId);
            if (mergeResult is not null)
            {
                Taking.Value = p with { Lines = mergeResult.Lines, Editing = null };
                // Gets the pre-merge ticket so the sync can tell what changed.
                SyncQuantityIfTargeting(p, mergeResult.MergedLineId, mergeResult.NewQuantity);
                ApplyCompanions();
                ScheduleDraftSave();
                NoteAgeAdded(item, null);
                return;
            }
        }

        // Snapshot chosen variants/add-ons so the bill holds the differing price even
        // if the menu item is removed (the name map would otherwise go stale).
        var variantPrices = new Dictionary<string, double>();
        var optionNames = new Dictionary<string, string>();
        foreach (var (groupId, variantId) in variants)
        {
            // An unknown group or variant id gets no price or name here but still stays in
            // Variants.
            var variant = item.VariantGroups.FirstOrDefault(g => g.Id == groupId)
                ?.Variants.FirstOrDefault(v => v.Id == variantId);
            if (variant is not null)
            {
                variantPrices[variantId] = variant.Price;
                optionNames[variantId] = variant.Name;
            }
        }

        var addonPrices = new Dictionary<string, double>();
        foreach (var addonId in addons)
        {
            var addon = item.Addons.FirstOrDefault(a => a.Id == addonId);
            if (addon is not null)
            {
                addonPrices[addonId] = addon.Price;
                optionNames[addonId] = addon.Name;
            }
        }

        var modifierPrices = ModifierGroups.PriceSnapshot(item.Modifiers, chosenModifiers, chosenPrefixes);
        foreach (var g in item.Modifiers)
        {
            var options = chosenModifiers.GetValueOrDefault(g.Id) ?? [];
            foreach (var opt in g.Options.Where(opt => options.Contains(opt.Id)))
            {
                // Modifier names are keyed by group and option together, unlike variant and add-on
                // names.
                var key = ModifierGroups.Key(g.Id, opt.Id);
                optionNames[key] = ModifierPrefixWords.Label(
                    opt.Name,
                    chosenPrefixes.GetValueOrDefault(key),
                    _o.Locale);
            }
        }

        // A scanned SKU line is its colour-size pick: the variant price is its
        // own, and its display name joins the map the cashier rail reads.
        var skuLabel = sku?.Label;
        // Keyed by the SKU's variant id, so it can replace a variant name with the same id.
        if (skuLabel is not null) optionNames[sku!.VariantId] = skuLabel;

        // A quantity of zero or below becomes 1. The merge path above passes the raw quantity on.
        var line = new TicketLine
        {
            LineId = NewLineId(),
            ItemId = item.Id,
            Name = item.Name,
            Quantity = quantity > 0 ? quantity : 1,
            ItemPrice = sku?.Price ?? item.Price,
            Variants = variants,
            VariantPrices = variantPrices,
            Addons = addons,
            AddonPrices = addonPrices,
            Modifiers = chosenModifiers,
            ModifierPrices = modifierPrices,
            ModifierPrefixes = chosenPrefixes,
            OptionNames = optionNames,
            SoldByWeight = soldByWeight,
            MarkingCode = markingCode,
            VariantId = sku?.VariantId,
            ComboSelections = combo ?? [],
            Course = course,
            Held = HeldForNew(course, T),
            GuestNo = guestNo,
        };
        // sessionLineIds gets the LineId before it joins the bill.
        _sessionLineIds[line.LineId] = 0;
        NoteLineMark(line.LineId, markingCode);
        SetTaking(t => t with { Lines = [.. t.Lines, line], Editing = null });
        SyncAppendIfTargeting(line);
        ApplyCompanions();
        ScheduleDraftSave();
        NoteAgeAdded(item, combo);
    }

    /// <summary>Quantity +/- outside the checkout row (plus button): a decrease
    /// goes through the sent-line void gate; an increase of a marked or EGAIS
    /// bottle line is refused with an error.</summary>
    public void ChangeLineQty(string lineId, int delta)
    {
        if (FiscalFirstLocked()) return;
        var line = T.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line is null) return;
        if (line.IsCompanion) return; // the linked main line owns the quantity
        // The mark may live on the line or only in the session's mark table, so both are checked.
        if (delta > 0 && (line.MarkingCode ?? LineMarkOf(line.LineId)) is not null)
        {
            var blocked = MarkScanRequiredTemplate.Replace("{name}", line.Name, StringComparison.Ordinal);
            SetTaking(t => t with { Error = blocked });
            return;
        }
        if (delta > 0 && IsEgaisBottleLine(line.LineId))
        {
            // RU allocates every marked bottle — the gun scans
            // them, a tap can add none.
            var blocked = EgaisTapTemplate(T.Location?.Country)
                .Replace("{name}", line.Name, StringComparison.Ordinal);
            SetTaking(t => t with { Error = blocked });
            return;
        }
        if (delta < 0)
        {
            // Only decreases pass the void gate. Increases never need a justification.
            WithSentVoid(line, v => ApplyLineQty(lineId, delta, v));
            return;
        }
        ApplyLineQty(lineId, delta, null);
    }

    private void ApplyLineQty(string lineId, int delta, VoidMeta? meta)
    {
        var t = T;
        var line = t.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line is null) return;
        // Quantity is a double and delta an int. A weighed 0.4 with delta -1 gives -0.6.
        var newQty = line.Quantity + delta;

        // Any result of zero or below drops the line. Qty 1 with delta -1 removes it rather than
        // keeping a zero line.
        Taking.Value = t with
        {
            Lines = t.Lines
                .Where(l => l.LineId != lineId || newQty > 0)
                .Select(l => l.LineId == lineId ? l with { Quantity = newQty } : l)
                .ToList(),
        };
        // Passes the ticket as it was before the edit, as the merge path does.
        SyncQuantityIfTargeting(t, lineId, newQty, meta);
        ApplyCompanions();
        ScheduleDraftSave();
    }

    /// <summary>Applies the surfaced combo suggestion: the suggestion's lines are
    /// consumed by quantity edits and the combo joins the bill as a new line.</summary>
    public void ApplyComboSuggestion(string signature)
    {
        if (FiscalFirstLocked()) return;
        var suggestion = PosComboSuggest.ForTicket(T, _time.GetUtcNow().ToUnixTimeMilliseconds());
        // The suggestion is recomputed now. A signature from an older screen no longer matches and
        // is ignored.
        if (suggestion is null || suggestion.Signature != signature) return;
        var beforeApply = T;
        var comboItem = ScanGatesBuilder.MenuItemOf(beforeApply.Categories, suggestion.ComboItemId);
        if (comboItem is null) return;
        var picks = PosComboSuggest.Picks(comboItem.ComboSlots, suggestion.Draft, id => MenuItem(id)?.Name);
        // Return before consuming anything, so an unfillable combo leaves the bill untouched.
        if (picks.Count == 0) return;

        foreach (var consume in suggestion.ConsumeLines)
        {
            // Consumed lines pass no void meta and skip the sent-line gate. A line brought to zero
            // is removed.
            ApplyLineQty(consume.LineId, -consume.Quantity, null);
        }
        // Re-read after the consuming edits, since each one replaced the ticket.
        var t = T;
        var guestNo = TicketService.GuestForNewLine(showGuestAssign: t.View.ShowGuestAssign, activeGuestNo: t.ActiveGuestNo, barCount: t.GuestBarCount);
        var course = t.View.Coursing.DefaultCourseFor(CategoryIdOf(comboItem.Id));
        var line = new TicketLine
        {
            LineId = NewLineId(),
            ItemId = comboItem.Id,
            Name = comboItem.Name,
            Quantity = 1,
            ItemPrice = comboItem.Price,
            ComboSelections = picks,
            Course = course,
            Held = HeldForNew(course, t),
            GuestNo = guestNo,
        };
        _sessionLineIds[line.LineId] = 0;
        SetTaking(x => x with { Lines = [.. x.Lines, line], Editing = null });
        SyncAppendIfTargeting(line);
        ApplyCompanions();
        ScheduleDraftSave();
    }

    /// <summary>Dismisses the current suggestion without changing the bill.</summary>
    public void DismissComboSuggestion(string signature)
    {
        // Added to a fresh ordinal set. A repeat dismissal of the same signature is harmless.
        SetTaking(t => t with
        {
            ComboSuggestDismissed = new HashSet<string>(t.ComboSuggestDismissed, StringComparer.Ordinal) { signature },
        });
    }

    /// <summary>Removes a line outright (taken off the bill).</summary>
    public void RemoveLine(string lineId)
    {
        if (FiscalFirstLocked()) return;
        var line = T.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line is null) return;
        if (line.IsCompanion) return; // ride along with their main line
        WithSentVoid(line, meta => ApplyLineRemoval(lineId, meta));
    }

    /// <summary>Asks a justification for voiding a line already sent to the
    /// restaurant. <paramref name="apply"/> runs after the operator confirms or
    /// immediately when there is nothing to justify — unsent lines, drafts,
    /// or no gate wired. The decision is cached per line for the session.</summary>
    private void WithSentVoid(TicketLine line, Action<VoidMeta?> apply)
    {
        var t = T;
        // No ticket target, no location, draft mode or a line not yet in work means there is
        // nothing sent to justify.
        if (t.TargetOrder is not { } target || t.Location is not { } loc || t.DraftMode
            || !Garvora.Pos.Taking.VoidAfterSend.LineInWork(line))
        {
            apply(null);
            return;
        }

        // Decisions are cached per order and line, so one ticket's answer never carries over to
        // another order.
        var key = target.OrderId + "|" + line.LineId;
        // A cached entry may hold null, stored when the gate offered no dialog. TryGetValue still
        // finds it, and the line is voided with no meta and no second ask.
        if (_voidMetas.TryGetValue(key, out var remembered))
        {
            apply(remembered);
            return;
        }
        var policy = VoidPolicyOf(loc.Id);
        var needPin = Garvora.Pos.Taking.VoidAfterSend.NeedsPin(policy,
            VoidRights());
        var gate = VoidGate;
        // With no gate, or a policy that neither asks nor needs a PIN, an empty meta is cached so
        // later voids of this line skip the policy lookup.
        if (gate is null || (!policy.Asks && !needPin))
        {
            var none = new VoidMeta(null, null, null); // policy: no ask
            _voidMetas[key] = none;
            apply(none);
            return;
        }

        Launch(async ct =>
        {
            // Re-read at ask time: the line may have changed or gone since the caller looked.
            var cur = T.Lines.FirstOrDefault(l => l.LineId == line.LineId);
            // The dialog runs later. Repeat every early-exit check on live state, not on the
            // snapshot taken when the tap came in.
            if (T.TargetOrder?.OrderId != target.OrderId || T.DraftMode
                || cur is null || !Garvora.Pos.Taking.VoidAfterSend.LineInWork(cur)
                || T.TargetOrder is null || T.Location is not { } askLoc)
            {
                apply(null);
                return;
            }
            VoidMeta? meta;
            try
            {
                var ask = new VoidAsk([cur.Name], policy, needPin);
                var dialog = gate(ask);
                // A gate that offers no dialog for this ask is cached as null, so the rest of the
                // session voids this line without asking.
                if (dialog is null)
                {
                    _voidMetas[key] = null;
                    apply(null);
                    return;
                }
                meta = await dialog;
            }
            catch (OperationCanceledException)
            {
                // A cancelled dialog caches nothing and applies nothing, so the next tap on this
                // line asks again.
                return; // dialog disposed — nothing voided, nothing decided
            }
            // A superseded answer, a changed order, draft mode or a vanished line drops the cached
            // decision and applies nothing, so a later void of the same line asks again.
            if (IsSuperseded(meta) || T.TargetOrder?.OrderId != target.OrderId || T.DraftMode
                || T.Lines.All(l => l.LineId != line.LineId))
            {
                // A confirmed ask that no longer applies must not linger: a stale
                // entry would apply a later void of this line silently.
                _voidMetas.TryRemove(key, out _);
                return;
            }
            if (meta is not null)
            {
                // With a PIN required, the answer must carry the approval of someone allowed to
                // void sent lines. Otherwise the cached decision is dropped before refusing.
                if (needPin && meta.Approval is null)
                {
                    _voidMetas.TryRemove(key, out _);
                    throw new InvalidOperationException(VoidRetainGateError);
                }
                // The policy moved while the dialog was open: only admin may take
                // the flagged path.
                if (policy.Asks && !needPin && T.Location is { } changedLoc
                    && VoidPolicyOf(changedLoc.Id) != policy
                    && meta.Approval is null
                    && _voidMetas.TryRemove(key, out _))
                {
                    throw new InvalidOperationException(VoidAdminGateError);
                }
            }
            _voidMetas[key] = meta;
            apply(meta);
        });
    }

    /// <summary>Sent-ticket void: one risk fact per void event, carrying the
    /// amount, detail, approval and reason.</summary>
    private void RecordSentVoid(TakingUi t, TicketLine line, double fromQty, double toQty, VoidMeta meta)
    {
        // Without a target order and location there is no sent ticket to attribute the void to.
        if (t.TargetOrder is not { } target || t.Location is not { } loc) return;
        var voidEvent = Garvora.Pos.Taking.VoidAfterSend.Event(line, fromQty, toQty, meta);
        if (voidEvent is null) return;
        RecordRisk("item_void_after_send", loc.Id,
            amount: voidEvent.Amount, detail: voidEvent.Detail, orderId: target.OrderId,
            orderNumber: target.OrderNumber > 0 ? target.OrderNumber.ToString(CultureInfo.InvariantCulture) : null,
            approval: MoneyApproval(voidEvent.Approval), reason: meta.Reason);
    }

    /// <summary>One risk fact, recorded in the background; a queued record
    /// kicks the drain. <paramref name="approval"/> is the approver of a
    /// flagged void.</summary>
    public void RecordRisk(string type, string locationId,
        double amount = 0, string? detail = null, string? orderId = null,
        string? orderNumber = null, string? receiptId = null,
        ReceiptApproval? approval = null, double tipAmount = 0, string? reason = null,
        string? reasonCode = null)
    {
        // A blank location or a refused audit write records nothing, and no actor or currency is
        // looked up.
        if (string.IsNullOrWhiteSpace(locationId) || PosWriteGate.Current.Refuses(PosWritePoint.Audit, "RecordRisk")) return;
        var actor = Actor();
        var rich = reason?.Trim() ?? "";
        // Rich reason, closed code: the chip vocabulary — system chips and the
        // venue's own return reasons.
        var inputCode = reasonCode?.Trim();
        // Precedence: an explicit code wins. No reason text means no code. Otherwise the text is
        // matched against the chip labels and the venue's return reasons.
        reasonCode = inputCode is { Length: > 0 } c ? c
            : rich.Length == 0 ? ""
            : PosVoidReasonCode.Code(rich, PosVoidReasonCode.ChipLabels(_o.Text), PosVoidReasonCode.OwnerReasons(OwnerReturnReasons(locationId)));
        var input = new RiskEventInput(
            Type: type,
            LocationId: locationId,
            Cashier: actor is { } a ? new RiskEventCashier(a.Item1, a.Item2, a.Item3) : null,
            Amount: amount,
            TipAmount: tipAmount,
            Currency: CurrencyFor(locationId),
            Detail: detail,
            OrderId: orderId,
            OrderNumber: orderNumber,
            ReceiptId: receiptId,
            ApprovedBySub: approval?.BySub,
            ApprovedByName: approval?.ByName,
            Register: PosRegister.Of(_s.StationId, _s.StationName),
            Reason: rich.Length > 0 ? rich : null,
            ReasonCode: reasonCode.Length > 0 ? reasonCode : null);
        Launch(async ct =>
        {
            var result = await _risk.RecordAsync(input, ct);
            // Drain when the record was queued, or when it was accepted while older records still
            // wait in the queue.
            if (result?.State == RiskRecordState.Queued || (result is not null && _risk.Queue?.Count > 0))
            {
                KickRiskDrain();
            }
        });
    }

    /// <summary>Kicks the risk drain loop to flush the queued risk events now.</summary>
    public void KickRiskDrain()
    {
        _riskDrain?.Kick();
    }

    /// <summary>The current venue's return reasons, resolved at event time;
    /// a failing lookup yields none.</summary>
    private IReadOnlyList<ReturnReasonDef> OwnerReturnReasons(string locationId)
    {
        try
        {
            // No lookup wired means no venue reasons.
            return _s.ReturnReasonsOf?.Invoke(locationId) ?? [];
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return [];
        }
    }

    /// <summary>
    /// In draft mode the sent lines are held apart from the edited ones. Without a target order
    /// nothing is sent.
    /// </summary>
    private static IReadOnlyList<TicketLine> SentLinesOf(TakingUi t) => t.TargetOrder is not null
        ? (t.DraftMode ? t.SentLines : t.Lines)
        : [];

    /// <summary>The repeat-round availability question: a sent line is unavailable
    /// when it is off the menu, stop-listed, off schedule, or — in RU marking
    /// countries — alcohol refused for the target order. An unavailable index
    /// refuses every sent line rather than repeat on a guess.</summary>
    public async Task<PosRepeatRound.RoundState> RepeatRoundStateAsync(CancellationToken ct = default)
    {
        var t = T;
        var sent = SentLinesOf(t);
        var alcohol = new HashSet<string>();
        // The alcohol check runs only for an RU marking country with both a target order and a
        // location.
        if (t.TargetOrder is { } target && t.Location is { } loc && RuSaleGate.IsRuMarkingCountry(loc.Country))
        {
            try
            {
                var index = (await _s.Products.InventoryIndexAsync(ct)).Ru;
                var last = PosRepeatRound.LastRoundLines(sent);
                foreach (var r in AlcoholRemoteSale.RefusedLines(
                    last.Select(l => new RuSaleLine(l.ItemId, l.VariantId, l.Name)),
                    index, true, AlcoholRemoteSale.Of(target)))
                {
                    alcohol.Add(r.ItemId);
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Unavailable answer = refuse the round rather than repeat on
                // a guess.
                foreach (var l in sent) alcohol.Add(l.ItemId);
            }
        }
        return PosRepeatRound.State(sent,
            l =>
            {
                var menu = ScanGatesBuilder.MenuItemOf(t.Categories, l.ItemId);
                // An item gone from the menu counts as unavailable.
                return menu is null
                    || menu.Stoplist || t.OffSchedule(menu) || alcohol.Contains(l.ItemId);
            });
    }

    /// <summary>Applies a repeat round: the planned lines become fresh lines
    /// with new ids on the bill. A preorder hold keeps copied courses held.
    /// Returns the line count for the status line, 0 when the ticket is not
    /// active or the plan is empty.</summary>
    public int ApplyRepeatRound(PosRepeatRound.Plan plan)
    {
        if (FiscalFirstLocked()) return 0;
        var t = T;
        // An inactive ticket or an empty plan changes nothing and reports 0.
        if (!t.Active || plan.Copy.Count == 0) return 0;
        var hold = t.PreorderHold;
        var lines = plan.Copy.Select(l => PosRepeatRound.Copy(l, NewLineId(),
                // Price re-read from the current menu.
                ScanGatesBuilder.MenuItemOf(t.Categories, l.ItemId)?.Price))
            .Select(c => hold && !c.Held ? c with { Held = true } : c).ToList();
        foreach (var line in lines) _sessionLineIds[line.LineId] = 0;
        Taking.Value = t with
        {
            Lines = [.. t.Lines, .. lines],
            Editing = null,
        };
        foreach (var line in lines) SyncAppendIfTargeting(line);
        ApplyCompanions();
        ScheduleDraftSave();
        return lines.Count;
    }

    /// <summary>Puts a removed line back where it was — undo's mutation
    /// half.</summary>
    public void RestoreLine(TicketLine line, int index)
    {
        if (FiscalFirstLocked()) return;
        var t = T;
        // A line already on the bill is left alone, so a repeated undo never duplicates it.
        if (t.Lines.Any(l => l.LineId == line.LineId)) return;
        var lines = t.Lines.ToList();
        // The index is clamped. Index 7 on a 3-line bill appends at 3, and -1 inserts first.
        lines.Insert(Math.Clamp(index, 0, lines.Count), line);
        this.Taking.Value = t with { Lines = lines };
        SyncAppendIfTargeting(line);
        ApplyCompanions();
        ScheduleDraftSave();
    }

    public void SetLineNote(string lineId, string? note)
    {
        var t = T;
        var trimmed = note?.Trim();
        // Trimmed first, then cut to LineNoteMax. Whitespace-only notes end up null.
        var clean = trimmed is null ? null
            : trimmed.Length > LineNoteMax ? trimmed[..LineNoteMax] : trimmed;
        if (clean is { Length: 0 }) clean = null;

        // An unknown line id changes nothing and schedules no save.
        if (t.Lines.All(l => l.LineId != lineId)) return;
        Taking.Value = t with
        {
            Lines = t.Lines
                .Select(l => l.LineId == lineId ? l with { Note = clean } : l)
                .ToList(),
        };
        ScheduleDraftSave();
    }

    /// <summary>Renames the running tab (name is truncated to the server's cap,
    /// empty → null).</summary>
    public void SetTabName(string? name)
        => SetTaking(t => t with { TabName = string.IsNullOrEmpty(name) ? null : name.Length > TabNameMax ? name[..TabNameMax] : name });

    /// <summary>Sets the order type from a taking-mode choice.</summary>
    public void SetOrderType(string choice) => SelectOrderType(choice);
}

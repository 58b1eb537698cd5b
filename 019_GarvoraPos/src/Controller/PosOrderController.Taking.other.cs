/*
 * Reshapes the taking ticket: it adds lines, splits a line to carry a serial, holds and resumes
 * lines, assigns staff, applies discounts and refreshes recalled items against the item sync
 * service. A ticket with no target order, or one in draft mode, is changed in place through
 * SetTaking and a scheduled draft save. A ticket on a live order goes through RewriteLiveLineAsync
 * instead. It queues each rewrite behind the previous one, re-reads the order and sends the edits,
 * and only after the server accepts them does it apply the matching change to the on-screen lines.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Device.Devices.Printer;
using Garvora.Orders.Bill;
using Garvora.Orders.Forge;
using Garvora.Orders.Money;
using Garvora.Orders.Taking;
using Garvora.Pos.Taking;
using Garvora.Pos.Taking.LineStaff;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>
    /// Reads the current T and returns the new ticket without storing it, so the caller must set
    /// it. Adding a line also ends any line edit in progress.
    /// </summary>
    private TakingUi AddLine(TicketLine line) =>
        T with { Lines = [.. T.Lines, line], Editing = null };

    /// <summary>
    /// Item ids the sync reported as having no recipe. Every later recall made by this controller
    /// instance skips them.
    /// </summary>
    private HashSet<string> _noRecallSync = new(StringComparer.Ordinal);

    /// <summary>
    /// Starts one upsert per line at once and waits for all of them; the result keeps the input
    /// order. Ids of items the sync no longer finds are added to missing for the caller.
    /// </summary>
    private async Task<IReadOnlyList<TicketLine>> FanOutRecallAsync(
        string locationId,
        IReadOnlyList<TicketLine> lines,
        HashSet<string> missing,
        CancellationToken ct)
    {
        var done = await Task.WhenAll(lines.Select(async l =>
        {
            // Lines with no ForgeId, or whose item is already known to have no recipe, pass
            // through untouched without a call.
            if (l.ForgeId is null || _noRecallSync.Contains(l.ItemId))
                return l;
            Garvora.Orders.Sync.ItemSyncApi.UpsertResult r;
            try
            {
                r = await Garvora.Orders.Sync.ItemSyncApi.UpsertOneAsync(
                    Session!.Client, locationId, l.ForgeId, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is not HttpError)
            {
                PosLog.Write("item-recall " + l.ItemId + " — " + ex.Message);
                return l;
            }
            // The item is gone. The line keeps its quantity, weight, hold, edits, rule lines and
            // combo picks, but it is renamed and its two positional numbers are set to 0.
            if (r.Status == Locations.ItemSyncStatus.NotFound && r.Item is null)
            {
                missing.Add(l.ItemId);
                return new TicketLine(
                    l.Id, l.ItemId, "[No longer available]", l.ItemType, 0, 0,
                    CurrencyService.Parse(null), false,
                    Quantity: l.Quantity, Weight: l.Weight, Held: l.Held,
                    SoldByWeight: l.SoldByWeight, Edits: l.Edits, RuleLines: l.RuleLines,
                    ComboSelections: l.ComboSelections);
            }
            // No recipe is remembered in _noRecallSync, so this item is not asked about again.
            if (r.Status == Locations.ItemSyncStatus.None && r.Item is null)
            {
                _noRecallSync.Add(l.ItemId);
                PosLog.Write("item-recall " + l.ItemId + " — no recipe in Forge; stopping recall for it");
                return l;
            }
            // Any other status that returns no item leaves the line unchanged.
            if (r.Item is null) return l;
            return new TicketLine(
                l.Id, r.Item.Id, l.ItemName, l.ItemType, l.Price, l.Quantity,
                CurrencyService.Parse(null), false,
                Quantity: l.Quantity, Weight: l.Weight, Held: l.Held,
                SoldByWeight: l.SoldByWeight, Edits: l.Edits, RuleLines: l.RuleLines,
                ComboSelections: l.ComboSelections);
        }));
        return [.. done];
    }

    /// <summary>
    /// Looks up the printed set for the ticket's location. When the location is absent, set stays
    /// null and is passed to PosSerial.Hidden as it is.
    /// </summary>
    private bool SerialTicketLocked(TakingUi t)
    {
        _printed.TryGetValue(t.LocationId, out var set);
        return PosSerial.Hidden(t.Lines, t.SentLines, set);
    }

    /// <summary>
    /// Gives Nothing when there is no location or the ticket is locked, and Gone when the line is
    /// missing or not serial-active. Otherwise it splits locally or through the live rewrite.
    /// </summary>
    private async Task<LineEditResult> EditLineAsync(string lineId, string? serial, CancellationToken ct)
    {
        var t = T;
        if (t.Location is null || SerialTicketLocked(t))
            return new LineEditResult(LineEditOutcome.Nothing, null, null);
        var his = t.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (his is null || !PosSerial.IsActive(his))
            return new LineEditResult(LineEditOutcome.Gone, null, null);

        // The rest id is drawn before either path runs, so the local split, the live edit and the
        // returned result all name the same new line. For example, quantity 3 with serial "A"
        // splits, and restId is returned. An empty serial, or quantity 1, returns null.
        var restId = NewLineId();
        var restSerial = !string.IsNullOrEmpty(serial) && his.Quantity > 1;
        if (t.TargetOrder is null || t.DraftMode)
        {
            SetTaking(x => x with
            {
                Lines = PosSerial.SplitLine(x.Lines, lineId, x.CatalogItem, x.CatalogItemVariant, serial, restId),
                Editing = null,
            });
            if (restSerial) _sessionLineIds[restId] = 0;
            ScheduleDraftSave();
            return new LineEditResult(LineEditOutcome.Done, null, restSerial ? restId : null);
        }
        // The rule record is taken from the line as it stood before the edit.
        var rule = Garvora.Pos.Taking.LineRule.RecordFor(t.Location, his);
        var r = await RewriteLiveLineAsync(
            t,
            lineId,
            body => PosSerial.SplitEdits(body, lineId, serial, restId, rule, at: RuleStampNow()),
            lines => PosSerial.Split(lines, lineId, restId),
            ct).ConfigureAwait(false);
        // The rest line id is reported only when the rewrite succeeded and a split was asked for.
        return r.Ok && restSerial ? r with { RestLineId = restId } : r;
    }

    /// <summary>
    /// The server edit and the matching screen edit are paired. There is no local branch, so a
    /// ticket with no target order gets Nothing from the rewrite.
    /// </summary>
    private Task<LineEditResult> MakeQuoteLineAsync(
        string lineId,
        int quantity,
        CancellationToken ct) =>
        RewriteLiveLineAsync(
            T,
            lineId,
            body => FreeMealEdits.QuoteEdits(body, lineId, quantity),
            lines => FreeMealEdits.Apply(lines, lineId, quantity),
            ct);

    private Task<LineEditResult> TakeQuoteLineFreeAsync(string lineId, CancellationToken ct) =>
        RewriteLiveLineAsync(
            T,
            lineId,
            body => FreeMealEdits.TakeFreeEdits(body, lineId),
            lines => FreeMealEdits.TakeFree(lines, lineId),
            ct);

    /// <summary>
    /// Result outcomes: Nothing when there is no target order. Gone when the order is closed or
    /// printed, the line is already handled, or the server answers 404/409. Failed for other
    /// errors. Done once both the server and the screen are updated.
    /// </summary>
    private async Task<LineEditResult> RewriteLiveLineAsync(
        TakingUi t,
        string lineId,
        Func<JsonObject, JsonArray> editLines,
        Func<IReadOnlyList<TicketLine>, IReadOnlyList<TicketLine>> editUi,
        CancellationToken ct)
    {
        // The queued rewrite for this line is captured before waiting. It is used both for the
        // corrupt-bill resave and to drop that entry afterwards.
        t.LineRewrites.TryGetValue(lineId, out var queuedRewrite);
        var runRewrite = _liveRewrite;
        // _liveRewrite is swapped before this call awaits, so a later call queues behind this one
        // rather than behind the same earlier task. Rewrites therefore run one at a time, in call
        // order.
        _liveRewrite = AwaitPriorThen(runRewrite);
        await runRewrite.ConfigureAwait(false);
        // The target comes from the snapshot t taken by the caller, not from the ticket as it
        // stands after the wait.
        if (t.TargetOrder is not { } target)
            return new LineEditResult(LineEditOutcome.Nothing, null, null);
        var order = await _backend.ReadOrder(target, ct).ConfigureAwait(false);
        // The closing note is saved on a best-effort basis. Only cancellation escapes; every other
        // failure is ignored, and the rewrite goes on.
        if (EnsureSyncClosingNote(order) is { } freshSn)
        {
            try { await SaveBillWithNoteAsync(target, freshSn, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (HttpError e) when (!e.IsCorrupt) { }
            catch { }
        }
        var orderDeviceId = _settings.DeviceId ?? "";
        if (order.ClosedAt is not null || order.TicketPrinted || FreeMealEdits.LineHandled(order, lineId))
            return new LineEditResult(LineEditOutcome.Gone, null, null);
        // The edits are built from the freshly read order, so they apply to the server's current
        // state rather than to the screen's copy.
        var edits = editLines(OrderJsonWrite.BuildBody(Session!.Identity.Id, order, orderDeviceId));
        try
        {
            await _backend.EditBill(
                new BillRef(order.Location!.Id, order.OrderId), edits, ct).ConfigureAwait(false);
            // Confirmed lines are taken from the order as it was read before this edit.
            ConfirmSentLines(target.OrderId, PosOrderStore.From(order).Order.TicketLines);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HttpError e) when (e.IsCorrupt && queuedRewrite is not null)
        {
            try
            {
                await _backend.SaveBill(new BillRef(order.Location!.Id, order.OrderId),
                    OrderJsonWrite.Fresh(OrderJsonWrite.BuildBody(
                        Session!.Identity.Id, order, orderDeviceId, queuedRewrite, true)),
                    ct).ConfigureAwait(false);
                _confirmedLines.Remove(target.OrderId);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (HttpError e2) when (e2.Status == 409)
            {
                return new LineEditResult(LineEditOutcome.Gone, null, null);
            }
            catch
            {
                return new LineEditResult(LineEditOutcome.Failed, null, null);
            }
        }
        catch (HttpError e) when (e.Status is 404 or 409)
        {
            return new LineEditResult(LineEditOutcome.Gone, null, null);
        }
        catch
        {
            return new LineEditResult(LineEditOutcome.Failed, null, null);
        }
        // The screen changes only after the server accepted the edit. Queued rewrites equal to the
        // captured one are removed, an empty map is replaced by the shared Empty, and the edit
        // panel closes if it was on this line.
        SetTaking(x =>
        {
            var withoutEdit = x.LineRewrites.Where(p => p.Value != queuedRewrite)
                .ToDictionary(p => p.Key, p => p.Value);
            return x with
            {
                Lines = editUi(x.Lines),
                Editing = x.Editing?.LineId == lineId ? null : x.Editing,
                LineRewrites = withoutEdit.Count == 0 ? Collections.Map<string, JsonObject?>.Empty : withoutEdit,
            };
        });
        // The background refresh is awaited before Done is returned.
        await RefreshInBackgroundAsync(target, ct).ConfigureAwait(false);
        return LineEditResult.Done;
    }

    /// <summary>
    /// A hold count of zero or less leaves the ticket as it is. Otherwise one hold is begun, the
    /// lines are marked with its id, and its id and number are recorded.
    /// </summary>
    private TakingUi ApplyHold(TakingUi t, int held)
    {
        if (held <= 0) return t;
        var one = PosHold.Begin(held);
        return t with
        {
            Lines = PosHold.Hold(t.Lines, one.Id),
            Held = [.. t.Held, (one.Id, one.Number)],
        };
    }

    private TakingUi Resume(TakingUi t, string heldId)
    {
        var resumed = PosHold.Resume(t.Lines, t.SentLines, heldId);
        return t with
        {
            Lines = resumed,
            Held = PosHold.Without(t.Held, heldId),
        };
    }

    /// <summary>
    /// Clears the Held flag, in both unsent and sent lines, on each line whose LineId is among the
    /// ids taken from the holds. The Held list itself is left as it is.
    /// </summary>
    private TakingUi ResumeAll(TakingUi t)
    {
        var ids = PosHold.AllIds(t.Held).ToHashSet(StringComparer.Ordinal);
        IReadOnlyList<TicketLine> Strip(IReadOnlyList<TicketLine> ls)
        {
            List<TicketLine> list = [];
            list.AddRange(ls.Select(l => ids.Contains(l.LineId) && l.Held
                ? l with { Held = false } : l));
            return list;
        }
        return t with { Lines = Strip(t.Lines), SentLines = Strip(t.SentLines) };
    }

    private TakingUi AddFusedLines(TakingUi t, IReadOnlyList<TicketLine> lines) =>
        t with { Lines = [.. t.Lines, .. lines], Editing = null };

    private string? MenuItemName(string id) => MenuItem(id)?.Name;

    /// <summary>
    /// Stamps the open time as Unix milliseconds from the injected clock, and clears the manual
    /// discount and the coupon.
    /// </summary>
    private TakingUi ActivateOrderDiscounts(TakingUi t) =>
        t with
        {
            OpenedAtMs = _time.GetUtcNow().ToUnixTimeMilliseconds(),
            ScheduledDiscountDismissed = false,
            ManualDiscount = null,
            Coupon = null,
        };

    private TakingUi AddComboLine(TicketLine line) =>
        T with { Lines = [.. T.Lines, line], Editing = null };

    private TakingUi SetLineChoices(string lineId, IReadOnlyList<OrderComboSelection> picks) =>
        T with
        {
            Lines = [.. T.Lines.Select(l => l.LineId == lineId
                ? l with { ComboSelections = picks }
                : l)],
        };

    private string? ItemNameOf(string id) => MenuItem(id)?.Name;

    private LineStaffRole StaffRoleOf(TicketLine l, TakingUi t) =>
        PosLineStaff.Role(l, LineItemType(l));

    /// <summary>
    /// Staff are assigned on both the unsent and the sent lines, each line with the role worked out
    /// from its item type.
    /// </summary>
    private TakingUi SetStaff(
        TakingUi t,
        IReadOnlySet<string> targets,
        string? subject)
    {
        IReadOnlyList<TicketLine> L(IReadOnlyList<TicketLine> ls) =>
            PosLineStaff.Assign(ls, targets, subject, l => StaffRoleOf(l, t));
        return t with { Lines = L(t.Lines), SentLines = L(t.SentLines) };
    }

    private TakingUi ApplyLineReviewDiscount(
        TakingUi t,
        string lineId,
        JsonObject rule,
        OrderSummary target)
    {
        // When the ticket targets this order, only the line's own discount is set.
        if (t.TargetOrder?.OrderId == target.OrderId)
            return t with
            {
                Lines = [.. t.Lines.Select(l => l.LineId == lineId
                    ? l with { LineDiscount = rule }
                    : l)],
            };

        // When this order is being saved with a standing screen taking, the ticket is rebuilt from
        // that taking's lines. It gets the rule as the order discount and the line discount, and
        // any coupon, manual discount, discount warning and kitchen message are cleared.
        if (_saving.TryGetValue(target.OrderId, out var p) && p.ScreenTaking is { } standing)
            return t with
            {
                OrderDiscount = rule,
                OrderDiscountOrderId = target.OrderId,
                ScheduledDiscountDismissed = false,
                ScheduledDiscountSkipped = false,
                ManualDiscount = null,
                Coupon = null,
                Warnings = t.Warnings with { Discount = "" },
                PostResolveOpenBill = t.PostResolveOpenBill,
                Stage = t.Stage,
                NewTableDraft = "",
                Editing = null,
                KitchenMessage = null,
                Lines = [.. standing.Lines.Select(l => l.LineId == lineId
                    ? l with { LineDiscount = rule }
                    : l)],
            };

        return t;
    }

    /// <summary>
    /// Returns true without saving when the order is closed or printed. Otherwise it saves the bill
    /// with the rule as the order discount and returns false only when the last bill line is a
    /// Footer. An empty list of lines gives true.
    /// </summary>
    private async Task<bool?> ApplyDraftRuleAsync(string location, string orderId, JsonObject rule, CancellationToken ct)
    {
        var file = await _backend.ReadOrder(new OrderRef(location, orderId, OrderStatus.Taking, null), ct)
            .ConfigureAwait(false);
        if (file.ClosedAt is not null || file.TicketPrinted)
            return true;
        file.OrderDiscount = rule;
        var forw = OrderJsonWrite.Forward(OrderJsonWrite.BuildBody(
            Session!.Identity.Id, file, _settings.DeviceId ?? ""));
        await _backend.SaveBill(new BillRef(location, orderId), forw, ct).ConfigureAwait(false);
        return file.Lines is not [.., { Kind: BillLineKind.Footer }];
    }
}

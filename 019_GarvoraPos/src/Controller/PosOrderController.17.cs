using System.Collections.Immutable;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Core.Orders;
using Garvora.Orders.Hall;
using Garvora.Device;
using Garvora.Pos.Data;
using Garvora.Pos.Sync;
using Garvora.Pos.Hotel;
using Garvora.Pos.Taking;
using Garvora.Pos.Design.Session;
using Garvora.Print;
using Garvora.Sync;


namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    private async Task<Garvora.Core.Models.SignalResult> SyncAppendIfTargetingAsync(Garvora.Orders.Taking.TicketLine line, CancellationToken c)
    {
        var (loc, target) = OrderTarget();
        if (loc is null || target is null) return _signals.NotSending;
        JsonObject itemJson = line.ToOrderItemJson();
        SignalResult r = await AppendDraftLineAsync(loc.S3Prefix, target.OrderId, line, itemJson, c);
        // The delta goes out only after the cloud append succeeded, and it carries the same JSON.
        if (r.Success)
            _s.TicketSync?.Send(new TicketSyncDelta(target.LocationId, target.OrderId, "appendItem", itemJson));
        return r;
    }

    /// <summary>
    /// Re-reads a fetched order into the ticket while that order is still
    /// the one being edited: order type, lines, guests, tab, discounts,
    /// customer and stay details, then the kitchen and preorder state.
    /// </summary>
    private async Task RefreshOrderDetailsAsync(OrderSummary o, LocationInfo loc, bool draft, CancellationToken ct)
    {
        _s.TicketSync?.Start(o.LocationId, o.OrderId);
        Garvora.Core.Models.OrderFile order;
        try
        {
            order = await _orders.FetchOrderDetailsAsync(_orders.OrderFolder(o.LocationId), o.OrderId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed fetch is treated like a missing order and the refresh stops. Cancellation
            // is not caught and still propagates.
            order = null;
        }
        if (order is null) return;
        TakingUi current = T;
        // The fetch is awaited, so by now the cashier may have closed the ticket or switched
        // orders; a result for any other order is dropped rather than overwriting the current
        // ticket.
        if (!current.Active || current.TargetOrder?.OrderId != o.OrderId) return;
        string baseType = PosOrderTypes.BaseOf(order.OrderType ?? o.OrderType);
        PosCustomOrderType customType = PosOrderTypes.LoadedOrderType(order.OrderType, order.OrderTypeId, order.OrderTypeName, loc.OrderTypes);
        // If the cashier already changed the order type locally, that choice stands and only the
        // Sent fields take the fetched type, so the pending change stays visible as a difference.
        TakingUi typed = !current.OrderTypeChanged
            ? current with { OrderType = baseType, CustomOrderType = customType, SentOrderType = baseType, SentCustomOrderType = customType }
            : current with { SentOrderType = baseType, SentCustomOrderType = customType };
        // A guest count of zero, a negative one or none becomes null, so "no guests" has one form.
        int? guests = order.Guests is > 0 ? order.Guests : null;
        // For a sent order the fetched lines replace the ticket lines. For a draft they only
        // become SentLines, so unsent local lines survive. Fields the cashier already set (tab,
        // customer, folio, meal stamp, and in drafts notes and guests) win over the fetched values
        // through the null fallbacks.
        Taking.Value = !draft
            ? typed with
            {
                Lines = LocalizedLines(Garvora.Orders.Taking.Ticket.FromOrder(order)),
                Guests = guests,
                SentTabName = order.TabName,
                TabName = typed.TabName ?? order.TabName,
                Handoff = OrderHandoff.Of(order),
                ManualDiscount = DiscountOf(order),
                Coupon = PosCoupon.FromOrder(order.CouponDiscount),
                Customer = typed.Customer ?? PosCustomer.FromOrder(order.Customer),
                FolioId = typed.FolioId ?? RoomCharge.FolioIdOf(order),
                MealStamp = typed.MealStamp ?? MealPackage.StampOf(order),
            }
            : typed with
            {
                SentLines = LocalizedLines(Garvora.Orders.Taking.Ticket.FromOrder(order)),
                SentNotes = order.Notes,
                OrderNotes = typed.OrderNotes ?? order.Notes,
                SentGuests = guests,
                Guests = typed.Guests ?? guests,
                SentTabName = order.TabName,
                TabName = typed.TabName ?? order.TabName,
                Handoff = OrderHandoff.Of(order),
                ManualDiscount = DiscountOf(order),
                Coupon = PosCoupon.FromOrder(order.CouponDiscount),
                Customer = typed.Customer ?? PosCustomer.FromOrder(order.Customer),
                FolioId = typed.FolioId ?? RoomCharge.FolioIdOf(order),
                MealStamp = typed.MealStamp ?? MealPackage.StampOf(order),
            };
        // T is read again because the assignment above replaced the ticket. A blank or whitespace
        // ScheduledFor becomes null.
        Taking.Value = T with { ScheduledFor = string.IsNullOrWhiteSpace(order.DineIn?.ScheduledFor) ? null : order.DineIn.ScheduledFor };
        NotePrecheck(o.OrderId, order.PosPayment?.PrecheckAt);
        ApplyKitchenFromOrder(order);
        TakingUi now = T;
        PreorderContext preorder = now.Preorder;
        // Checked against the ticket after kitchen state is applied, since the auto-release test
        // looks at the saved lines and the order type.
        if (preorder is not null && ReservationPreorder.ShouldAutoRelease(preorder.Reservation, now.OrderType, now.SavedLines))
            ReleasePreorder(true);
        ApplyVisitAppend(o.OrderId);
    }

    // -- Live-order editing: change an open (sent) order in the cloud ---------

    /// <summary>
    /// Streams the just-landed quantity change to the live order. A failed
    /// change puts the previous quantity back on the line, or re-inserts
    /// the line at its old position if it is gone. <c>_enqueueLive</c>
    /// is only wired when every request can leave.
    ///
    /// <para>
    /// Targeting-gated: the edit belongs to the captured order — never to
    /// whichever bill happens to be showing. Gated at the moment of send
    /// on purpose: a queued request leaves AFTER this handler returned,
    /// so an earlier gate would be bypassed.
    /// </para>
    /// </summary>
    private void SyncQuantityIfTargeting(string lineId, double newQty, VoidMeta meta)
    {
        if (_enqueueLive is null || _orders is null) return;
        var (loc, target) = OrderTarget();
        if (loc is null || target is null) return;
        TakingUi t = T;
        // Position and prior line are captured now, because the queued request runs later, when
        // the list may have changed.
        int index = t.Lines.ToList().FindIndex(l => l.LineId == lineId);
        Garvora.Orders.Taking.TicketLine before = meta?.BeforeLine;
        _enqueueLive(async ct =>
        {
            // A refusal goes through OnLiveEditResult like a failed call, so the same rollback
            // runs.
            SignalResult r = PosWriteGate.Current.Refuses(PosWritePoint.OrderSignal, "SyncQuantityIfTargeting")
                ? PosWriteGate.RefusedSignal
                : await _orders.Actions.ChangeItemQuantityAsync(loc.S3Prefix, target.OrderId, lineId, newQty,
                    VoidAfterSend.PosVoids(lineId, meta), ct);
            // A void is recorded only when the cloud accepted the change and both the void details
            // and the prior line are known.
            if (r.Success && meta is not null && before is not null)
                RecordSentVoid(t, before, before.Quantity, newQty, meta);
            OnLiveEditResult(target.OrderId, before?.Name, r,
                lines => before is null
                    ? lines
                    : lines.Any(l => l.LineId == lineId)
                        ? [.. lines.Select(l => l.LineId == lineId ? l with { Quantity = before.Quantity } : l)]
                        : [.. lines.Take(index), before, .. lines.Skip(index)]);
        });
    }

    /// <summary>Streams a line addition to the live order, with the same targeting gate as the quantity path.</summary>
    private void SyncAppendIfTargeting(Garvora.Orders.Taking.TicketLine line)
    {
        if (_enqueueLive is null || _orders is null) return;
        var (loc, target) = OrderTarget();
        if (loc is null || target is null) return;
        // The clock is read once, when the edit is made, not when the queued request leaves. Lines
        // that already have AddedAt keep it.
        string stamp = _o.Clock().ToString("o");
        // The live line carries the stamp the ticket had when the order
        // first left the device.
        Taking.Update(x => x with
        {
            Lines = [.. x.Lines.Select(l => l.LineId == line.LineId && l.AddedAt is null ? l with { AddedAt = stamp } : l)]
        });
        // Serialized before queuing, so later edits to the line do not change what is sent.
        JsonObject itemJson = (line.AddedAt is null ? line with { AddedAt = stamp } : line).ToOrderItemJson();
        _enqueueLive(async ct =>
        {
            SignalResult r = Garvora.Pos.Design.Session.PosWriteGate.Current.Refuses(Garvora.Pos.Design.Session.PosWritePoint.OrderSignal, "SyncAppendIfTargeting")
                ? Garvora.Pos.Design.Session.PosWriteGate.RefusedSignal
                : await _orders.Actions.AppendItemJsonAsync(loc.S3Prefix, target.OrderId, itemJson, ct);
            // A failed append takes the line off the ticket again.
            OnLiveEditResult(target.OrderId, line.Name, r,
                lines => [.. lines.Where(l => l.LineId != line.LineId)]);
        });
    }

    /// <summary>Streams a line removal to the live order, with the same targeting gate as the quantity path.</summary>
    private void SyncRemoveIfTargeting(string lineId, TakingUi t, Garvora.Orders.Taking.TicketLine removed, int index, VoidMeta meta)
    {
        if (_enqueueLive is null || _orders is null) return;
        var (loc, target) = OrderTarget();
        if (loc is null || target is null) return;
        _enqueueLive(async ct =>
        {
            SignalResult r = Garvora.Pos.Design.Session.PosWriteGate.Current.Refuses(Garvora.Pos.Design.Session.PosWritePoint.OrderSignal, "SyncRemoveIfTargeting")
                ? Garvora.Pos.Design.Session.PosWriteGate.RefusedSignal
                : await _orders.Actions.RemoveItemAsync(loc.S3Prefix, target.OrderId, lineId,
                    VoidAfterSend.PosVoids(lineId, meta), ct);
            // A removal is recorded as a void from the full quantity down to zero.
            if (r.Success && meta is not null && removed is not null)
                RecordSentVoid(t, removed, removed.Quantity, 0, meta);
            // A failed remove restores the line — at its old position, not
            // the bottom of the list.
            OnLiveEditResult(target.OrderId, removed?.Name, r,
                lines => removed is null || lines.Any(l => l.LineId == lineId)
                    ? lines
                    : [.. lines.Take(index), removed, .. lines.Skip(index)]);
        });
    }
}

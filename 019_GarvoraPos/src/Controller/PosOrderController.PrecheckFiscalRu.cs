using Garvora.Core.Models;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>
    /// Records the precheck time and bill on the taking screen when it
    /// shows the same order.
    /// </summary>
    public void NotePrecheck(string orderId, string? precheckAt)
    {
        // A blank precheck time leaves the taking screen unchanged.
        if (string.IsNullOrWhiteSpace(precheckAt))
            return;
        // Taking is read once so that the check and the update below use the same state.
        var t = T;
        // The note applies only while taking is active and targets this exact order id, compared
        // ordinally.
        if (!t.Active || !string.Equals(t.TargetOrder?.OrderId, orderId, StringComparison.Ordinal))
            return;
        // The bill is captured from the taking state at the moment of the note, not rebuilt later.
        this.Taking.Value = t with
        {
            PrecheckAt = precheckAt,
            PrecheckBill = PosTicketBlocks.BillPrint(t)
        };
    }

    /// <summary>
    /// The ids of the location's orders awaiting a fiscal-first pay.
    /// </summary>
    public HashSet<string> FiscalFirstAwaitingIds(string locationId)
        => PosPrecheckFiscalRu.AwaitingOrderIds(FiscalFirstAwaiting(locationId));

    /// <summary>The awaiting badge — or null.</summary>
    public string? FiscalFirstBadge(string? locationId, string? orderId)
        => locationId is [_, ..] && orderId is [_, ..] && FiscalFirstAwaitingOf(locationId, orderId) is not null
            ? FiscalFirstT.AwaitingBadge : null;

    /// <summary>
    /// The awaiting label for the table's service-closing prompt — null
    /// when none of the table's orders awaits a pay.
    /// <paramref name="tableOrderIds"/> is the shift's open orders of the
    /// table.
    /// </summary>
    public string? FiscalFirstTableLabel(string locationId, IEnumerable<string> tableOrderIds)
    {
        var all = FiscalFirstAwaiting(locationId);
        if (all.Count == 0) return null;
        // Blank ids are dropped before matching.
        var ids = new HashSet<string>(tableOrderIds.Where(x => !string.IsNullOrEmpty(x)), StringComparer.Ordinal);
        // When several orders of the table are awaiting, the first one in the awaiting list names
        // the label.
        var hit = all.FirstOrDefault(x => ids.Contains(x.OrderId));
        if (hit is null) return null;
        // The order number is preferred. An empty number falls back to the raw order id.
        var num = hit.OrderNumber is { Length: > 0 } n ? "#" + n : hit.OrderId;
        return PosFiscalFirstTexts.Fill(FiscalFirstT.AwaitingTable, [("order", num)]);
    }

    /// <summary>null, or the message refusing an edit of an order that
    /// awaits a fiscal-first pay.</summary>
    public string? FiscalFirstEditRefusal(string? locationId, string? orderId)
        => locationId is [_, ..] && orderId is [_, ..] && FiscalFirstAwaitingOf(locationId, orderId) is not null
            ? FiscalFirstT.LinePaid : null;

    /// <summary>
    /// Raise the taking UI's refusal for the target order — false when
    /// the screen may proceed.
    /// </summary>
    public bool FiscalFirstLocked()
    {
        var r = FiscalFirstEditRefusal(T.TargetOrder?.LocationId, T.TargetOrder?.OrderId);
        if (r is null) return false;
        // The refusal is shown as the taking error, and true tells the screen to stop.
        SetTaking(t => t with { Error = r });
        return true;
    }

    private void FiscalFirstSaveSafe(FiscalFirstPending p, string what)
    {
        // Only IO and access errors fall back to memory. Any other exception propagates.
        try { FiscalFirstSave(p); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _o.OnError?.Invoke(e, what);
            // A failed disk write keeps the pending in memory for the session.
            _fiscalFirstMem[p.LocationId + "/" + p.OrderId] = p;
        }
    }

    /// <summary>
    /// The refusal of a precheck entry on an order that is fiscal-first
    /// or awaits a fiscal-first pay — or null.
    /// </summary>
    public string? FiscalFirstEntryRefusal(PrecheckEntry entry,
        string? locationId, string? orderId, bool on)
    {
        // Both ids must be non-empty before the awaiting store is consulted.
        var awaiting = locationId is [_, ..] && orderId is [_, ..]
            && FiscalFirstAwaitingOf(locationId, orderId) is not null;
        // Refusal kinds other than LinePaid and Mixed let the entry proceed.
        return PosPrecheckFiscalRu.EntryRefusal(on || awaiting, on, awaiting, entry) switch
        {
            PrecheckEntryRefusal.LinePaid => FiscalFirstT.LinePaid,
            PrecheckEntryRefusal.Mixed => FiscalFirstT.Mixed,
            _ => null
        };
    }

    /// <summary>
    /// The checklist item for the awaiting orders, or null.
    /// </summary>
    public PrecheckChecklistItem? FiscalFirstChecklist(string? locationId, string? currentOrderId,
        System.Collections.Generic.IEnumerable<string> openOrderIds)
        => PosPrecheckFiscalRu.Checklist(FiscalFirstAwaiting(locationId), currentOrderId, openOrderIds);

    /// <summary>null: the switch goes ahead; otherwise the precheck stays
    /// open.</summary>
    public string? FiscalFirstSwitchRefusal(string? locationId, string? orderId, bool persisted)
        => PosPrecheckFiscalRu.BlocksSwitch(
            locationId is [_, ..] && orderId is [_, ..]
                && FiscalFirstAwaitingOf(locationId, orderId) is not null, persisted)
            ? FiscalFirstT.UnsavedSwitch : null;

    public bool HasOpenVisitOrder(string rsvId) => OpenVisitOrder(rsvId) is not null;

    private OrderSummary? OpenVisitOrder(string rsvId)
    {
        var orders = _orders.Orders.Orders;
        // Only visit-order ids for slots 0 to 5 are checked, in slot order. An order in any later
        // slot is never found.
        for (var i = 0; i < 6; i++)
        {
            var id = ReservationPreorder.VisitOrderId(rsvId, i);
            // Ids are compared ignoring case. Void and settled orders do not count as open.
            var hit = orders.FirstOrDefault(x =>
                string.Equals(x.OrderId, id, StringComparison.OrdinalIgnoreCase)
                && !ReservationPreorder.Void(x.Status)
                && !ReservationPreorder.Settled(x.Status, x.PaymentStatus));
            if (hit is not null)
                return hit;
        }
        return null;
    }
}

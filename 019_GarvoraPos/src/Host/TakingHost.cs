using Garvora.Orders.Hall;
using Garvora.Pos.Controller;
using Garvora.Pos.Scan;

namespace Garvora.Pos.Host;

/// <summary>
/// The taking seat wrapping the one <see cref="PosOrderController"/> that is the taking core. It
/// begins a ticket at the counter, at a table or on an existing order, each returning false while a
/// payment is in flight. It also parks a ticket, saves a bill and keeps it open, hands over an order
/// after pay, starts an exchange and forwards scans.
/// </summary>
public sealed class TakingHost
{
    private readonly PosOrderController _ctl;
    /// <summary>
    /// Asked afresh on every call rather than cached, because a payment can begin or end between
    /// calls and during an awaited submit.
    /// </summary>
    private readonly Func<bool> _isPaying;
    private readonly Func<IReadOnlyList<Garvora.Core.Models.OrderSummary>> _feed;
    private readonly Func<string, string?> _orderFolder;
    private readonly Action<string, string> _handOverAfterPay;

    public TakingHost(PosOrderController ctl, Func<bool> isPaying,
                      Func<IReadOnlyList<Garvora.Core.Models.OrderSummary>> feed,
                      Func<string, string?> orderFolder, Action<string, string> handOverAfterPay)
    {
        _ctl = ctl;
        _isPaying = isPaying;
        _feed = feed;
        _orderFolder = orderFolder;
        _handOverAfterPay = handOverAfterPay;
    }

    /// <summary>The one shared taking core this seat drives.</summary>
    public PosOrderController Controller => _ctl;

    /// <summary>
    /// Begin a new ticket at the counter. Returns false (and starts nothing) while a payment is in
    /// flight, so the check being paid is not lost to a fresh ticket mid-sale.
    /// </summary>
    public bool NewTicket()
    {
        if (_isPaying()) return false;
        _ctl.StartNewOrder();
        return true;
    }

    /// <summary>
    /// Submit the ticket without keeping it open. Once the submit yields an order, and no ticket is
    /// active and no payment is in flight, a fresh ticket starts at the location the submitted
    /// ticket was bound to.
    /// </summary>
    public async Task<SubmitResult> ParkAsync(CancellationToken ct = default)
    {
        // Read before the submit, so the follow-up ticket returns to the submitted ticket's
        // location whatever the taking state holds once the submit completes.
        var locationId = _ctl.Taking.Value.Location?.Id;
        var result = await _ctl.SubmitTicketAsync(ct, false, false);
        // All three must hold. No order means nothing was parked, and an active ticket or a
        // payment begun during the await must not be replaced.
        if (result.OrderId is not null && !_ctl.Taking.Value.Active && !_isPaying())
            _ctl.StartNewOrder(locationId: locationId);
        return result;
    }

    /// <summary>
    /// Submit the ticket and keep the bill open on this device. Returns <see cref="BillSave.Failed"/>
    /// when the ticket has no location, is already submitting, a payment is in flight, or the submit
    /// yields no order. Returns <see cref="BillSave.Elsewhere"/> when a ticket became active or a
    /// payment started while the submit was out. When the submit was queued offline, a fresh ticket
    /// starts at the same location and <see cref="BillSave.Queued"/> is returned. Otherwise the saved
    /// order — the feed's row when it has one — is opened for adding items.
    /// </summary>
    public async Task<BillSave> SaveBillAsync(CancellationToken ct = default)
    {
        var t = _ctl.Taking.Value;
        if (t.Location is not { } loc || t.Submitting || _isPaying()) return BillSave.Failed;
        var result = await _ctl.SubmitTicketAsync(ct, false, true);
        if (result.OrderId is not { } orderId) return BillSave.Failed;
        // Checked again after the await. Work started on this device while the submit was out
        // wins, so the bill is not opened over it.
        if (_ctl.Taking.Value.Active || _isPaying())
            return BillSave.Elsewhere;
        // A queued submit is not opened for adding items; the till moves on to a fresh ticket at
        // the same location.
        if (result.Offline)
        {
            _ctl.StartNewOrder(locationId: loc.Id);
            return BillSave.Queued;
        }
        var feedRows = _feed();
        var echoed = t.TargetOrder is { } target && string.Equals(target.OrderId, orderId, StringComparison.OrdinalIgnoreCase)
            ? target
            : NewBill(orderId, t, loc);
        var bill = FreshOrder(feedRows, echoed);
        _ctl.StartAddItems(bill);
        return new BillSave(bill, BillSaveKind.Opened);
    }

    /// <summary>
    /// The bill a Save-Bill stands in with until the feed knows it: the subtotal lowered by the
    /// check's discount and raised by its service fee and check-level tax add-on, with no waiter.
    /// </summary>
    public static Garvora.Core.Models.OrderSummary NewBill(
        string orderId, TakingUi t, Garvora.Core.Models.LocationInfo loc) =>
        new(orderId, 0, loc.Id, "new",
            t.Subtotal - t.CheckDiscountAmount + CheckoutLogic.TicketServiceFee(t)
                       + (CheckoutLogic.TicketAddOnTax(t)?.Amount ?? 0), 0, null, null,
            t.Table?.Id, t.Table?.Name, (int)Math.Ceiling(t.Lines.Sum(l => l.Quantity)),
            false, Array.Empty<Garvora.Core.Models.ItemIdRef>(), t.Locale, t.OrderType,
            null, null, 0, null, null, null, null, null, false, t.Guests, null, t.TabName);

    /// <summary>
    /// Begin a ticket at a specific hall table with the location threaded on. Returns false while
    /// a payment is in flight.
    /// </summary>
    public bool StartOrderAt(TableCode table, string? locationId)
    {
        if (_isPaying()) return false;
        _ctl.StartNewOrder(table, locationId);
        return true;
    }

    /// <summary>Fill an existing order, using the feed's row for it when there is one.</summary>
    public bool OpenOrder(Garvora.Core.Models.OrderSummary o)
    {
        if (_isPaying()) return false;
        _ctl.StartAddItems(FreshOrder(_feed(), o));
        return true;
    }

    /// <summary>
    /// Run the after-pay handover for an order with its location's folder, then open that order
    /// for adding items. Returns false while a payment is in flight.
    /// </summary>
    public bool HandOverAfterPay(Garvora.Core.Models.OrderSummary o)
    {
        if (_isPaying()) return false;
        // The handover runs before the order is opened for adding items.
        _handOverAfterPay(o.OrderId, _orderFolder(o.LocationId));
        _ctl.StartAddItems(FreshOrder(_feed(), o));
        return true;
    }

    /// <summary>
    /// Start an exchange for a refunded receipt; a fresh ticket follows unless a payment is in flight.
    /// </summary>
    public void StartExchange(string refundReceiptId)
    {
        // The exchange starts even during a payment; only the fresh ticket is held back.
        _ctl.StartExchange(refundReceiptId);
        if (!_isPaying())
            _ctl.StartNewOrder();
    }

    public Task<ScanFeedback> HandleScanAsync(string code, CancellationToken ct = default)
        => _ctl.HandleScanAsync(code, ct);

    /// <summary>
    /// The hall's own code for a table, or, when the hall has none, a new code with no discount
    /// named after the given name (or the id when the name is blank).
    /// </summary>
    public static TableCode TableFor(string codeId, IReadOnlyList<TableCode> hallCodes, string? locationId, string? name = null)
        => hallCodes.FirstOrDefault(c => c.Id == codeId)
           ?? new TableCode(codeId, string.IsNullOrWhiteSpace(name) ? codeId : name!, locationId ?? "", false, "percentage", 0);

    /// <summary>
    /// The feed's own row for a selected order; the picked row stands in until the feed has it.
    /// </summary>
    public static Garvora.Core.Models.OrderSummary FreshOrder(
        IReadOnlyList<Garvora.Core.Models.OrderSummary> feed, Garvora.Core.Models.OrderSummary o)
        => feed.FirstOrDefault(x => string.Equals(x.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase)) ?? o;

}

/// <summary>
/// The taking host's Save-Bill result, with the opened bill's row riding along where there is one.
/// </summary>
public sealed record BillSave(Garvora.Core.Models.OrderSummary? Bill, BillSaveKind Kind)
{
    /// <summary>
    /// These shared instances carry no bill. Records compare by value, so any BillSave with a null
    /// bill and the same kind equals them.
    /// </summary>
    public static BillSave Failed { get; } = new(null, BillSaveKind.Failed);
    public static BillSave Queued { get; } = new(null, BillSaveKind.Queued);
    public static BillSave Elsewhere { get; } = new(null, BillSaveKind.Elsewhere);
}

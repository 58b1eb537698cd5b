using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Pos.Card;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Scan;
using T = Garvora.Orders.Taking;

namespace Garvora.Pos.Host;

/// <summary>The checkout sheet's model. <see cref="SheetKey"/> lets the panel rebuild only
/// when the open sheet changes.</summary>
public sealed record CheckoutUi
{
    /// <summary>The paying state. Null when not paying.</summary>
    public PayingState? Paying { get; init; }
    /// <summary>The shared gift card's sheet state.</summary>
    public GiftCardUiState GiftCard { get; init; } = new();
    /// <summary>The shared debt customer card's state.</summary>
    public DebtUiState Debt { get; init; } = new();
    /// <summary>The shared corporate card's state.</summary>
    public CorporateUiState Corporate { get; init; } = new();
    /// <summary>A payment operation in progress. Null when none is in progress.</summary>
    public PaymentProgress? Progress { get; init; }
    /// <summary>The result's currency.</summary>
    public string ResultCurrency { get; init; } = "";
    /// <summary>A counter so the panel rebuilds only when the open sheet changes.</summary>
    public int SheetKey { get; init; }
    /// <summary>The card terminal, when there is one.</summary>
    public TerminalInfo? Terminal { get; init; }
    /// <summary>The sheet is open — paying, or a payment in progress.</summary>
    public bool Open => Paying is not null || Progress is not null;
}

/// <summary>The acting cashier: subject, name, role and an optional ticket.</summary>
public sealed record CheckoutActor(string Sub, string Name, string Role, string? Ticket = null);

/// <summary>The tender chosen at pay: tip, method, shift, cashier and cash received.</summary>
public sealed record PayChoice(double Tip, string Method, string? ShiftId = null,
    string? CashierSub = null, double? CashReceived = null);

/// <summary>The portable pieces both front ends' approval handlers share: the approval
/// shape and the permission shape, mapped into the orders shapes.</summary>
public static class TakingApprovals
{
    /// <summary>The receipt approval, mapped into the orders shape.</summary>
    public static T.ReceiptApproval? ToTaking(ReceiptApproval? a) => a is null ? null
        : new T.ReceiptApproval { BySub = a.BySub, ByName = a.ByName, ByRole = a.ByRole,
            Kind = a.Kind, Detail = a.Detail, At = a.At, Ticket = a.Ticket };

    /// <summary>The local permission shape, mapped into the orders shape.</summary>
    public static T.RolePermissions? ToTaking(RolePermissions? p) => p is null ? null
        : new T.RolePermissions(p.MaxDiscountPercent, p.CanVoid, p.CanRefundWithoutReceipt,
            p.CanApprove);
}

/// <summary>
/// The order actions and scans every front end drives through its
/// <see cref="PosOrderController"/>. Each order action is declined while paying.
/// </summary>
public sealed class TakingHost
{
    /// <summary>
    /// The host is handed delegates rather than values, so the paying state, the feed and the
    /// folders are read fresh at each call and never cached here.
    /// </summary>
    public TakingHost(PosOrderController ctl, Func<bool> isPaying,
        Func<IReadOnlyList<OrderSummary>> feed, Func<string, string?> orderFolder,
        Action<string?, string?> handOverAfterPay)
    {
        Controller = ctl; _isPaying = isPaying;
        _feed = feed; _orderFolder = orderFolder; _handOverAfterPay = handOverAfterPay;
    }

    /// <summary>
    /// The same controller every front end drives, so actions taken from any front end land on one
    /// order state.
    /// </summary>
    public PosOrderController Controller { get; }

    /// <summary>A fresh ticket with no table. Declined while paying.</summary>
    public bool NewTicket()
    {
        // Checking first leaves the current order untouched when the action is declined, and the
        // false return tells the front end that nothing happened.
        if (_isPaying()) return false;
        Controller.StartNewOrder();
        return true;
    }

    /// <summary>A fresh ticket at <paramref name="table"/> in its location. Declined while
    /// paying.</summary>
    public bool StartOrderAt(TableCode table, string? locationId)
    {
        // Declined for the same reason as a new ticket: starting an order mid-payment would
        // replace the order being paid.
        if (_isPaying()) return false;
        Controller.StartNewOrder(table, locationId);
        return true;
    }

    /// <summary>Opens a saved order for adding items, using the feed's freshest copy.
    /// Declined while paying.</summary>
    public bool OpenOrder(OrderSummary o)
    {
        // Opening another order while paying would swap out the order under payment, so it is
        // refused.
        if (_isPaying()) return false;
        // The caller's summary may be stale, so the feed's copy wins whenever it holds the same
        // order id.
        Controller.StartAddItems(FreshOrder(_feed(), o));
        return true;
    }

    /// <summary>Hands a settled order over with its location's order folder, then reopens
    /// the feed's copy for adding items. Declined while paying.</summary>
    public bool HandOverAfterPay(OrderSummary o)
    {
        // The guard comes before the hand-over, so nothing is handed over while a payment is
        // underway.
        if (_isPaying()) return false;
        // The hand-over runs before the order is reopened, so adding items never starts on an
        // order that has not been handed over. The folder comes from the order's location and may
        // be null when that location has none.
        _handOverAfterPay(o.OrderId, _orderFolder(o.LocationId));
        // The feed is read again after the hand-over rather than before, and the order is matched
        // on its id ignoring case. When the feed lacks the order, the summary passed in is
        // reopened as it is.
        Controller.StartAddItems(FreshOrder(_feed(), o));
        return true;
    }

    /// <summary>Starts an exchange for a refund receipt; a fresh ticket follows unless
    /// paying.</summary>
    public void StartExchange(string refundReceiptId)
    {
        // The exchange starts even while paying, unlike the other order actions. Only the fresh
        // ticket that follows is withheld until the payment ends.
        Controller.StartExchange(refundReceiptId);
        if (!_isPaying()) Controller.StartNewOrder();
    }

    /// <summary>A scan at the ticket.</summary>
    public Task<ScanFeedback> HandleScanAsync(string code,
        CancellationToken ct = default) => Controller.HandleScanAsync(code, ct);

    /// <summary>The table code the hall list carries for <paramref name="codeId"/>, or a
    /// stand-in built from it.</summary>
    public static TableCode TableFor(string codeId, IReadOnlyList<TableCode> hallCodes,
        string locationId, string? name = null) =>
        hallCodes.FirstOrDefault(c => c.Id == codeId)
            ?? new TableCode(codeId, string.IsNullOrWhiteSpace(name) ? codeId : name,
                locationId ?? "", false, "percentage", 0);

    /// <summary>The feed's copy of the order, matched on the orderId alone, ignoring case.
    /// Falls back to the given order.</summary>
    public static OrderSummary FreshOrder(IReadOnlyList<OrderSummary> feed, OrderSummary o) =>
        feed.FirstOrDefault(x => string.Equals(x.OrderId, o.OrderId,
            StringComparison.OrdinalIgnoreCase)) ?? o;

    private readonly Func<bool> _isPaying;
    private readonly Func<IReadOnlyList<OrderSummary>> _feed;
    private readonly Func<string, string?> _orderFolder;
    /// <summary>
    /// Receives the order id first and the order folder second. Either may be null.
    /// </summary>
    private readonly Action<string?, string?> _handOverAfterPay;
}

/*
 * Checks the till's pay page end to end: a ticket is rung up and checked out on a shift opened
 * with a cash float, cash tender is checked against the amount due, the sale is paid in cash, and
 * the open shift's X report is read back. `CashConfirms` repeats the page's cash-button logic,
 * working out the amount due from the controller's quote and then asking
 * `CheckoutLogic.CanConfirm` about the cash received.
 */
using Garvora.Orders.Pay;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;

namespace Garvora.Tests.PosPages;

/// <summary>What the till's pages (030) run, through the 019 classes they call, composed as <c>PosMode</c> composes
/// them (<see cref="PosSeat"/>) over the owner's orders on moto's S3 and the backend stand-in.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosPagesJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    /// <summary>
    /// An empty option map, passed as the chosen options of each added line.
    /// </summary>
    private static readonly Dictionary<string, string> NoOptions = [];

    /// <summary>The pay page's cash button: the cash due from the controller's quote, then
    /// <see cref="CheckoutLogic.CanConfirm"/> on what was received.</summary>
    private static bool CashConfirms(PosSeat seat, double received)
    {
        // This is only valid after `CheckoutAsync` has set `Paying`.
        var paying = seat.Checkout.State.Value.Paying!;
        // The amount due comes from the controller's `PayQuote` for cash with no tip, so any cash
        // discount is already in `Payable`.
        var due = CheckoutLogic.Figures((method, tip) => seat.Controller.PayQuote(paying.Order, method, tip, paying.CashDiscountPercent),
            paying.Order.TotalAmount, paying.CashDiscountPercent, "cash", null, "").Payable;
        // In the test below, due is 8: receiving 1 is refused and receiving 10 is accepted.
        return CheckoutLogic.CanConfirm(false, false, "cash", CashTender.Resolve(received, due));
    }

    [Fact]
    public async Task ShortCashIsRefusedAndTheXReportOfTheOpenShiftSumsItsCashSaleAndFloat()
    {
        await using var seat = await PosSeat.OpenAsync(rig, "till-pages");
        // The float of 50 opened here is part of the expected cash of 58 checked at the end.
        var shift = await seat.Controller.OpenShiftAsync(OrdersRig.LocationId, 50, null, CancellationToken.None, null);
        Assert.True(seat.Taking.NewTicket());
        seat.Controller.AddLine(PosSeat.Dish("soup", "Soup", 8), NoOptions, [], 1);
        await seat.Checkout.CheckoutAsync();
        // The order must be through the pipeline before the monitor can open it.
        await rig.Pipeline.DrainAsync();
        seat.Monitor.OpenOrder(seat.Checkout.State.Value.Paying!.Order);
        await PosSeat.UntilAsync(() => seat.Monitor.Detail.Order is not null);

        Assert.False(CashConfirms(seat, 1));
        Assert.True(CashConfirms(seat, 10));
        await seat.Checkout.ConfirmAsync(new PayChoice(0, "cash", shift.Id, shift.Cashier.Sub, CashReceived: 10));
        // Waiting on either outcome stops a failed payment from hanging the test.
        await PosSeat.UntilAsync(() => seat.Checkout.State.Value.Progress is PaymentProgress.Done { ReceiptRecorded: not null } or PaymentProgress.Failed);
        Assert.True(Assert.IsType<PaymentProgress.Done>(seat.Checkout.State.Value.Progress).ReceiptRecorded);

        var x = await seat.Controller.XReportAsync(OrdersRig.LocationId);
        Assert.Equal((shift.Id, false), (x.Shift.Id, x.Provisional));
        // Expected cash 58 is the float of 50 plus the cash sale of 8.
        Assert.Equal((1, 8d, 58d), (x.Report.OrdersCount, x.Report.Cash.Total, x.Report.ExpectedCash));
    }
}

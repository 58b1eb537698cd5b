/*
 * Pays a cash sale at a newly opened till and then finds it in the receipts history that the till
 * reads from the location's receipts mirror. The pipeline runs only while the sale is paid, and
 * the drain afterwards lets the mirror catch up before the history is opened.
 */
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosTill;

namespace Garvora.Tests.PosReceipts;

/// <summary>The till's receipts history over the location's receipts mirror, which the order pipeline stand-in keeps
/// on moto's S3 from the receipts recorded at the backend stand-in.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosReceiptsJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    [Fact]
    public async Task ACashSalePaidAtTheTillIsInTheReceiptsHistoryWithItsLinesAndTotal()
    {
        await using var till = await TillRig.OpenAsync(rig, "till-h");
        var shift = await till.Controller.OpenShiftAsync(OrdersRig.LocationId, 0, null, CancellationToken.None);
        await using (rig.Pipeline.Start())
        {
            await till.RingUpAsync("Pie", 7.5);
            await till.Checkout.ConfirmAsync(new PayChoice(0, "cash", shift.Id, till.Actor.Sub, CashReceived: 10));
            Assert.True((await till.PaidAsync()).ReceiptRecorded);
        }
        await rig.Pipeline.DrainAsync();

        using var history = await till.Controller.OpenReceiptsHistoryAsync(OrdersRig.LocationId);
        Assert.NotNull(history);
        // Receipts from other tests share the mirror, so this sale is picked out by the test's own
        // shift id.
        var sale = Assert.Single(history.QueryPage(new ReceiptFilter()).Items, s => s.Receipt.ShiftId == shift.Id).Receipt;
        // Receiving 10 for a 7.5 pie gives change of 2.5.
        Assert.Equal(("sale", "cash", 7.5, 2.5), (sale.Type, sale.PayMethod, sale.Total, sale.Change));
        var line = Assert.Single(history.Details(sale.Id)!.Items);
        Assert.Equal(("Pie", 1.0, 7.5), (line.Name, line.Qty, line.LineTotal));
    }
}

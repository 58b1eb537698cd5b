/*
 * Drives the till's order controller end to end against the shared OrdersRig. Each test opens its
 * own PosTill under a distinct station name and acts through PosOrderController. It then drains
 * the rig's pipeline before reading the stored order back. One test takes a counter order with a
 * modifier through the kitchen and a cash payment with its fiscal sale. One records a card receipt
 * and refunds part of it, and one merges a scanned bill into the bill on the ticket. The class
 * fixture shares the rig, so bridge sales pile up across tests, and the refund test counts them
 * first.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;
using Garvora.Orders.Pay;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;

namespace Garvora.Tests.PosController;

/// <summary>The till's order-taking core (019 Controller) over the owner's orders on moto's S3, the order pipeline
/// stand-in, the backend stand-in and the fiscal register of the hardware bridge stand-in.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosControllerJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    /// <summary>
    /// Empty option map for dishes chosen with no options; shared by every test and never written
    /// to.
    /// </summary>
    private static readonly Dictionary<string, string> NoOptions = [];

    [Fact]
    public async Task ACounterOrderWithAModifierGoesToTheKitchenAndIsPaidInCashWithItsReceiptAndFiscalSale()
    {
        // A station name of its own keeps this till's journals and saga folder apart from the
        // other tests'.
        await using var till = await PosTill.OpenAsync(rig, "till-c1");
        var c = till.Controller;
        // A null first argument starts a counter order with no table, at the rig's location.
        c.StartNewOrder(null, OrdersRig.LocationId);
        var soup = PosSeat.Dish("soup", "Soup", 6);
        // One modifier group with a single option priced 1, so a soup at 6 with cheese comes to 7.
        soup.Modifiers = [new CdnModifierGroup { Id = "extra", Name = "Extra", Options = [new CdnModifierOption { Id = "cheese", Name = "Cheese", Price = 1 }] }];
        c.AddLine(soup, NoOptions, [], 1, modifiers: new Dictionary<string, IReadOnlyList<string>> { ["extra"] = ["cheese"] });
        // Two teas at 2 each add 4, making the ticket 7 + 4 = 11.
        c.AddLine(PosSeat.Dish("tea", "Tea", 2), NoOptions, [], 2);

        // Submitting only hands the ticket on; the kitchen view exists once the pipeline has
        // processed it.
        var sent = await c.SubmitTicketAsync();
        Assert.NotNull(sent.OrderId);
        await rig.Pipeline.DrainAsync();
        var kitchen = (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, sent.OrderId!))!;
        Assert.Equal(["Soup", "Tea"], kitchen.Items.Select(i => i.ItemName).Order());
        // Traced total: soup 6 + cheese 1 + tea 2 × 2 = 11, so the modifier price is carried into
        // the line totals.
        Assert.Equal(11, kitchen.Items.Sum(i => i.TotalPrice));

        // Writes the order into the owner's aggregate as new with total 11 and refreshes,
        // returning its summary.
        var order = (await till.ListAsync((sent.OrderId!, "new", 11))).Single();
        // The detail is opened and awaited first, so the host holds this order when payment
        // starts.
        await till.OpenDetailAsync(order);
        var stages = new List<PayStage>();
        // Cash of 20 against 11; every stage the payment reports is appended to the list in order.
        await c.PayOrderAsync(new PosPayRequest(order, 0, "cash", CashReceived: 20), stages.Add);

        Assert.Contains(new PayStage.Receipt(true), stages);
        // The canon confirmation runs in the background and may add its Paid stage after the fiscal one.
        var fiscal = Assert.Single(stages.OfType<PayStage.Fiscal>());
        Assert.True(fiscal.Outcome.Ok, fiscal.Outcome.Error);
        // The last bridge sale is this payment's, since nothing else in this test sells.
        var sale = rig.Bridge.Sales.Last();
        var payment = Assert.Single(((JsonArray)sale["payments"]!).OfType<JsonObject>());
        Assert.Equal("cash", (string?)payment["mode"]);
        // The fiscal amount is in minor units: 11 × 100 = 1100.
        Assert.Equal(1100, (double)payment["amount"]!);
        // A second drain lets the paid status reach the stored order before it is read.
        await rig.Pipeline.DrainAsync();
        Assert.Equal("paid", (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, sent.OrderId!))!.PaymentStatus);
    }

    [Fact]
    public async Task ARefundByReceiptRunsTheRefundSagaThroughTheRegistryAndTheFiscalRegister()
    {
        await using var till = await PosTill.OpenAsync(rig, "till-c2");
        // Records a card sale of two soups at 6 (12) with no order behind it, giving a receipt to
        // refund.
        var sale = await till.Controller.RecordBackfillReceiptAsync(new RecordReceiptInput
        {
            LocationId = OrdersRig.LocationId,
            Items = [new ReceiptItemInput("soup", "Soup", "", 2, 6, 12)],
            Subtotal = 12,
            Total = 12,
            Currency = "USD",
            PayMethod = ReceiptPayMethod.Card,
            Type = ReceiptType.Sale,
        });
        // Bridge sales are counted now so the refund's own sale can be picked out with Skip
        // afterwards.
        var sales = rig.Bridge.Sales.Count;

        // Refunds quantity 1 of line index 0, so 1 × 6 = 6 is expected back.
        var outcome = await till.Controller.RefundSaleAsync(OrdersRig.LocationId, null, sale.Id, sale,
            new Dictionary<int, double> { [0] = 1 }, false, false, "cold", ReceiptPayMethod.Card, null, null, default);

        Assert.True(outcome.Saga!.Complete);
        Assert.Equal(sale.Id, outcome.Refund.OriginalReceiptId);
        // Math.Abs keeps the check to the amount, whatever sign the refund total carries.
        Assert.Equal(6, Math.Abs(outcome.Refund.Total));
        Assert.True(outcome.Fiscal.Ok, outcome.Fiscal.Error);
        var refund = rig.Bridge.Sales.Skip(sales).Single();
        Assert.Equal("refund", (string?)refund["kind"]);
        // A finished saga leaves nothing to resume.
        Assert.Empty(till.RefundSagas.All());
        // More than the sale still holds is refused by the registry.
        await Assert.ThrowsAsync<RefundExceedsException>(() => till.Controller.RefundSaleAsync(OrdersRig.LocationId, null,
            sale.Id, sale, new Dictionary<int, double> { [0] = 2 }, false, true, "cold", ReceiptPayMethod.Card, null, null, default));
    }

    [Fact]
    public async Task AScannedBillIsMergedIntoTheBillOnTheTicket()
    {
        // Two orders of one line each: the one to be scanned (soup 6) and the one on the ticket
        // (tea 2).
        var scannedId = await rig.PlaceAsync("new", ("a1", "Soup", 6, false));
        var currentId = await rig.PlaceAsync("new", ("b1", "Tea", 2, false));
        await using var till = await PosTill.OpenAsync(rig, "till-c3");
        var listed = await till.ListAsync((scannedId, "new", 6), (currentId, "new", 2));
        till.Controller.StartAddItems(listed[1]);
        // Waits until line b1 has loaded into the ticket, either as a draft line or as a sent one.
        await PosSeat.UntilAsync(() => till.Controller.Taking.Value.Lines.Concat(till.Controller.Taking.Value.SentLines).Any(l => l.LineId == "b1"));

        // Encode yields the code a scanner would read off the scanned order's printed bill.
        var check = till.Controller.BillScanOf(BillScanCode.Encode(scannedId))!;
        Assert.Equal(BillScanAction.OfferMerge, check.Action);
        Assert.Equal(scannedId, check.Found!.OrderId, ignoreCase: true);

        var outcome = await till.Controller.MergeScannedBillAsync(check.Found, check.Current!);
        Assert.IsType<MoveLinesOutcome.Done>(outcome);
        await rig.Pipeline.DrainAsync();
        // The surviving order is the one on the ticket; after the merge it holds both dishes.
        var merged = (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, currentId))!;
        Assert.Contains(merged.Items, i => i.ItemName == "Soup");
        Assert.Contains(merged.Items, i => i.ItemName == "Tea");
    }
}

using Garvora.LanBridge.Stub;
using Garvora.Orders.Pay;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;

namespace Garvora.Tests.PosTill;

/// <summary>The till's composition (<see cref="TillRig"/>): shifts and receipts through its journal to the staff
/// backend stand-in, card sales on the paired LAN bridge stand-in's terminal, order writes through the journal's
/// signal sink to the order pipeline stand-in on moto's S3.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosTillJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    [Fact]
    public async Task AShiftIsOpenedAndClosedThroughTheJournalAndItsZReportIsMade()
    {
        await using var till = await TillRig.OpenAsync(rig, "till-z");

        var opened = await till.Controller.OpenShiftAsync(OrdersRig.LocationId, 100, null, CancellationToken.None);
        // The backend answered the open: the shift carries the id it gave, not the journal's local one.
        Assert.StartsWith("cs", opened.Id);
        Assert.False(opened.Pending);

        var closed = (await till.Controller.CloseShiftAsync(OrdersRig.LocationId, opened.Id, 100, null, CancellationToken.None, extras: null))!;
        Assert.Equal("closed", closed.Status);
        var z = ShiftLedger.CashReportOf(closed, till.Ledger.Report(closed, 100), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.Equal(opened.Id, z.ShiftId);
        Assert.Equal(100, z.ExpectedCash);
        Assert.True(till.TillSync.Status.IsIdle);
    }

    [Fact]
    public async Task ASecondCardSaleAtTheVenueIsChargedAtThePairedTerminal()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var bridge = await LanBridgeStub.StartAsync("2468");
        await using var till = await TillRig.OpenAsync(rig, "till-c", await TillRig.PairAsync(bridge, "2468"));

        foreach (var price in new[] { 6.0, 4.0 })
        {
            await till.RingUpAsync("Tea", price);
            Assert.NotNull(till.Checkout.State.Value.Terminal);
            await till.Checkout.ConfirmAsync(new PayChoice(0, "card"));
            Assert.Equal("card", (await till.PaidAsync()).Method);
            till.Checkout.CloseResult();
        }
        Assert.Equal([600L, 400L], PosDevices.For(bridge.Port).Terminal.Charges.Select(c => (long)c["amountMinor"]!).Order().Reverse());
    }

    [Fact]
    public async Task AnOrderWrittenWhileTheBackendIsDownArrivesWithItsVenueWhenItIsBack()
    {
        await using var till = await TillRig.OpenAsync(rig, "till-o");
        await till.BackendDownAsync();
        Assert.True(till.Taking.NewTicket());
        till.Controller.AddLine(PosSeat.Dish("soup", "Soup", 6), new Dictionary<string, string>(), [], 2);

        var parked = await till.Taking.ParkAsync();
        Assert.NotNull(parked.OrderId);

        await till.BackendUpAsync();
        await using (rig.Pipeline.Start())
            await PosSeat.UntilAsync(() => till.TillSync.Status.Waiting == 0);
        await till.Monitor.RefreshAsync();
        var order = till.Monitor.Orders.Orders.Single(o => string.Equals(o.OrderId, parked.OrderId, StringComparison.OrdinalIgnoreCase));
        Assert.Equal(OrdersRig.LocationId, order.LocationId);
        var canon = (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, parked.OrderId!))!;
        Assert.Equal(2, canon.Items.Single().Quantity);
    }
}

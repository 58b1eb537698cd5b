/*
 * Checks that a ready pickup order leaves the till's handoff queue once it is marked handed over.
 * The fixture's pipeline runs for the length of the test, and an order with status ready and type
 * pickup is created at the rig's location. The till's monitor is refreshed in a loop until the
 * queue holds that order. The hand-over is then sent, and the same loop runs until the queue is
 * empty.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;
using Garvora.Tests.PosTill;

namespace Garvora.Tests.MenuCanon;

/// <summary>The till's ready queue: a pickup order marked handed over (<c>CheckoutHost.MarkHandedOverAsync</c>)
/// leaves it once the order pipeline stand-in has applied the change to the owner's order list.</summary>
[Collection(AuthCollection.Name)]
public sealed class ReadyQueueJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    [Fact]
    public async Task AnOrderHandedOverLeavesTheReadyQueue()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-h");
        var created = await rig.Actions.CreateOrderAsync(OrdersRig.Domain, "ord-pickup", new JsonObject
        {
            ["orderNumber"] = 31, ["locationId"] = OrdersRig.LocationId, ["status"] = "ready", ["orderType"] = "pickup",
            ["customerName"] = "Mara", ["items"] = new JsonArray(new JsonObject
            {
                ["lineId"] = "l1", ["itemId"] = "soup", ["itemName"] = "Soup", ["quantity"] = 1, ["itemPrice"] = 6, ["totalPrice"] = 6,
            }),
        }, OrdersRig.LocationId);
        Assert.True(created.Success, created.Error);
        // Recomputed from the monitor's current order list on every call, so each refresh inside
        // the polling loops can change the count.
        IReadOnlyList<Garvora.Core.Models.OrderSummary> Queue() => OmniOrders.HandoffQueue(till.Monitor.Orders.Orders, OrdersRig.LocationId);
        await UntilAsync(async () => { await till.Monitor.RefreshAsync(); return Queue().Count == 1; });

        // The ready queue sheet's button, for its one order.
        await till.Checkout.MarkHandedOverAsync(till.Monitor.OrderFolder(OrdersRig.LocationId), Queue()[0].OrderId);

        await UntilAsync(async () => { await till.Monitor.RefreshAsync(); return Queue().Count == 0; });
    }

    private static async Task UntilAsync(Func<Task<bool>> done)
    {
        // Checks done before each sleep and adds 100 ms per round, so after 150 rounds (15 000 ms)
        // the assertion fails with "timed out"; the time spent inside done is not counted.
        for (var waited = 0; !await done(); waited += 100)
        {
            Assert.True(waited < 15_000, "timed out");
            await Task.Delay(100);
        }
    }
}

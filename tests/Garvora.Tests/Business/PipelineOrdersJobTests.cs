/*
 * Places one completed order through OrderActionsRepository and runs OrderPipelineStub in the
 * background for the length of each test. It then checks that the order reaches the orders history
 * and that a refund on it reaches the finance figures. The pipeline works asynchronously, so
 * history reads poll until the order appears.
 */
using System.Text.Json.Nodes;
using Garvora.Auth.Orders;
using Garvora.Business.Analytics;
using Garvora.Business.Orders;
using Garvora.OrderPipeline.Stub;
using Garvora.Orders.Signals;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

/// <summary>Today's orders that went through the order pipeline (026's order writer, the pipeline stand-in on moto's
/// S3) in the back office's orders history, and a refund made there in its finance analytics.</summary>
[Collection(AuthCollection.Name)]
public sealed class PipelineOrdersJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    /// <summary>
    /// Handle of the running pipeline, set in InitializeAsync and disposed before the rig.
    /// </summary>
    private IAsyncDisposable _running = null!;
    public async Task InitializeAsync()
    {
        await _rig.InitializeAsync();
        var venue = new OrderActionsRepository(_rig.Owner.Storage, () => _rig.Brand.OrdersBucket);
        Assert.True((await venue.CreateOrderAsync("CAFE", "O1", new JsonObject
        {
            ["locationId"] = "loc-1", ["status"] = "completed", ["orderType"] = "dine_in", ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
            ["items"] = new JsonArray(new JsonObject { ["itemId"] = "soup", ["itemName"] = "Soup", ["quantity"] = 2, ["totalPrice"] = 30 }),
        }, "loc-1")).Success);
        // Start returns a handle that keeps the pipeline running until it is disposed.
        _running = new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket,
            _rig.Brand.DataBucket, await _rig.OwnerIdAsync(), new Uri(_rig.Brand.ApiBase)).Start();
    }
    public async Task DisposeAsync()
    {
        // The pipeline is stopped first, while the rig it reads through still exists.
        await _running.DisposeAsync();
        await _rig.DisposeAsync();
    }

    private async Task<HistoryRow> TodaysOrderAsync()
    {
        var history = new OrdersHistoryRepository(new SessionOrdersListAuth(_rig.Owner.Sessions), null, _rig.Owner.Http, zone: () => TimeZoneInfo.Utc);
        var query = new HistoryQuery(HistoryRange.Today, "loc-1", HistoryStatusGroup.All);
        // Polls up to 51 times, 100 ms apart, about five seconds in all. On the last pass,
        // Assert.Single fails if the order never arrived.
        for (var i = 0; ; i++)
        {
            var rows = (await history.LoadAsync(query, history.WindowFor(query), null)).Page.Rows;
            if (rows.Count > 0 || i == 50) return Assert.Single(rows);
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task An_order_through_the_pipeline_is_in_the_orders_history()
    {
        var row = await TodaysOrderAsync();
        // The one line of two soups at 30 gives a total of 30 and an item count of 1, so the count
        // is of lines, not quantities.
        Assert.Equal(("O1", "CAFE", 30d, 1), (row.OrderId, row.Domain, row.Total, row.ItemsCount));
    }

    [Fact]
    public async Task A_refund_made_in_the_back_office_is_counted_by_the_finance_analytics()
    {
        var row = await TodaysOrderAsync();
        var owner = await _rig.OwnerIdAsync();
        var refunds = new RefundController(new SessionRefundApi(_rig.Env, () => true, () => owner), () => 0);
        await refunds.RefreshRightAsync();
        // The refund is 1250 minor units out of 3000 remaining, in EUR.
        Assert.Null(await refunds.RunAsync(new RefundRequest(owner, row.LocationId, row.Domain, row.OrderId,
            Refunds.OpId(row.OrderId, 1250, 3000), 1250, "cold soup", RemainingBefore: 3000, Currency: "EUR"), _ => { }));

        var facts = await new FinanceRepository(_rig.Env, (bucket, key, ct) => _rig.Env.Transport.GetBytesAsync(bucket, key, ct), _rig.Root)
            .LoadAsync(["loc-1"]);
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var summary = FinanceMath.Summarize(facts!, FinanceMath.PeriodRange(FinanceMath.Period.D7, today), _ => "EUR", "loc-1");
        // The 1250 minor units show up as 12.5 EUR among the refunds of the seven days ending
        // today.
        Assert.Equal(12.5, summary.RefundsByCurrency["EUR"]);
    }
}

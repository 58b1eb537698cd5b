/*
 * Feeds five orders into the orders ingest, lists the week's finished ones for one location
 * through OrdersHistoryRepository, searches them by phone, and refunds one. The listing and the
 * phone search use the same query and its window. The refund reads its location, domain, id and
 * amount straight off a listed row.
 */
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Orders;
using Garvora.Auth.Yc;
using Garvora.Business.Orders;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

[Collection(AuthCollection.Name)]
public sealed class OrdersHistoryJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task The_weeks_closed_orders_of_a_venue_are_listed_and_one_is_refunded()
    {
        var ingest = new YcOrdersIngest(_rig.Brand, _rig.Owner.Sessions.CurrentIdTokenAsync, _rig.Owner.Http);
        var now = DateTimeOffset.UtcNow;
        // Each order is a create file under the domain's folder. Its number is the id after its
        // first four characters, so ord-1 gives 1.
        async Task OrderAsync(string id, string location, string status, double hoursAgo, double total, string phone = "+995 555 00 11 22") =>
            await ingest.PutAsync($"CAFE/{id}.order.create.json", Encoding.UTF8.GetBytes(new JsonObject
            {
                ["orderId"] = id, ["orderNumber"] = int.Parse(id[4..]), ["locationId"] = location, ["status"] = status,
                ["totalAmount"] = total, ["items"] = new JsonArray(new JsonObject { ["name"] = "Soup" }, new JsonObject { ["name"] = "Tea" }),
                ["createdAt"] = now.AddHours(-hoursAgo).ToString("O"), ["customer"] = new JsonObject { ["phone"] = phone },
            }.ToJsonString()));
        await OrderAsync("ord-1", "loc-1", "paid", 1, 25.5);
        await OrderAsync("ord-2", "loc-1", "completed", 2, 40, phone: "+995 555 99 88 77");
        await OrderAsync("ord-3", "loc-1", "cancelled", 3, 10);
        await OrderAsync("ord-4", "loc-2", "paid", 4, 15);
        // Of these, ord-3 is cancelled, ord-4 is at another location and ord-5 is ten days old.
        // That leaves ord-1 and ord-2 for the seven-day Done view of loc-1.
        await OrderAsync("ord-5", "loc-1", "paid", 24 * 10, 99);

        var history = new OrdersHistoryRepository(new SessionOrdersListAuth(_rig.Owner.Sessions), null, _rig.Owner.Http,
            zone: () => TimeZoneInfo.Utc);
        var query = new HistoryQuery(HistoryRange.D7, "loc-1", HistoryStatusGroup.Done);
        var page = (await history.LoadAsync(query, history.WindowFor(query), null)).Page;

        // Rows come newest first: ord-1, from an hour ago, before ord-2, from two hours ago.
        Assert.Equal(["ord-1", "ord-2"], page.Rows.Select(r => r.OrderId));
        Assert.Equal(("CAFE", "1", 2), (page.Rows[0].Domain, page.Rows[0].OrderNumber, page.Rows[0].ItemsCount));
        var total = OrdersHistoryCodec.Total(page.Rows, page.NextCursor is null, _ => "GEL")!;
        // The total is taken with no next cursor on the page: 25.5 + 40 = 65.5 GEL.
        Assert.Equal(65.5, total.ByCurrency["GEL"]);

        // The typed number, with dashes, is normalized before the search and finds only ord-2.
        var byPhone = await OrdersPhoneSearch.RunAsync(history, query, OrdersPhoneSearch.Normalize("+995 555 99-88-77")!, history.WindowFor(query), null);
        Assert.Equal("ord-2", Assert.Single(Assert.IsType<PhoneSearchOutcome.Found>(byPhone).Rows).OrderId);

        var owner = await _rig.OwnerIdAsync();
        var refunds = new RefundController(new SessionRefundApi(_rig.Env, () => true, () => owner), () => 0);
        await refunds.RefreshRightAsync();
        var row = page.Rows[1];
        // Row 1 is ord-2, with a total of 40 GEL, which ToMinor turns into 4000. It is refunded in
        // full, with that figure as both the amount and the remaining balance.
        var remaining = Refunds.ToMinor(row.Total, "GEL");
        RefundOutcome? done = null;
        Assert.Null(await refunds.RunAsync(new RefundRequest(owner, row.LocationId, row.Domain, row.OrderId,
            Refunds.OpId(row.OrderId, remaining, remaining), remaining, "wrong dish", RemainingBefore: remaining, Currency: "GEL"), o => done = o));
        Assert.Equal(4000, done!.AmountMinor);
    }
}

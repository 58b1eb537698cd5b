/*
 * Exercises the orders monitor controller against the rig's owner on S3. Orders are placed through
 * the rig, the owner's order aggregate is seeded by hand, and the monitor's writes only reach the
 * order canon when a test drains the rig's pipeline. MonitorAsync builds a fresh controller for
 * each test: it seeds a user profile with one active location, reads the aggregate file and turns
 * background polling off. As a result, lists change only on StartAsync, on refreshes, through an
 * attached live feed or through the monitor's own writes. Each test then compares the monitor's
 * list, detail, notices or conflicts with the canon read through rig.Orders.
 */
using System.Text.Json.Nodes;
using Garvora.Auth.Aws;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Orders.Confirm;
using Garvora.Orders.Data;
using Garvora.Orders.Logic;
using Garvora.Orders.State;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Orders.Monitor;

/// <summary>The live orders monitor as a host builds it: the owner's order aggregate and canons on moto's
/// S3, its writes as signals the order pipeline stand-in applies, and the backend stand-in's orders feed.</summary>
[Collection(AuthCollection.Name)]
public sealed class OrdersMonitorTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    /// <summary>
    /// The null-forgiving operator means every caller assumes the rig's owner is signed in and has
    /// an owner id.
    /// </summary>
    private async Task<string> OwnerAsync() => (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;

    /// <summary>The owner's order aggregate as the cloud keeps it (shorthand rows keyed by the canon's order id).</summary>
    private async Task WriteAggregateAsync(string orderId, string status) =>
        await rig.Owner.Storage.UploadTextAsync(rig.Brand.DataBucket, $"users/{await OwnerAsync()}/orders.user.json",
            new JsonObject
            {
                [orderId] = new JsonObject { ["o"] = "12", ["lo"] = OrdersRig.LocationId, ["st"] = status, ["q"] = "T1", ["qn"] = "Table 1", ["t"] = 6 },
            }.ToJsonString());

    /// <summary>
    /// Each call uploads the profile again and builds a new repository; the optional feed, list and
    /// trust arguments replace those parts for a single test.
    /// </summary>
    private async Task<OrdersMonitorController> MonitorAsync(IOrdersLiveFeed? feed = null, OrdersRepository? list = null,
        Func<bool, CancellationToken, Task<WriterTrust>>? trust = null)
    {
        var storage = rig.Owner.Storage;
        var sessions = rig.Owner.Sessions;
        var owner = await OwnerAsync();
        await storage.UploadTextAsync(rig.Brand.DataBucket, $"users/{owner}/userprofile.json",
            """{"name":"Nord","email":"owner@example.com","locations":{"loc-1":{"name":"Nord","domainName":"cafe-nord","active":true,"status":"active"}}}""");
        // The aggregate is read fresh from the data bucket on each list read; a missing file reads
        // as "{}", which lists no orders.
        var orders = new OrdersRepository(storage, sessions,
            async ct => await storage.DownloadTextAsync(rig.Brand.DataBucket, $"users/{owner}/orders.user.json", ct) ?? "{}",
            _ => Task.FromResult<(string, long)?>(null));
        // PollWhenNoLiveFeed false means that, without a feed, nothing refreshes the list in the
        // background.
        return new OrdersMonitorController(list ?? orders, new LocationsRepository(storage, sessions), new MenuNamesRepository(storage, sessions),
            rig.Actions, new OrdersText(), new OrdersMonitorOptions(PollWhenNoLiveFeed: false), feed, writerTrust: trust);
    }

    /// <summary>
    /// Builds the socket URL from the backend URL with the scheme switched to ws and the path set
    /// to /ws/orders; passing a second device's sessions opens the socket under that device's
    /// sessions.
    /// </summary>
    private GarvoraWebSocketClient Socket(Garvora.Auth.Session.SessionManager? sessions = null) => new(sessions ?? rig.Owner.Sessions,
        () => new UriBuilder(rig.Auth.BackendUrl) { Scheme = "ws", Path = "/ws/orders" }.Uri.ToString());

    /// <summary>
    /// Polls every 50 ms; the default of 10 000 ms allows 200 sleeps before "timed out", and the
    /// time spent inside done is not counted.
    /// </summary>
    private static async Task UntilAsync(Func<bool> done, int ms = 10_000)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < ms, "timed out");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task AnOrderWrittenOnOneDeviceIsListedByAnothersMonitorAndItsChangeArrivesLive()
    {
        // The other device: the owner signed in on a second installation, its monitor over the session's order list.
        var other = rig.Auth.Create(device: "second");
        await other.Gateway.SignInAsync(AuthRig.Email, AuthRig.Password);
        // PlaceAsync's id is upper-cased before every comparison with the monitor's lists and the
        // canon.
        var orderId = (await rig.PlaceAsync("new", ("l1", "Soup", 6, false))).ToUpperInvariant();
        var socket = Socket(other.Sessions);
        // OrdersRepository.ForSession(other) reads the list through the second installation's
        // session, so this monitor shares no list source with the first device.
        await using var monitor = await MonitorAsync(new WebSocketLiveFeed(socket), OrdersRepository.ForSession(other));

        await monitor.StartAsync();
        Assert.Equal("new", Assert.Single(monitor.Orders.Orders, o => o.OrderId == orderId).Status);
        Assert.Equal(OrdersRig.Domain, monitor.OrderFolder(OrdersRig.LocationId));

        // The kitchen marks the order ready; the pipeline's event reaches the open feed.
        await UntilAsync(() => socket.State == WsState.Connected);
        // The status change is only sent once the socket is connected, so the pipeline's event has
        // an open feed to reach.
        Assert.True((await rig.Actions.SetOrderStatusAsync(OrdersRig.Domain, orderId, "ready")).Success);
        await rig.Pipeline.DrainAsync();

        await UntilAsync(() => monitor.Orders.Orders.Any(o => o.OrderId == orderId && o.Status == "ready"));
        // A change that arrives through the feed also marks the order as highlighted.
        Assert.Contains(orderId, monitor.Orders.HighlightedOrders);
    }

    [Fact]
    public async Task AnOrderAcceptedItsItemChangedAndItCancelledAreWrittenAsSignalsAndConfirmedByTheCanon()
    {
        var orderId = (await rig.PlaceAsync("new", ("l1", "Soup", 6, false))).ToUpperInvariant();
        // Without this aggregate row the monitor's list would not contain the order, and the
        // Single lookups below would fail.
        await WriteAggregateAsync(orderId, "new");
        await using var monitor = await MonitorAsync();
        await monitor.StartAsync();
        var order = monitor.Orders.Orders.Single(o => o.OrderId == orderId);
        monitor.OpenOrder(order);
        // OpenOrder loads the detail asynchronously, so the test waits for it before acting on the
        // order.
        await UntilAsync(() => monitor.Detail.Order?.OrderId == orderId);

        await monitor.AcceptOrderAsync(order);
        // The list already shows in_progress before any drain, so the monitor's own list moves
        // ahead of the canon.
        Assert.Equal("in_progress", monitor.Orders.Orders.Single(o => o.OrderId == orderId).Status);
        await rig.Pipeline.DrainAsync();
        var canon = await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, orderId);
        // Verdict compares the drained canon with the expected move from new to in_progress;
        // Confirmed means the accept's signal was applied.
        Assert.Equal(CanonVerdict.Confirmed, ActionConfirm.Verdict(new ConfirmTarget.OrderStatus(orderId, "new", "in_progress"), canon));
        Assert.Equal("accepted", canon.Items.Single().WorkflowStatus);

        await monitor.ChangeItemStatusAsync(order, "l1", "ready");
        await rig.Pipeline.DrainAsync();
        canon = await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, orderId);
        Assert.Equal("ready", canon.Items.Single().WorkflowStatus);

        // The cancel is guarded by the status the list shows, which the canon holds by now.
        await monitor.CancelOrderAsync(order, "guest left");
        await rig.Pipeline.DrainAsync();
        Assert.Equal("cancelled", (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, orderId)).Status);

        // The read-backs agree with what was written: no unconfirmed notice is left once they are done.
        await Task.Delay(4_500);
        Assert.Empty(monitor.Notices);
    }

    [Fact]
    public async Task SeveralItemsStartedAtOnceMoveTheNewOrderInProgress()
    {
        var orderId = (await rig.PlaceAsync("new", ("l1", "Soup", 6, false), ("l2", "Tea", 3, false))).ToUpperInvariant();
        await WriteAggregateAsync(orderId, "new");
        await using var monitor = await MonitorAsync();
        await monitor.StartAsync();

        // Starting both lines at once must move the whole order, not only its items, from new to
        // in_progress in the canon.
        await monitor.ChangeItemsStatusAsync(monitor.Orders.Orders.Single(o => o.OrderId == orderId), ["l1", "l2"], "in_progress");
        await rig.Pipeline.DrainAsync();
        Assert.Equal("in_progress", (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, orderId)).Status);
    }

    [Fact]
    public async Task AnOrderOpenedAfterAnotherIsTheOneTheDetailShowsWhenTheEarlierReadLandsFirst()
    {
        var first = (await rig.PlaceAsync("new", ("l1", "Soup", 6, false))).ToUpperInvariant();
        var second = (await rig.PlaceAsync("new", ("l1", "Tea", 3, false))).ToUpperInvariant();
        await WriteAggregateAsync(first, "new");
        await using var monitor = await MonitorAsync();
        await monitor.StartAsync();
        var order = monitor.Orders.Orders.Single(o => o.OrderId == first);
        // The second order's read is held until the first one's has landed.
        var firstRead = new TaskCompletionSource();
        var secondGate = new TaskCompletionSource();
        // DocReader wraps every detail read: the second order's read blocks on secondGate, and the
        // first order's read sets firstRead once its text is in, so the earlier request always
        // lands first.
        monitor.OrdersRepository.DocReader = async (id, read, ct) =>
        {
            if (id == second) await secondGate.Task;
            var text = await read(ct);
            if (id == first) firstRead.TrySetResult();
            return text;
        };

        monitor.OpenOrder(order);
        // A copy of the first summary with only OrderId changed is enough to open the second
        // order's detail.
        monitor.OpenOrder(order with { OrderId = second });
        await firstRead.Task;
        await Task.Delay(300);
        // The second read is released 300 ms after the first one landed, giving the first result
        // time to be applied; the detail must still end on the second order.
        secondGate.SetResult();

        await UntilAsync(() => monitor.Detail is { Loading: false, Order: not null });
        Assert.Equal(second, monitor.Detail.Order!.OrderId);
    }

    [Fact]
    public async Task AStatusTheCanonNeverShowsIsRolledBackAndLeftAsANoticeWithItsRetry()
    {
        var orderId = (await rig.PlaceAsync("new", ("l1", "Soup", 6, false))).ToUpperInvariant();
        await WriteAggregateAsync(orderId, "new");
        await using var monitor = await MonitorAsync();
        await monitor.StartAsync();
        var order = monitor.Orders.Orders.Single(o => o.OrderId == orderId);

        // The signal is written, but no pipeline applies it: every read-back still shows "new".
        await monitor.SendToKitchenAsync(order);
        // SendToKitchenAsync shows in_progress at once, but with no drain every read-back keeps
        // finding new.
        Assert.Equal("in_progress", monitor.Orders.Orders.Single(o => o.OrderId == orderId).Status);

        await UntilAsync(() => monitor.Notices.Count > 0);
        var notice = Assert.Single(monitor.Notices);
        // The notice id is the order id followed by ":status", and the same id is passed back to
        // RetryNotice.
        Assert.Equal(orderId + ":status", notice.Id);
        Assert.Equal("new", monitor.Orders.Orders.Single(o => o.OrderId == orderId).Status);

        // The retry writes again; once the pipeline has applied it, the read-back confirms.
        monitor.RetryNotice(notice.Id);
        // RetryNotice is not awaited, so the test waits for the list to show in_progress again
        // before draining the pipeline.
        await UntilAsync(() => monitor.Orders.Orders.Single(o => o.OrderId == orderId).Status == "in_progress");
        await rig.Pipeline.DrainAsync();
        await Task.Delay(4_500);
        Assert.Empty(monitor.Notices);
        Assert.Equal("in_progress", (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, orderId)).Status);
    }

    [Fact]
    public async Task AnAcceptConflictIsRaisedOnlyForAnAcceptThisMonitorSent()
    {
        var ours = (await rig.PlaceAsync("new", ("l1", "Soup", 6, false))).ToUpperInvariant();
        await WriteAggregateAsync(ours, "new");
        var socket = Socket();
        await using var monitor = await MonitorAsync(new WebSocketLiveFeed(socket));
        // The policy names waiter-1 as this monitor's staff, distinct from waiter-2 and waiter-3
        // used by the other accepts.
        monitor.AcceptancePolicy = new OrderAcceptancePolicy(new AcceptanceStaff { Sub = "waiter-1", Name = "Ann", App = "waiter" });
        var conflicts = new List<AcceptConflict>();
        monitor.AcceptConflictRaised += conflicts.Add;
        await monitor.StartAsync();
        await UntilAsync(() => socket.State == WsState.Connected);
        var order = monitor.Orders.Orders.Concat(monitor.Orders.AwaitingAcceptance).Single(o => o.OrderId == ours);
        var bo = new AcceptedBy("waiter-2", "Bo", "waiter");

        // Two other waiters race over an order this monitor never accepted: the loser's conflict is not ours.
        var elsewhere = (await rig.PlaceAsync("new", ("l1", "Tea", 3, false))).ToUpperInvariant();
        await rig.Actions.AcceptOrderAsync(OrdersRig.Domain, elsewhere, ["l1"], acceptedBy: bo);
        await rig.Actions.AcceptOrderAsync(OrdersRig.Domain, elsewhere, ["l1"], acceptedBy: new AcceptedBy("waiter-3", "Al", "waiter"));
        // Another waiter's device accepts ours first; this monitor's accept then loses at the pipeline.
        await rig.Actions.AcceptOrderAsync(OrdersRig.Domain, ours, ["l1"], acceptedBy: bo);
        // Draining before this monitor's accept makes Bo's accept the one the pipeline already
        // holds when ours arrives.
        await rig.Pipeline.DrainAsync();
        await monitor.AcceptOrderAsync(order);
        await rig.Pipeline.DrainAsync();

        await UntilAsync(() => conflicts.Count > 0);
        var conflict = Assert.Single(conflicts);
        // Exactly one conflict is raised, for our order, naming waiter-2 as the accept that won;
        // the race over the other order raised none here.
        Assert.Equal((ours, 12, "waiter-2"), (conflict.OrderId, conflict.OrderNumber, conflict.AcceptedBy.Sub));
        Assert.Equal(conflict, monitor.Orders.LastAcceptConflict);
    }

    [Fact]
    public async Task AnAcceptAndATakeNotSentForWantOfStaffAccessPutTheOrderBackAsItWas()
    {
        var orderId = (await rig.PlaceAsync("new", ("l1", "Soup", 6, false))).ToUpperInvariant();
        await WriteAggregateAsync(orderId, "new");
        // A trust callback that always answers StaffUntrusted makes the monitor hold back both the
        // accept and the take.
        await using var monitor = await MonitorAsync(trust: (_, _) => Task.FromResult(WriterTrust.StaffUntrusted));
        await monitor.StartAsync();
        var order = monitor.Orders.Orders.Single(o => o.OrderId == orderId);
        monitor.OpenOrder(order);
        await UntilAsync(() => monitor.Detail.Order?.OrderId == orderId);
        // The detail as shown before the writes is the baseline that both held-back writes must
        // leave unchanged.
        var shown = monitor.Detail.Order!;

        await monitor.AcceptOrderAsync(order);
        await monitor.TakeOrderAsync(order, "waiter-1", "Ann");

        var detail = monitor.Detail.Order!;
        Assert.Equal((shown.Status, shown.Items.Single().WorkflowStatus, shown.Waiter), (detail.Status, detail.Items.Single().WorkflowStatus, detail.Waiter));
        // The list row keeps no waiter either after the held-back take.
        Assert.Null(monitor.Orders.Orders.Single(o => o.OrderId == orderId).WaiterSub);
    }
}

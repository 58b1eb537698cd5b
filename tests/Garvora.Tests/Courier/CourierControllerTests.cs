using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Business.Delivery;
using Garvora.Core.Net;
using Garvora.Courier.Core;
using Garvora.Delivery.Format;
using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Tracking;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Courier;

[Collection(AuthCollection.Name)]
public sealed class CourierControllerTests
{
    [Fact]
    public async Task TheCouriersOrdersAreListedFromTheBackend()
    {
        await using var rig = await CourierRig.StartAsync();
        await rig.PlaceOrderAsync("A1", 41.7151, 44.8271);

        var ui = await rig.ListedAsync("A1");

        var order = ui.OrderById("A1")!;
        Assert.Equal("ready", order.Status);
        Assert.Equal(CourierRig.Domain, order.Domain);
        Assert.Equal("Rustaveli Ave 12", order.Address);
        Assert.Equal(3, order.Fee);
        Assert.Contains(order, ui.Sections.Ready);
    }

    [Fact]
    public async Task AnOrderIsTakenPickedUpAndDeliveredThroughTheJournal()
    {
        await using var rig = await CourierRig.StartAsync();
        await rig.PlaceOrderAsync("A1", 41.7151, 44.8271);
        var me = (await rig.ListedAsync("A1")).MySub!;

        await rig.InHandAsync("A1", pickedUp: false);
        Assert.Equal(me, (string?)(await rig.CanonAsync("A1"))["courier"]!["sub"]);
        var ui = await rig.InHandAsync("A1", pickedUp: true);
        var inTransit = CourierLifecycle.SnapshotOf(ui.OrderById("A1")!, me, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.Equal(CourierLifecycle.HolderMode.InTransit, inTransit!.Mode);

        Assert.True(await rig.Controller.CompleteDeliveryAsync(ui.OrderById("A1")!, null, "Nino", false, null, null));
        var canon = await rig.CanonAsync("A1");
        Assert.Equal("delivered", (string?)canon["status"]);
        Assert.Equal(me, (string?)canon["courier"]!["sub"]);
        Assert.NotNull(canon["courier"]!["pickedUpAt"]);
        Assert.Equal(0, rig.Sync.Status.Pending);

        // Reporting the customer unavailable on a delivered order is a transition the lifecycle forbids.
        rig.Controller.ReportCustomerUnavailable(inTransit, "no_answer", "");
        await rig.UntilAsync(s => s.Notice == CourierNotice.LifecycleChanged);
        Assert.Null((await rig.CanonAsync("A1"))["courierLifecycle"]);
    }

    [Fact]
    public async Task ACustomerUnavailableReportIsRefusedWhileTheOrderIsAnotherCouriersAndTakenOnceHandedBack()
    {
        await using var rig = await CourierRig.StartAsync();
        await rig.PlaceOrderAsync("A1", 41.7151, 44.8271);
        await rig.ListedAsync("A1");
        var ui = await rig.InHandAsync("A1", pickedUp: true);
        var me = ui.MySub!;
        long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var inTransit = CourierLifecycle.SnapshotOf(ui.OrderById("A1")!, me, Now())!;
        var mine = (JsonObject)(await rig.CanonAsync("A1"))["courier"]!.DeepClone();

        // The venue hands the order to another courier; this courier's view still shows it as theirs.
        await rig.PlaceOrderAsync("A1", 41.7151, 44.8271, "delivering", new JsonObject
        {
            ["sub"] = "other-courier", ["name"] = "Levan", ["takenAt"] = DateTimeOffset.UtcNow.ToString("O"),
            ["pickedUpAt"] = mine["pickedUpAt"]!.DeepClone(),
        });
        rig.Controller.ReportCustomerUnavailable(inTransit, "no_answer", "");
        var refused = await rig.UntilAsync(s => s.LifecycleActions.GetValueOrDefault("A1")?.State.Phase == CourierLifecycle.ActionPhase.Rejected);
        Assert.Equal("stale_assignment", refused.LifecycleActions["A1"].State.RejectCode);
        Assert.Null((await rig.CanonAsync("A1"))["courierLifecycle"]);

        // Handed back, the same report is taken: an attempt opens and the courier waits for the customer.
        await rig.PlaceOrderAsync("A1", 41.7151, 44.8271, "delivering", mine);
        rig.Controller.Refresh();
        ui = await rig.UntilAsync(s => s.OrderById("A1")?.CourierSub == me);
        rig.Controller.ReportCustomerUnavailable(CourierLifecycle.SnapshotOf(ui.OrderById("A1")!, me, Now())!, "no_answer", "");
        ui = await rig.UntilAsync(s => s.LifecycleActions.Count == 0
            && CourierLifecycle.HolderViewOf(s.OrderById("A1")!, me, Now()).Mode == CourierLifecycle.HolderMode.Unavailable);
        Assert.Equal("no_answer", CourierLifecycle.OpenAttempt(ui.OrderById("A1")!.LifecycleCanon())!.Reason);
    }

    [Fact]
    public async Task ACashOnDeliveryOrderIsMarkedPaidInCash()
    {
        await using var rig = await CourierRig.StartAsync();
        await rig.PlaceOrderAsync("K2", 41.7151, 44.8271, payment: ("cash", "unpaid"));
        await rig.ListedAsync("K2");
        var ui = await rig.InHandAsync("K2", pickedUp: true);

        rig.Controller.MarkPaid(ui.OrderById("K2")!, "cash");
        await rig.UntilAsync(s => s.PendingActions.Count == 0 && s.QueuedActions.Count == 0);

        var canon = await rig.CanonAsync("K2");
        Assert.Equal("paid", (string?)canon["paymentStatus"]);
        Assert.Equal("cash", (string?)canon["paymentMethod"]);
    }

    [Fact]
    public async Task AnOrderWhoseCustomerIsUnavailableGoesBackToTheVenue()
    {
        await using var rig = await CourierRig.StartAsync();
        await rig.PlaceOrderAsync("A1", 41.7151, 44.8271);
        await rig.ListedAsync("A1");
        var me = (await rig.InHandAsync("A1", pickedUp: true)).MySub!;
        long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        rig.Controller.ReportCustomerUnavailable(CourierLifecycle.SnapshotOf(rig.Controller.Ui.OrderById("A1")!, me, Now())!, "no_answer", "");
        var ui = await rig.UntilAsync(s => s.LifecycleActions.Count == 0
            && CourierLifecycle.HolderViewOf(s.OrderById("A1")!, me, Now()).Mode == CourierLifecycle.HolderMode.Unavailable);

        rig.Controller.ReturnToVenue(CourierLifecycle.SnapshotOf(ui.OrderById("A1")!, me, Now())!, "no_answer", "");

        ui = await rig.UntilAsync(s => s.LifecycleActions.Count == 0
            && CourierLifecycle.HolderViewOf(s.OrderById("A1")!, me, Now()).Mode == CourierLifecycle.HolderMode.Returning);
        var canon = await rig.CanonAsync("A1");
        Assert.Equal("returning", (string?)canon["status"]);
        Assert.Equal("return", (string?)canon["courierLifecycle"]!["attempts"]![0]!["decision"]);
    }

    [Fact]
    public async Task TheGpsTrackIsPublishedForTheCourierAndTheOrderInHand()
    {
        await using var rig = await CourierRig.StartAsync();
        await rig.PlaceOrderAsync("A1", 41.7151, 44.8271);
        await rig.ListedAsync("A1");
        var ui = await rig.InHandAsync("A1", pickedUp: false);
        Assert.True(ui.Online && rig.Gps.Started);

        rig.Gps.Move(41.7000, 44.8000);
        await rig.UntilAsync(s => s.PublishState.Status == TrackPublishStatus.Ok && s.LastLocation is not null);

        var storage = rig.Services.Sessions.Storage();
        var bucket = rig.Services.Sessions.Brand.OrdersBucket;
        var orderTrack = JsonNode.Parse(await storage.GetTextAsync(bucket, TrackingRepository.TrackKey(CourierRig.Domain, "A1")))!;
        Assert.Equal(41.7, (double)orderTrack["lat"]!, 6);
        Assert.Equal("delivering", (string?)orderTrack["status"]);
        var owner = await rig.Services.Sessions.CurrentOwnerIdAsync();
        var presence = JsonNode.Parse(await storage.GetTextAsync(bucket, TrackingRepository.PresenceKey(owner!, ui.MySub!)))!;
        Assert.Equal(44.8, (double)presence["lng"]!, 6);
        Assert.True((bool)presence["online"]!);
    }

    [Fact]
    public async Task TheDispatcherSeesTheCourierItsTrackAndItsProofOfDelivery()
    {
        await using var rig = await CourierRig.StartAsync();
        await rig.PlaceOrderAsync("A1", 41.7151, 44.8271);
        await rig.ListedAsync("A1");
        var ui = await rig.InHandAsync("A1", pickedUp: true);
        rig.Gps.Move(41.7000, 44.8000);
        await rig.UntilAsync(s => s.PublishState.Status == TrackPublishStatus.Ok && s.LastLocation is not null);
        // The back office's locations tab over the same owner, as BusinessMode builds its environment.
        var env = new BusinessEnv(rig.Services.Sessions, rig.Services.Storage, rig.Sync.Signals,
            new SessionBusinessTransport(rig.Services.Http, rig.Services.Sessions.Storage));
        var couriers = CouriersRepository.Of(env);
        var progress = DeliveryProgressRepository.Of(env);

        CouriersRead read = new(null, null);
        for (var i = 0; i < 50 && read.Snapshot?.Couriers.Count is not 1; i++, await Task.Delay(100)) read = await couriers.ReadAsync("loc1");
        var rider = Assert.Single(read.Snapshot!.Couriers);
        Assert.Equal((ui.MySub, true, 1), (rider.Sub, rider.Online, rider.ActiveOrders));
        Assert.Equal("A1", Assert.Single(rider.Orders).OrderId);
        var track = Assert.IsType<DeliveryTrackLoad.Ok>(await progress.TrackAsync(CourierRig.Domain, "A1"));
        Assert.Equal((41.7, ui.MySub), (track.Point.Lat, track.Point.AssignmentSub));
        Assert.IsType<DeliveryPodLink.Missing>(await progress.PodLinkAsync(CourierRig.Domain, "A1"));

        Assert.True(await rig.Controller.CompleteDeliveryAsync(rig.Controller.Ui.OrderById("A1")!, [0xFF, 0xD8, 0xFF, 0xD9], "Nino", false, null, null));
        DeliveryPodLink pod = new DeliveryPodLink.Missing();
        for (var i = 0; i < 50 && pod is DeliveryPodLink.Missing; i++, await Task.Delay(100)) pod = await progress.PodLinkAsync(CourierRig.Domain, "A1");
        Assert.EndsWith("/LOC1/pod/A1.jpg", Assert.IsType<DeliveryPodLink.Url>(pod).Value);
    }

    [Fact]
    public async Task ARouteIsAskedAndItsLegsRead()
    {
        await using var rig = await CourierRig.StartAsync();
        await rig.PlaceOrderAsync("FAR", 41.7300, 44.8300);
        await rig.PlaceOrderAsync("NEAR", 41.7010, 44.8010);
        await rig.ListedAsync("FAR", "NEAR");
        rig.Controller.GoOnline();
        rig.Gps.Move(41.7000, 44.8000);
        await rig.UntilAsync(s => s.LastLocation is not null);

        rig.Controller.ToggleRouteSelection("FAR");
        rig.Controller.ToggleRouteSelection("NEAR");
        rig.Controller.BuildRoute(optimize: true);
        var ui = await rig.UntilAsync(s => s.Route is not null || s.RouteError is not null);

        Assert.Null(ui.RouteError);
        Assert.Equal(["NEAR", "FAR"], ui.RouteSelection);
        Assert.Equal(2, ui.Route!.Stops);
        // Start → NEAR ≈ 0.14 km, NEAR → FAR ≈ 4.05 km, at the stand-in's 30 km/h.
        Assert.InRange(ui.Route.DistanceKm, 4.1, 4.3);
        Assert.Equal(8, ui.Route.DurationMin);
        Assert.Equal(3, ui.Route.Coordinates.Count);
    }

    [Fact]
    public async Task TheNavigationAndPhoneLinksAreBuiltForAnOrderCard()
    {
        await using var rig = await CourierRig.StartAsync();
        await rig.PlaceOrderAsync("A1", 41.7151, 44.8271);
        var ui = await rig.ListedAsync("A1");

        var card = OrdersProjection.Card(ui, ui.OrderById("A1")!, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), false, false);

        Assert.Equal("waze://?ll=41.7151,44.8271&navigate=yes", card.Nav!.Candidates(NavApp.Waze)[0]);
        Assert.Contains("https://www.google.com/maps/dir/?api=1&destination=41.7151,44.8271&travelmode=driving", card.Nav.Candidates(NavApp.Google));
        Assert.Equal("tel:+995555123456", card.TelUri);
        Assert.Equal("https://wa.me/995555123456", card.WhatsAppUrl);
    }
}

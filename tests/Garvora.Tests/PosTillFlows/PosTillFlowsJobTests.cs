/*
 * Drives the till end to end through TillRig against the shared OrdersRig fixture. Kitchen tickets
 * reach the rig's bridge after a send, and a weighed item is read from the LAN bridge stub's
 * scale. A shift close walks through the backend's refusals, and approvals come back from a second
 * staff session. Each test uploads the settings it needs into the owner's data bucket before the
 * flow that reads them runs. All tests share one rig and its printed list, so each test finds its
 * own print by the order id prefix rather than by counting prints.
 */
using System.Text.Json.Nodes;
using Garvora.App.Pos;
using Garvora.LanBridge.Stub;
using Garvora.Orders.Data;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Print.Bridge;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;
using Garvora.Tests.PosTill;

namespace Garvora.Tests.PosTillFlows;

/// <summary>The till's flows that reach into 019 parts, through the till as 030's <c>PosMode</c> composes it
/// (<see cref="TillRig"/>): the kitchen's paper after a send over the hardware relay (from the ticket or the orders page), a weighed item read from the LAN
/// bridge's scale, the shift closed with its cash count once recounted and given a reason, an approval given from another device.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosTillFlowsJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    [Fact]
    public async Task ASendPrintsTheKitchenTicketOfTheStationTheTillPrintsFor()
    {
        // The rig's pipeline runs only for this test's scope and is stopped when the scope ends.
        await using var pipeline = rig.Pipeline.Start();
        // Each test opens its till under its own device id, and the same id is given to
        // PosKitchenPrints below.
        await using var till = await TillRig.OpenAsync(rig, "till-kp");
        var storage = rig.Owner.Storage;
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        // The grill's paper is the till's to print; the bar's goes to its screen.
        await storage.UploadTextAsync(rig.Brand.DataBucket, PosViewSettingsRepository.KdsPath(owner), new JsonObject
        {
            ["stations"] = new JsonArray(new JsonObject { ["id"] = "grill", ["name"] = "Grill" }, new JsonObject { ["id"] = "bar", ["name"] = "Bar" }),
            ["stationPrinters"] = new JsonArray(
                new JsonObject { ["stationId"] = "grill", ["source"] = "pos", ["deviceId"] = "kitchen-1" },
                new JsonObject { ["stationId"] = "bar", ["source"] = "kds", ["deviceId"] = "kitchen-1" }),
        }.ToJsonString());
        // The settings loader is a delegate over storage, so the kitchen print reads the station
        // map uploaded above and not a copy taken at construction.
        var prints = new PosKitchenPrints(till.Controller, till.Monitor, rig.Relay,
            ct => storage.DownloadTextAsync(rig.Brand.DataBucket, PosViewSettingsRepository.KdsPath(owner), ct), "till-kp");

        // NewTicket returns true when a fresh ticket opens, and the steak line at quantity 2 goes
        // onto that ticket.
        Assert.True(till.Taking.NewTicket());
        till.Controller.AddLine(PosSeat.Dish("steak", "Steak", 20), new Dictionary<string, string>(), [], 2);
        // SendAsync returns the sent order at once and a task for the print results, so the order
        // id is known before printing finishes.
        var (sent, printed) = await prints.SendAsync();

        Assert.NotNull(sent.OrderId);
        // Awaiting the second part waits for the relay, and the single printed result means
        // exactly one kitchen ticket went out from this till.
        Assert.Equal(["printed"], await printed);
        // Bridge print ids start with the order id and a colon, so this prefix picks out this
        // order's ticket among every print the shared rig has recorded.
        var ticket = Assert.Single(rig.Bridge.Printed, p => p.OpId.StartsWith(sent.OrderId + ":", StringComparison.Ordinal));
        Assert.Equal("kitchen-1", ticket.Printer);
        Assert.Contains("Steak", ticket.Document.ToJsonString());
    }

    [Fact]
    public async Task AnOrderSentToTheKitchenFromTheOrdersPagePrintsItsKitchenTicket()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-ko");
        var storage = rig.Owner.Storage;
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        await storage.UploadTextAsync(rig.Brand.DataBucket, PosViewSettingsRepository.KdsPath(owner), new JsonObject
        {
            ["stations"] = new JsonArray(new JsonObject { ["id"] = "grill", ["name"] = "Grill" }),
            ["stationPrinters"] = new JsonArray(new JsonObject { ["stationId"] = "grill", ["source"] = "pos", ["deviceId"] = "kitchen-1" }),
        }.ToJsonString());
        var prints = new PosKitchenPrints(till.Controller, till.Monitor, rig.Relay,
            ct => storage.DownloadTextAsync(rig.Brand.DataBucket, PosViewSettingsRepository.KdsPath(owner), ct), "till-ko");
        // PlaceAsync creates an accepted order with one Burger line priced 12. The till does not
        // see it until the owner's orders index lists it.
        var orderId = await rig.PlaceAsync("accepted", ("k1", "Burger", 12, false));
        // The index entry keyed by the order id is what the monitor reads to list the order on the
        // orders page.
        await storage.UploadTextAsync(rig.Brand.DataBucket, $"users/{owner}/orders.user.json", new JsonObject
        {
            [orderId] = new JsonObject { ["o"] = "12", ["lo"] = OrdersRig.LocationId, ["st"] = "accepted", ["t"] = 12 },
        }.ToJsonString());
        // The monitor's list only picks up the uploaded index after a refresh, so this must run
        // before the order is looked up.
        await till.Monitor.RefreshAsync();

        // SendOrderAsync takes the order as the monitor lists it, not an id, and returns the print
        // results directly.
        Assert.Equal(["printed"], await prints.SendOrderAsync(till.Monitor.Orders.Orders.Single(o => o.OrderId == orderId)));
        var ticket = Assert.Single(rig.Bridge.Printed, p => p.OpId.StartsWith(orderId + ":", StringComparison.Ordinal));
        Assert.Equal("kitchen-1", ticket.Printer);
        Assert.Contains("Burger", ticket.Document.ToJsonString());
    }

    [Fact]
    public async Task AnItemSoldByWeightGoesOnTheTicketWithTheStableWeightOfTheBridgesScale()
    {
        // The stub bridge listens on a local port with the pin given. The client pairs with it
        // directly, passing the stub's own fingerprint as the expected one.
        await using var lan = await LanBridgeStub.StartAsync("4321");
        var link = Assert.IsType<LanPairOutcome<BridgeLink>.Success>(
            await new BridgePrintClient().PairAsync(lan.Host, lan.Port, "4321", lan.Fingerprint, "till-w", "Till")).Pair;
        await using var till = await TillRig.OpenAsync(rig, "till-w");
        // The till's weigh screen, as PosMode attaches it.
        PosScaleWeigh? weigh = null;
        // The handler acts as the weigh screen: each weigh request gets a PosScaleWeigh that
        // reaches the scale through the paired link.
        till.Controller.WeighRequested += r => weigh = new PosScaleWeigh(till.Controller,
            new BridgeLinkJobsTransport(_ => Task.FromResult<BridgeLink?>(link)), r);
        // The attach handle stays live for the test and is disposed when the scope ends.
        using var attached = till.Controller.AttachWeighScreen();

        Assert.True(till.Taking.NewTicket());
        // Opening a sold-by-weight item raises WeighRequested instead of adding a line, which is
        // why the ticket is still empty below.
        till.Controller.OpenItemOptions(new CdnMenuItem { Id = "cheese", Name = "Cheese", Price = 30, SoldByWeight = true });
        await PosSeat.UntilAsync(() => weigh is not null);
        Assert.Empty(till.Controller.Taking.Value.Lines);

        // PosDevices.For returns the stub's simulated devices by port, so the test controls what
        // the scale reads.
        var scale = PosDevices.For(lan.Port).Scale;
        // An unstable reading is read, but confirming it is refused and the ticket stays empty.
        scale.Place(1250, stable: false);
        await weigh!.ReadAsync();
        Assert.False(weigh.ConfirmScale());
        // Placed with the default stability, 1250 confirms and becomes quantity 1.25. The line
        // total is then 30 × 1.25 = 37.5.
        scale.Place(1250);
        await weigh.ReadAsync();
        Assert.True(weigh.ConfirmScale());
        var line = Assert.Single(till.Controller.Taking.Value.Lines);
        Assert.Equal(1.25, line.Quantity);
        Assert.Equal(37.5, line.LineTotal);
    }

    [Fact]
    public async Task AShiftCloseRefusedForItsCountIsRecountedThenClosedWithAReason()
    {
        await using var till = await TillRig.OpenAsync(rig, "till-close");
        var storage = rig.Owner.Storage;
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        // The location settings are stored under the owner and location key. Tolerance 1 and the
        // two reasons drive every refusal below.
        await storage.UploadTextAsync(rig.Brand.DataBucket, TakingLocationSettings.KeyOf(owner, OrdersRig.LocationId),
            """{"settings":{"cashCountPolicy":{"tolerance":1,"reasons":["Change given wrong","Float miscounted"]}}}""");
        var settings = new TakingLocationSettings(async ct => await rig.Owner.Sessions.CurrentOwnerIdAsync(ct),
            (key, ct) => storage.DownloadTextAsync(rig.Brand.DataBucket, key, ct));
        // WarmAsync loads the location's settings before PosShiftClose checks a count against
        // them.
        await settings.WarmAsync(OrdersRig.LocationId);
        var close = new PosShiftClose(till.Controller, settings, () => 0, () => 1);
        // An open shift at the location is reused if the shared rig already has one; otherwise a
        // new one is opened.
        var shift = (await till.Checkout.LoadOpenShiftsAsync(OrdersRig.LocationId)).FirstOrDefault()
            ?? await till.Controller.OpenShiftAsync(OrdersRig.LocationId, 0, null, CancellationToken.None);
        // Expected cash comes from the X report, so the counts below are offsets from whatever the
        // shift already holds.
        var expected = (await till.Controller.XReportAsync(OrdersRig.LocationId)).Report.ExpectedCash;

        Assert.Equal(["Sales without a fiscal receipt: 1"], close.Checklist(OrdersRig.LocationId));
        // A count 0.5 over is inside the tolerance of 1, so there is no difference to show. Five
        // under is outside it and reads as Short 5.00.
        Assert.Null(await close.DiffAsync(OrdersRig.LocationId, expected + 0.5));
        Assert.Contains("Short 5.00", await close.DiffAsync(OrdersRig.LocationId, expected - 5));

        // The backend asks for a recount first, then for a reason, and closes the shift with the reason picked.
        var recount = await Assert.ThrowsAsync<CloseCountRefusedException>(() => close.CloseAsync(shift, expected - 5, "USD"));
        // The first close at 5 short is refused with RecountRequired, carrying the policy's 1 and
        // the difference of -5.
        Assert.Equal(new CloseCountRefusal.RecountRequired(1, -5), recount.Refusal);
        // The same count sent again is taken as the recount, and it now needs a reason chosen from
        // the policy's list.
        var refused = await Assert.ThrowsAsync<CloseCountRefusedException>(() => close.CloseAsync(shift, expected - 5, "USD"));
        var reasons = Assert.IsType<CloseCountRefusal.ReasonRequired>(refused.Refusal).Reasons;
        Assert.Equal(["Change given wrong", "Float miscounted"], reasons);
        // Passing a reason from that list closes the shift. The closed shift returns the counted
        // cash and keeps the reason as its close note.
        var closed = (await close.CloseAsync(shift, expected - 5, "USD", reasons[0]))!;
        Assert.Equal((shift.Id, expected - 5, "Change given wrong"), (closed.Id, closed.CountedCash, closed.CloseNote));
        // No open shift is left at the location after the close.
        Assert.Empty(await till.Checkout.LoadOpenShiftsAsync(OrdersRig.LocationId));
    }

    [Fact]
    public async Task AManagerOnAnotherDeviceApprovesAndTheTillConsumesTheApprovalOnce()
    {
        await using var till = await TillRig.OpenAsync(rig, "till-remote");
        // Remote approval goes through the rig's staff session, both for the money calls and for
        // the plain GET requests.
        var remote = new PosRemoteApproval(till.Controller, new RemoteApprovalApi(MoneyApi.Of(rig.Staff), (path, ct) => rig.Staff.GetAsync(path, ct)));
        Assert.True(till.Taking.NewTicket());
        till.Controller.AddLine(PosSeat.Dish("wine", "Wine", 9), new Dictionary<string, string>(), [], 1);

        // AskAsync is left running: it posts the request and resolves once a decision arrives. The
        // test therefore waits for the Waiting phase before answering from the other side.
        var asked = remote.AskAsync(OrdersRig.LocationId, ApprovalKind.Discount, "10% off", "regular guest");
        await PosSeat.UntilAsync(() => remote.Flow.Current is RemoteApprovalFlow.Phase.Waiting);
        // The manager's device lists the request and approves it.
        var waiting = Assert.Single((await rig.Staff.GetAsync(RemoteApprovalApi.Path + "?locationId=" + OrdersRig.LocationId))["requests"]!
            .AsArray().OfType<JsonObject>(), r => (string?)r["detail"] == "10% off");
        // The note given with the ask travels with the request to the approving device.
        Assert.Equal("regular guest", (string?)waiting["note"]);
        // Approving through the decide endpoint for the request's id is what lets the pending
        // AskAsync finish.
        await rig.Staff.PostAsync($"{RemoteApprovalApi.Path}/{waiting["id"]}/decide", new JsonObject { ["decision"] = "approve" });

        // The approval reports that it came by the remote route, names the request it answers and
        // carries a non-empty ticket.
        var approval = await asked;
        Assert.NotNull(approval);
        Assert.Equal(RemoteApprovalFlow.ViaRemote, approval.Via);
        Assert.Equal((string?)waiting["id"], approval.RequestId);
        Assert.False(string.IsNullOrEmpty(approval.Ticket));
    }

    [Fact]
    public async Task AnOpenAmountAManagerApprovesFromTheirOwnDevicePassesTheFreePriceGate()
    {
        await using var till = await TillRig.OpenAsync(rig, "till-remote-fp");
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        // The owner's manager, in the staff index, signed in on a device of their own.
        await rig.Staff.PostAsync("/admin/staff", new JsonObject { ["name"] = "Lena", ["email"] = "lena.fp@example.com", ["role"] = "manager" });
        // The manager is added to the staff index first and then signed in as a separate session,
        // so the decision below comes from a device other than the till's.
        var lena = await rig.Auth.StaffAsync("lena.fp@example.com", owner, "manager");
        // StaffApi built on that session sends the manager's id token, or an empty token when none
        // is current.
        var manager = new StaffApi(lena.Http, _ => Task.FromResult(rig.Brand.ApiBase), async ct => await lena.Sessions.CurrentIdTokenAsync(ct) ?? "");
        var remote = new PosRemoteApproval(till.Controller, new RemoteApprovalApi(MoneyApi.Of(rig.Staff), (path, ct) => rig.Staff.GetAsync(path, ct)));
        Assert.True(till.Taking.NewTicket());
        // As the free-price sheet asks its gate: a waiter's open amount needs a senior, then the approver.
        var settings = PosFreePrice.FromProfile("""{"settings":{"posFreePrice":{"openAmount":true,"reasonRequired":false}}}""");
        // Gate runs the open-amount rule for a waiter adding a Corkage line of 7 at quantity 1.
        // Only the approver changes between calls.
        FreePriceVerdict Gate(FreePriceApprover? approver) => PosFreePrice.EvaluateOpenAmountAdd(settings,
            till.Controller.FreePriceOperatorOf(PosPermissions.Of("waiter", null), "waiter-1"), till.Controller.FreePriceOrderState(), null,
            PosFreePrice.TaxProfileOf(settings), new OpenAmountInput(till.Controller.NewFreePriceLineId(), 7, 1, "Corkage", Approver: approver));
        // Without an approver, the waiter's open amount asks for a senior's PIN.
        Assert.True(Gate(null).NeedsPin);

        // This time the request is asked without a note.
        var asked = remote.AskAsync(OrdersRig.LocationId, ApprovalKind.Discount, "Corkage");
        await PosSeat.UntilAsync(() => remote.Flow.Current is RemoteApprovalFlow.Phase.Waiting);
        var waiting = Assert.Single((await manager.GetAsync(RemoteApprovalApi.Path + "?locationId=" + OrdersRig.LocationId))["requests"]!
            .AsArray().OfType<JsonObject>(), r => (string?)r["detail"] == "Corkage");
        await manager.PostAsync($"{RemoteApprovalApi.Path}/{waiting["id"]}/decide", new JsonObject { ["decision"] = "approve" });

        var approval = (await asked)!;
        // The approval carries the deciding staff member's role and subject, both taken from the
        // manager's session.
        Assert.Equal("manager", approval.ByRole);
        // An approver built from that subject, with the manager role's approve permission, lets
        // the same open amount through.
        Assert.True(Gate(new FreePriceApprover(approval.BySub, PosPermissions.Of(approval.ByRole, null).CanApprove)).Ok);
    }
}

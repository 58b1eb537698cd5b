/*
 * Runs the order actions end to end on a shared rig. Each test writes actions through the actions
 * repository, drains the order pipeline so the writes land in the stored order, then reads that
 * order back and judges it. CanonAsync pairs the drain with the fetch, so a verdict is never taken
 * on an undrained write. The printing test adds a paired LAN bridge and the rig's relay, and runs
 * the kitchen flow while a background loop keeps draining the pipeline. The shift test drives the
 * clock controller against the staff API.
 */
using System.Text.Json.Nodes;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.LanBridge.Stub;
using Garvora.Orders.Bill;
using Garvora.Orders.Confirm;
using Garvora.Orders.Data;
using Garvora.Orders.KitchenPaper;
using Garvora.Orders.Logic;
using Garvora.Orders.Shift;
using Garvora.Orders.Signals;
using Garvora.Orders.State;
using Garvora.Print.Bridge;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Orders;

/// <summary>The orders jobs against moto's S3, the backend stand-in, the order pipeline and the hardware bridge stand-ins.</summary>
[Collection(AuthCollection.Name)]
public sealed class OrdersJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    private const string Domain = OrdersRig.Domain, LocationId = OrdersRig.LocationId;

    /// <summary>
    /// Drains first because the actions are written as signals. Without the drain, the fetched
    /// details would still show the state before the write, and the verdict would judge stale data.
    /// </summary>
    private async Task<CanonVerdict> CanonAsync(ConfirmTarget target)
    {
        await rig.Pipeline.DrainAsync();
        return ActionConfirm.Verdict(target, await rig.Orders.FetchOrderDetailsAsync(Domain, target.OrderId));
    }

    [Fact]
    public async Task EachActionIsWrittenAsItsSignalAndConfirmedAgainstTheCanon()
    {
        var actions = rig.Actions;
        // A guest order starts as placed with one unheld line. Accepting it while expecting placed
        // moves the order to in_progress and line g1 from new to accepted, and the next two
        // verdicts check both moves.
        var guest = await rig.PlaceAsync("placed", ("g1", "Soup", 6, false));
        Assert.True((await actions.AcceptOrderAsync(Domain, guest, ["g1"],
            acceptedBy: new AcceptedBy("waiter-1", "Ann", "waiter"), expectStatus: "placed")).Success);
        Assert.Equal(CanonVerdict.Confirmed, await CanonAsync(new ConfirmTarget.OrderStatus(guest, "placed", "in_progress")));
        Assert.Equal(CanonVerdict.Confirmed, await CanonAsync(new ConfirmTarget.ItemStatus(guest, "g1", "new", "accepted")));

        // Line l2 is placed held, so the course fire below has something to release.
        var order = await rig.PlaceAsync("new", ("l1", "Steak", 20, false), ("l2", "Cake", 5, true));
        await actions.SendToKitchenAsync(Domain, order);
        Assert.Equal(CanonVerdict.Confirmed, await CanonAsync(new ConfirmTarget.OrderStatus(order, "new", "in_progress")));

        await actions.UpdateItemStatusAsync(Domain, order, "l1", "ready");
        Assert.Equal(CanonVerdict.Confirmed, await CanonAsync(new ConfirmTarget.ItemStatus(order, "l1", "new", "ready")));

        await actions.FireCourseAsync(Domain, order, ["l2"]);
        await rig.Pipeline.DrainAsync();
        // Reads the raw stored order, where items[1] is l2. Its held flag is false once the fire
        // has been drained.
        Assert.False((bool)(await rig.Orders.FetchOrderCanonAsync(Domain, order))["items"]![1]!["held"]!);

        // T1 is the table every order from PlaceAsync starts at, so the transfer runs from T1 to
        // T7.
        await actions.TransferToTableAsync(Domain, order, "T7", "Table 7");
        Assert.Equal(CanonVerdict.Confirmed, await CanonAsync(new ConfirmTarget.TableTransfer(order, "T1", "T7", "moved")));

        // The expected status is in_progress because SendToKitchenAsync already moved the order
        // there.
        await actions.CancelOrderAsync(Domain, order, "guest left", new CancelledBy("waiter-1", "Ann", "waiter"),
            expectStatus: "in_progress");
        Assert.Equal(CanonVerdict.Confirmed, await CanonAsync(new ConfirmTarget.OrderStatus(order, "in_progress", "cancelled")));
    }

    [Fact]
    public async Task AWriteMadeOnAStaleStatusIsSupersededNotConfirmed()
    {
        var order = await rig.PlaceAsync("new", ("l1", "Tea", 3, false));
        await rig.Actions.SendToKitchenAsync(Domain, order);
        // A cancel still expecting "new" reaches the cloud after the kitchen moved the order on.
        await rig.Actions.CancelOrderAsync(Domain, order, expectStatus: "new");
        Assert.Equal(CanonVerdict.Superseded, await CanonAsync(new ConfirmTarget.OrderStatus(order, "new", "cancelled")));
    }

    [Fact]
    public async Task APrecheckAndAKitchenTicketArePrintedThroughTheBridge()
    {
        var order = await rig.PlaceAsync("in_progress", ("k1", "Steak", 20, false), ("k2", "Fries", 4, false));
        var canon = await rig.Orders.FetchOrderDetailsAsync(Domain, order);
        // The bill is built from the stored details: Steak 20 plus Fries 4 gives the 24.00 that is
        // later looked for in the printed precheck.
        var bill = BillBuilder.Build(canon, new BillHeader("Nord", "Table 1", 12, "Ann"), "USD", MenuNames.Empty);
        var paper = PrecheckDocument.Build(bill, Texts, "14.12.2026 19:00");
        // The paired LAN bridge prints the precheck; once it stops answering, the next one goes through the relay.
        var lan = await LanBridgeStub.StartAsync("4321");
        var client = new BridgePrintClient();
        var link = Assert.IsType<LanPairOutcome<BridgeLink>.Success>(
            await client.PairAsync(lan.Host, lan.Port, "4321", lan.Fingerprint, "pos-1", "Till")).Pair;
        // The LAN route maps an answered HTTP reply through FromHttp and any other reply to
        // Unreachable. rig.Relay is the second route the printer is given.
        var printer = new PrecheckPrinter(async (body, ct) => await client.PostPrintAsync(link, body, ct) is BridgeHttpReply.Answered a
            ? LanPrintOutcome.FromHttp(a.Status, a.Body) : new LanPrintOutcome.Unreachable("bridge"), rig.Relay, () => true);
        // This print goes over LAN, so the relay's bridge never records the lan- op id.
        Assert.IsType<PrecheckOutcome.Printed>(await printer.PrintAsync(LocationId, paper, "lan-" + order, Texts));
        Assert.DoesNotContain(rig.Bridge.Printed, p => p.OpId == "lan-" + order);
        await lan.DisposeAsync();
        // With the LAN bridge disposed, the same paper under a new op id reaches rig.Bridge
        // through the relay, as the receipt_printer check below shows.
        Assert.IsType<PrecheckOutcome.Printed>(await printer.PrintAsync(LocationId, paper, "pre-" + order, Texts));

        // Builds one ticket line per stored item; a missing item name becomes an empty string.
        var lines = canon.Items.Select(i => new KitchenTicketLine { LineId = i.LineId, Name = i.ItemName ?? "", Qty = i.Quantity }).ToList();
        var run = new KitchenPrintRun(order, "grill", lines, new KitchenTicketData { StationName = "Grill", OrderNumber = "12" },
            new KitchenPrintLedger(), new KitchenPrintTarget(DeviceId: "kitchen-1"), screenId: "pos-1", pollMs: [300, 500, 1000, 2000]);
        // The flow's writes reach the stored order only through the pipeline, so a background loop
        // drains it while the flow runs. Cancelling and awaiting the loop afterwards ensures no
        // drain is still running when the asserts read the bridge.
        using var stop = new CancellationTokenSource();
        var pipeline = DrainUntilAsync(stop.Token);
        var outcome = await KitchenPrintFlow.RunAsync(run,
            new SignalKitchenPrintIo(rig.Actions, rig.Orders, rig.Relay, Domain, order, LocationId));
        stop.Cancel();
        await pipeline;

        Assert.Equal("printed", outcome);
        Assert.Contains(rig.Bridge.Printed, p => p.Printer == "receipt_printer" && p.OpId == "pre-" + order
            && p.Document.ToJsonString().Contains("Steak") && p.Document.ToJsonString().Contains("24.00"));
        var ticket = Assert.Single(rig.Bridge.Printed, p => p.Printer == "kitchen-1");
        Assert.Contains("Fries", ticket.Document.ToJsonString());
        // The claim this screen won stands in the canon, so another screen will not print the ticket again.
        Assert.Equal("mine", KitchenLedger.ClaimVerdict(run.KitchenPrints, "grill", ticket.OpId, 0, "pos-1"));
        // A second screen, pos-2, starts from the kitchenPrints read back from the stored order,
        // so it sees the claim pos-1 won and RunAsync returns skipped. The single kitchen-1 print
        // confirms nothing was sent again.
        var otherScreen = new KitchenPrintRun(order, "grill", lines, new KitchenTicketData { StationName = "Grill", OrderNumber = "12" },
            new KitchenPrintLedger(), new KitchenPrintTarget(DeviceId: "kitchen-1"), screenId: "pos-2",
            kitchenPrints: (await rig.Orders.FetchOrderCanonAsync(Domain, order))["kitchenPrints"]);
        Assert.Equal("skipped", await KitchenPrintFlow.RunAsync(otherScreen,
            new SignalKitchenPrintIo(rig.Actions, rig.Orders, rig.Relay, Domain, order, LocationId)));
        Assert.Single(rig.Bridge.Printed, p => p.Printer == "kitchen-1");
    }

    /// <summary>
    /// Drains, then pauses 50 ms, until the token is cancelled. A cancelled delay is swallowed, so
    /// the loop ends through its condition and the awaiting test never sees an
    /// OperationCanceledException. A drain already running when cancel arrives finishes first.
    /// </summary>
    private async Task DrainUntilAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await rig.Pipeline.DrainAsync();
            try { await Task.Delay(50, ct); } catch (OperationCanceledException) { }
        }
    }

    [Fact]
    public async Task AShiftIsClockedInAndOut()
    {
        // The staff identity uses the signed-in owner's own sub, so the clock calls go out as that
        // user.
        var sub = (await rig.Owner.Sessions.CurrentUserSubAsync())!;
        var prefs = Path.Combine(rig.Auth.Root, "shift-prefs");
        // The timezone delegate always answers UTC, and shift preferences are kept in files under
        // the rig's auth root.
        var shift = new ShiftController(new ShiftApi(rig.Staff), () => new StaffIdentity(sub, "Ann", "waiter"), () => new OrdersUi(),
            (_, _) => Task.FromResult("UTC"), new FileShiftPrefs(prefs));
        // Loading the staff first gives NotStarted, the state every clock request below starts
        // from.
        await shift.OnStaffChangedAsync();
        Assert.IsType<ShiftStatus.NotStarted>(shift.Ui.Status);

        await shift.RequestClockAsync(ClockAction.In);
        Assert.IsType<ShiftStatus.OnShift>(shift.Ui.Status);
        await shift.RequestClockAsync(ClockAction.Out);
        Assert.IsType<ShiftStatus.NotStarted>(shift.Ui.Status);
        Assert.Equal(ClockAction.Out, shift.Ui.Done);

        // A second clock-out is refused by the server and shown as such.
        await shift.RequestClockAsync(ClockAction.Out);
        Assert.IsType<ClockError.NotIn>(shift.Ui.Error);
    }

    /// <summary>
    /// Fifteen captions, passed in the order PrecheckText takes them. The printing test uses them
    /// for both precheck prints.
    /// </summary>
    private static readonly PrecheckText Texts = new("PRE-CHECK", "Order", "Table", "Date", "Subtotal", "Discount",
        "Service", "Delivery", "Tip", "Total", "Not a fiscal receipt", "No printer", "No text", "No bridge", "Offline");
}

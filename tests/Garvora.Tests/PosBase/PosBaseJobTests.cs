/*
 * Drives the till's back-office and device code. The first class runs against the orders rig: it
 * registers and locks a till in the location's registers document, then drains an order queued
 * offline into the actions repository and finds it in the stored order. The second class pairs
 * with a LAN bridge stub per test and exercises the card journal, scale, customer display and
 * printing over that link. It ends with the start-mode decision, which needs no network.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Garvora.Device.Bridge;
using Garvora.LanBridge.Stub;
using Garvora.Orders.Bill;
using Garvora.Pos;
using Garvora.Pos.Card;
using Garvora.Pos.Data;
using Garvora.Pos.Display;
using Garvora.Pos.Offline;
using Garvora.Pos.Print;
using Garvora.Pos.Scale;
using Garvora.Pos.Scan;
using Garvora.Print.Bridge;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;
using Garvora.Tests.PosTill;

namespace Garvora.Tests.PosBase;

/// <summary>The till's register and offline queue (019 Data, Offline) over the owner's storage on moto's S3 and the
/// order pipeline stand-in.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosBaseJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    private const string LocationId = OrdersRig.LocationId;

    [Fact]
    public async Task ATillRegistersItselfAndShowsTheLockTheBackOfficeSetUntilItIsAcknowledged()
    {
        // The repository keeps one document per location, holding each register under its device
        // id. The controller caches its screen state in a temporary folder.
        var store = new PosRegistersRepository(rig.Owner.Storage, rig.Owner.Sessions);
        var till = new PosRegisterController(store,
            new FilePosRegisterCache(Directory.CreateTempSubdirectory("garvora-register").FullName), "dev-1");
        // The name is sent with surrounding spaces and stored trimmed as Till 1.
        await till.RefreshAsync(LocationId, new PosRegisterSelf("dev-1", " Till 1 "));
        var entry = (JsonObject)(await store.ReadAsync(LocationId))["registers"]!["dev-1"]!;
        Assert.Equal("Till 1", (string?)entry["name"]);
        Assert.Equal(PosRegisterState.Active, till.Screen.Value.State);

        // The back office locks the register in the same document.
        await store.MutateAsync(LocationId, doc =>
        {
            var copy = doc.DeepClone().AsObject();
            copy["registers"]!["dev-1"]!["lock"] = new JsonObject { ["id"] = "lk-1", ["byName"] = "Manager", ["reason"] = "stock count" };
            return copy;
        });
        // The lock shows only after a refresh, and its mark carries the lock's id and reason.
        await till.RefreshAsync(LocationId, new PosRegisterSelf("dev-1", "Till 1"));
        Assert.Equal(PosRegisterState.Locked, till.Screen.Value.State);
        Assert.Equal(("lk-1", "stock count"), (till.Screen.Value.Mark!.Id, till.Screen.Value.Mark.Reason));

        // Acknowledging clears the lock from the stored entry as well as from the screen, which
        // the final null check reads back.
        Assert.True(await till.AcknowledgeLockAsync(LocationId));
        Assert.Equal(PosRegisterState.Active, till.Screen.Value.State);
        Assert.Null((await store.ReadAsync(LocationId))["registers"]!["dev-1"]!["lock"]);
    }

    [Fact]
    public async Task AnOrderTakenOfflineIsQueuedAndSentWhenTheNetworkReturns()
    {
        var dir = Directory.CreateTempSubdirectory("garvora-offline").FullName;
        // Pending orders and the offline sequence live in separate files under one temporary
        // folder, and numbering is prefixed by device dev-7.
        var queue = new OfflineOrderQueue(new FilePendingOrderStore(Path.Combine(dir, "pending")),
            OfflineNumbering.DevicePrefix("dev-7"), new FileOfflineSeqCounter(Path.Combine(dir, "seq")));
        var orderId = "ord-" + Guid.NewGuid().ToString("N")[..8];
        // The payload builder is handed the offline reference so that it is written into the order
        // JSON. The check at the end looks for it in the stored order.
        var queued = await queue.EnqueueAsync(orderId, OrdersRig.Domain, LocationId, offlineRef => new JsonObject
        {
            ["orderNumber"] = 31, ["locationId"] = LocationId, ["status"] = "new", ["currency"] = "USD", ["offlineRef"] = offlineRef,
            ["items"] = new JsonArray(new JsonObject
            {
                ["lineId"] = "l1", ["itemId"] = "item-tea", ["itemName"] = "Tea", ["quantity"] = 1, ["itemPrice"] = 3, ["totalPrice"] = 3,
            }),
        }.ToJsonString());
        Assert.Equal(1, queue.Count.Value);

        // Offline: the queue is not walked.
        Assert.False(OfflineDrainPolicy.MayDrain(signedIn: true, online: false, queue.Count.Value, trusted: true));
        // The network is back.
        Assert.True(OfflineDrainPolicy.MayDrain(signedIn: true, online: true, queue.Count.Value, trusted: true));
        // Draining sends each queued order through the create delegate, with the update delegate
        // given alongside. One order goes out and none remain.
        var drained = await OfflineOrderSync.DrainAsync(queue,
            (domain, id, payload) => rig.Actions.CreateOrderAsync(domain, id, payload, LocationId),
            (domain, id, payload) => rig.Actions.UpdateOrderFieldsAsync(domain, id, payload));
        Assert.Equal((1, 0), (drained.Delivered, drained.Remaining));
        Assert.Equal(0, queue.Count.Value);

        // The pipeline must be drained before the stored order carries the offline reference.
        await rig.Pipeline.DrainAsync();
        var canon = await rig.Orders.FetchOrderCanonAsync(OrdersRig.Domain, orderId);
        Assert.Contains(queued.OfflineRef, canon.ToJsonString());
    }
}

/// <summary>The till's devices behind the LAN bridge stand-in (019 Card, Scale, Scan, Display, Print) and its start
/// decision.</summary>
public sealed class PosDeviceJobTests
{
    /// <summary>
    /// Every bridge in these tests is started and paired with this PIN.
    /// </summary>
    private const string Pin = "5150";

    [Fact]
    public async Task ACardChargeWhoseAnswerWasLostIsRecoveredFromItsJournalAfterTheTillRestarts()
    {
        await using var bridge = await LanBridgeStub.StartAsync(Pin);
        var pair = await TillRig.PairAsync(bridge, Pin);
        var terminal = PosDevices.For(bridge.Port).Terminal;
        var dir = Directory.CreateTempSubdirectory("garvora-card").FullName;
        var approved = new List<CardTerminalPayment>();
        // Each call builds a fresh flow over the same journal folder, which is how the test stands
        // for a till restart. Approved payments are collected in a list.
        CardChargeFlow Flow() => new(new LanTerminalClient(() => pair), new FileJournalStorage(dir),
            (_, _, payment, _) => approved.Add(payment));
        // The amount is in minor units, so 1250 is 12.50 EUR.
        var sale = new CardChargeRequest("loc-1", "ord-1", "12", 1250, "EUR", "Front", "stub");

        // The terminal takes the charge but its answer never reaches the till.
        terminal.LosesAnswers = true;
        // The charge reaches the terminal, but because its answer is lost the flow ends Unknown
        // and reports no approval.
        var before = Flow();
        await before.StartAsync(sale);
        Assert.IsType<CardChargeState.Unknown>(before.State.Value);
        var charge = Assert.Single(terminal.Charges);
        Assert.Empty(approved);

        // After a restart the journal still holds the charge, and the terminal confirms it.
        terminal.LosesAnswers = false;
        // The new flow finds the loc-1 journal entry and asks the terminal, which reports the
        // charge approved under the same transaction id.
        var after = Flow();
        await after.CheckPendingAsync("loc-1");
        var recovery = Assert.IsType<CardChargeState.Recovery>(after.State.Value);
        Assert.Equal(RecoveryStage.Approved, recovery.Stage);
        Assert.Equal((string?)charge["transactionId"], recovery.Entry.TransactionId);
        // Dismissing the approved recovery empties the journal for the location.
        after.RecoveryDismissApproved();
        Assert.Null(PosCardCharge.ReadJournal(new FileJournalStorage(dir), "loc-1"));

        // The next sale is charged straight through.
        await after.StartAsync(sale with { OrderId = "ord-2", AmountMinor = 800 });
        Assert.Equal("4242", Assert.Single(approved).Last4);
        Assert.Equal(2, terminal.Charges.Count);
    }

    [Fact]
    public async Task AWeightIsReadFromTheScaleAndAWeightBarcodeIsParsed()
    {
        await using var bridge = await LanBridgeStub.StartAsync(Pin);
        var link = await PairAsync(bridge);
        // The 1234 placed on the scale reads back below as 1.234 kg.
        PosDevices.For(bridge.Port).Scale.Place(1234);
        using var http = LanHttp.Client(link.Fingerprint);
        // Get sends a GET to the paired bridge with its token as a bearer header and returns the
        // status code and body.
        async Task<(int, string)> Get(string path)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, LanHttp.BaseUrl(link.Host, link.Port, link.Fingerprint) + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", link.Token);
            using var res = await http.SendAsync(req);
            return ((int)res.StatusCode, await res.Content.ReadAsStringAsync());
        }

        var session = new PosWeighSession();
        var (rosterStatus, roster) = await Get("/api/devices");
        // The roster is fed to the session before the weight read.
        session.OnRoster(ScaleRoster.ScaleState(rosterStatus, roster)!);
        var (status, body) = await Get("/scale/weight");
        // The read and the checks use the same tick, so the reading counts as fresh and the link
        // as live.
        var now = Environment.TickCount64;
        session.OnRead(ScaleRead.FromHttp(status, body), now);
        Assert.Equal(ScaleLink.Live, session.Link(now));
        Assert.Equal(1.234, session.ConfirmKg(now));

        // A label printed by a weighing scale: PLU 42, 1234 g.
        Assert.Equal(new WeightBarcode("00042", 1234), WeightBarcode.Decode("2000042012342"));
        // Changing only the final digit makes Decode return null.
        Assert.Null(WeightBarcode.Decode("2000042012343"));
    }

    [Fact]
    public async Task ATicketIsPushedToTheCustomerDisplay()
    {
        await using var bridge = await LanBridgeStub.StartAsync(Pin);
        var link = await PairAsync(bridge);
        // A zero debounce lets each Update go out at once.
        using var pusher = new CustomerDisplayPusher(() => link, new CustomerDisplayClient(), debounce: TimeSpan.Zero);
        var lines = CustomerDisplay.Lines([new CustomerDisplayItem("Soup", 2, false, 12)], "EUR",
            CustomerDisplay.Labels.From(PosText.En));
        pusher.Update(lines);
        var devices = PosDevices.For(bridge.Port);
        // The test waits first for a frame to arrive and then for the pusher to go idle, so
        // exactly one frame is checked.
        await PosSeat.UntilAsync(() => devices.DisplayFrames.Count > 0);
        await pusher.Idle;

        // The frame's lines array must match the computed lines one for one.
        var shown = Assert.Single(devices.DisplayFrames)["lines"]!.AsArray().Select(l => (string)l!).ToList();
        Assert.Equal(lines, shown);
        Assert.Contains(shown, l => l.Contains("Soup"));
    }

    [Fact]
    public async Task ATicketShownBeforeTheDisplayWasLostIsShownAgainWhenTheDisplayIsBack()
    {
        var up = true;
        var shown = new List<string>();
        // The send delegate records the first line while up is true and answers Unreachable
        // otherwise. The link it is given never changes.
        using var pusher = CustomerDisplayPusher.Frames(() => new BridgeLink("display", 1, "t"), (_, p, _) =>
        {
            if (!up) return Task.FromResult<DisplayOutcome>(new DisplayOutcome.Unreachable("off"));
            shown.Add(p.Lines[0]);
            return Task.FromResult<DisplayOutcome>(DisplayOutcome.Shown.Instance);
        }, debounce: TimeSpan.Zero);
        // The cloud route always reports success.
        pusher.Cloud = (_, _) => Task.FromResult(true);
        pusher.Update(["Soup"]);
        await pusher.Idle;
        // The display misses the next ticket, which goes to the cloud; then the first one comes back.
        up = false;
        pusher.Update(["Tea"]);
        await pusher.Idle;
        up = true;
        pusher.Update(["Soup"]);
        await pusher.Idle;
        // Soup appears twice: the second Soup, after the missed Tea, is sent again rather than
        // treated as already on screen.
        Assert.Equal(["Soup", "Soup"], shown);
    }

    [Fact]
    public async Task APrintDocumentIsResolvedFromTheSettingsAndPrintedOnTheBridge()
    {
        await using var bridge = await LanBridgeStub.StartAsync(Pin);
        var link = await PairAsync(bridge);
        // The settings hold a precheck entry with one header and two copies.
        var file = new JsonObject
        {
            ["printDocs"] = new JsonObject { ["docs"] = new JsonObject { ["precheck"] = new JsonObject { ["header"] = "Cafe Nord", ["copies"] = 2 } } },
        };
        var applied = PosPrintDocPaper.Applied("precheck", file);
        Assert.Equal(new[] { "Cafe Nord" }, applied.Header);
        Assert.Equal(2, applied.Copies);

        // Decorating with texts on adds the header as a line of the document.
        var doc = PrintDocPaper.Decorate(new PrintDocument(32, [new PrintLine(Text: "Bill", Size: 2), new PrintLine(Left: "Tea", Right: "3.00")]),
            applied, texts: true);
        Assert.Contains(doc.Lines, l => l.Text?.Contains("Cafe Nord") == true);
        var client = new BridgePrintClient();
        // This printer has no relay and its third argument returns false, leaving the LAN delegate
        // as its route.
        var printer = new PrecheckPrinter(async (body, ct) => await client.PostPrintAsync(link, body, ct) is BridgeHttpReply.Answered a
            ? LanPrintOutcome.FromHttp(a.Status, a.Body) : new LanPrintOutcome.Unreachable("bridge"), null, () => false);
        var text = new PrecheckText("Bill", "Order", "Table", "Date", "Subtotal", "Discount", "Service", "Delivery", "Tip", "Total",
            "Not fiscal", "No printer", "No text", "No bridge", "Offline");
        var sent = new List<string>();
        // PrintCopiesAsync calls the delegate once per copy, each time with an op id, so two ids
        // are recorded.
        var outcome = await PrintDocPaper.PrintCopiesAsync(applied, "pre-1", opId => { sent.Add(opId); return printer.PrintAsync("loc-1", doc, opId, text); });
        Assert.IsType<PrecheckOutcome.Printed>(outcome);
        Assert.Equal(2, sent.Count);
    }

    [Fact]
    public void TheTillStartsInTheCloudStationOrSignInMode()
    {
        // Times are in seconds, and the station's Exp is one hour after now.
        const long now = 1_800_000_000;
        var account = new PosStationAccount("cafe-nord", "owner-1");
        var station = new PosStationProbe(Provisioned: true, KeyOk: true, DeviceRevoked: false, Exp: now + 3600, Brand: "CAFE-NORD", OwnerId: "owner-1", PinReady: 2);
        // Signed in, the till starts in the cloud. Signed out, a provisioned station whose owner
        // matches the account starts as a station, even though the brand's letter case differs.
        Assert.Equal(PosStart.Cloud, PosStationMode.Decide(signedIn: true, account, station, now));
        Assert.Equal(PosStart.Station, PosStationMode.Decide(signedIn: false, account, station, now));
        // A revoked device, an Exp equal to now, or a different owner each send the till to
        // sign-in.
        Assert.Equal(PosStart.SignIn, PosStationMode.Decide(signedIn: false, account, station with { DeviceRevoked = true }, now));
        Assert.Equal(PosStart.SignIn, PosStationMode.Decide(signedIn: false, account, station with { Exp = now }, now));
        Assert.Equal(PosStart.SignIn, PosStationMode.Decide(signedIn: false, account with { OwnerId = "owner-2" }, station, now));
    }

    /// <summary>Pairs with the bridge by its PIN, as the pairing screen does.</summary>
    private static async Task<BridgeLink> PairAsync(LanBridgeStub bridge) =>
        Assert.IsType<Garvora.Print.Bridge.LanPairOutcome<BridgeLink>.Success>(
            await new BridgePrintClient().PairAsync(bridge.Host, bridge.Port, Pin, bridge.Fingerprint, "pos-1", "POS")).Pair;
}

/*
 * Exercises the till's service, hall and hotel jobs through their own classes, wired as the till
 * joins them, against the rig's owner storage, staff calls and order pipeline. The card terminal
 * and label tests also start a LAN bridge. Owner files are written straight to the data bucket to
 * set up tables, folios and staff. Results are checked both on the controllers' state and by
 * reading the stored files or signals back. Receipts from other tests share the location, so the
 * day summary keeps only its own shift.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.LanBridge.Stub;
using Garvora.Orders.Bill;
using Garvora.Orders.Data;
using Garvora.Orders.Hall;
using Garvora.Orders.Shift;
using Garvora.Pos.Card;
using Garvora.Pos.DaySummary;
using Garvora.Pos.Data;
using Garvora.Pos.Hall;
using Garvora.Pos.Hall.Waitlist;
using Garvora.Pos.Host;
using Garvora.Pos.Hotel;
using Garvora.Pos.Money;
using Garvora.Pos.Service.Appointments;
using Garvora.Pos.Service.LabelPrint;
using Garvora.Pos.Service.OrderReady;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Pos.Service.StockReserve;
using Garvora.Pos.ShiftClose;
using Garvora.Pos.ShiftTasks;
using Garvora.Pos.TimeClock;
using Garvora.Print.Bridge;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosTill;

namespace Garvora.Tests.PosService;

/// <summary>The till's service, hall and hotel jobs against moto's S3, the backend stand-in, the order pipeline and
/// the LAN bridge stand-in, through the part's own classes as a shell joins them.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosServiceJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    private const string Domain = OrdersRig.Domain, LocationId = OrdersRig.LocationId;

    private async Task<string> OwnerAsync() => (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;

    /// <summary>
    /// Writes a file under the current owner's folder in the data bucket, replacing any earlier
    /// copy.
    /// </summary>
    private async Task PutOwnerFileAsync(string file, string json) =>
        await rig.Owner.Storage.UploadTextAsync(rig.Brand.DataBucket, $"users/{await OwnerAsync()}/{file}", json);

    /// <summary>
    /// Each call builds a fresh panel on the four owner repositories, with every location mapped to
    /// the rig's domain and a callback that does nothing, so two panels behave like two tills.
    /// </summary>
    private HallPanelController Panel() => new(
        new HallPanelData(new TablesRepository(rig.Owner.Storage, rig.Owner.Sessions),
            new FloorPlanRepository(rig.Owner.Storage, rig.Owner.Sessions),
            new ReservationsRepository(rig.Owner.Storage, rig.Owner.Sessions),
            new TableStatusRepository(rig.Owner.Storage, rig.Owner.Sessions)),
        _ => Domain, _ => Task.CompletedTask);

    [Fact]
    public async Task TheHallPanelListsTablesWithTheirMarksAndATableMarkIsSaved()
    {
        // Two tables belong to loc-1 and one belongs to loc-2, so only the first two are listed.
        await PutOwnerFileAsync("codes.json", """
            {"T1":{"name":"Table 1","locationId":"loc-1","type":"Client"},"T2":{"name":"Table 2","locationId":"loc-1","type":"Client"},
             "X9":{"name":"Bar","locationId":"loc-2","type":"Client"}}
            """);
        var panel = Panel();
        await panel.OpenAsync(LocationId);
        Assert.Equal(["Table 1", "Table 2"], panel.State.Value.TableCodes.Select(c => c.Name));
        Assert.Empty(panel.State.Value.TableStatusDoc.Marks);

        await panel.MarkTableAsync("T1", TableMarkStatus.Cleaning, null);
        // A false failure flag shows that the mark was saved and not only held in the panel's
        // state.
        Assert.False(panel.State.Value.TableStatusSaveFailed);

        // Another till opening the hall reads the saved mark.
        var other = Panel();
        await other.OpenAsync(LocationId);
        Assert.Equal(TableMarkStatus.Cleaning, other.State.Value.TableStatusDoc.Marks["T1"].Status);
        Assert.False(other.State.Value.TableStatusDoc.Marks.ContainsKey("T2"));
    }

    [Fact]
    public async Task ATableMarkWhoseSaveIsCancelledCanBeMadeAgain()
    {
        var panel = Panel();
        await panel.OpenAsync(LocationId);
        // The token is already cancelled, so the save is stopped before it completes.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => panel.MarkTableAsync("T7", TableMarkStatus.Cleaning, null, new CancellationToken(true)));
        // The table's code is removed from the marking set after the cancel, and the same mark is
        // then made again below.
        Assert.DoesNotContain("T7", panel.State.Value.MarkingCodeIds);

        await panel.MarkTableAsync("T7", TableMarkStatus.Cleaning, null);
        Assert.Equal(TableMarkStatus.Cleaning, panel.State.Value.TableStatusDoc.Marks["T7"].Status);
    }

    [Fact]
    public async Task AGuestPutOnTheWaitlistIsCalled()
    {
        var panel = Panel();
        await panel.OpenAsync(LocationId);
        var store = new WaitlistRepository(rig.Owner.Storage, rig.Owner.Sessions);
        // Ties the waitlist to the panel, which is also where it reads reservations from, as the
        // panel's current state.
        var waitlist = WaitlistController.ForHall(store, panel, (_, _) => Task.FromResult(panel.State.Value.Reservations), () => true);
        await waitlist.OpenAsync(LocationId);

        Assert.True(await waitlist.AddAsync(waitlist.NewDraft() with { Name = "Ivanova", Phone = "+100200", PartySize = 3 }));
        var entry = Assert.Single(waitlist.State.Value.File.Entries);
        Assert.Equal("queued", entry.Status);
        Assert.True(await waitlist.InviteAsync(entry));

        // Reading the store back shows that the invite was saved, not only set in the controller.
        var stored = Assert.Single((await store.ReadAsync(LocationId)).Value.Entries);
        Assert.Equal(("Ivanova", 3, "invited"), (stored.Name, stored.PartySize, stored.Status));
    }

    [Fact]
    public async Task ARoomChargeIsPostedToTheFolioAndItsSlipPrinted()
    {
        // Folio F7 has one charge of 40 and no payments.
        await PutOwnerFileAsync("folios.json", """
            {"loc-1":[{"id":"F7","locationId":"loc-1","status":"open","currency":"EUR","label":"Room 12, John Smith",
              "roomId":"r12","charges":[{"id":"c1","amount":40}],"payments":[]}]}
            """);
        var folios = new FolioRepository(rig.Owner.Storage, rig.Owner.Sessions);
        var folio = Assert.Single((await folios.ReadAsync()).Value[LocationId]);
        // The plan's balance is 4000 minor units for the 40 charge, shown here divided by 100.
        Assert.Equal(40, FolioSettle.Plan(folio, FolioStay.Stay, FolioSettle.Cash, "", false, "").BalanceMinor / 100d);

        var charge = new JsonObject { ["folioId"] = folio.Id, ["op"] = "charge", ["charge"] = new JsonObject { ["id"] = "c2", ["amount"] = 25.5 } };
        // The write returns the path of the signal it left in the orders bucket, and that signal
        // is read back to check its op and charge id.
        var posted = await folios.WriteUpdateAsync(Domain, LocationId, folio.Id, charge);
        Assert.True(posted.Success, posted.Error);
        var signal = JsonNode.Parse((await rig.Owner.Storage.DownloadTextAsync(rig.Brand.OrdersBucket, posted.SignalPath!))!)!;
        Assert.Equal(("charge", "c2"), ((string?)signal["op"], (string?)signal["charge"]?["id"]));

        var data = RoomChargeSlip.DataFor(
            new RoomChargeSlipInput(folio, "Room 12", 25.5, "EUR", [new RoomChargeSlipItem("Soup", 1, 25.5)]) { OrderNumber = "12" },
            "en", "2026-12-14T12:00:00Z", "UTC");
        Assert.Equal(("Room 12", "John Smith"), (data.RoomLabel, data.GuestName));
        var slip = RoomChargeSlipPaper.Build(data, new PrintDocApplied { Kind = RoomChargeSlipPaper.Kind });
        var text = string.Join("\n", slip.Lines.Select(l => $"{l.Text} {l.Left} {l.Right}"));
        Assert.Contains("Soup", text);
        // The 25.5 charge is printed with two decimals and its currency.
        Assert.Contains("25.50 EUR", text);
    }

    [Fact]
    public async Task ABarTabsCardIsPreauthorisedAndTheTabPaidOutOfTheHold()
    {
        await using var bridge = await LanBridgeStub.StartAsync("4321");
        // Pairs with the code the bridge was started with; the returned link's host, port, token
        // and fingerprint are what the terminal client reuses.
        var link = Assert.IsType<LanPairOutcome<BridgeLink>.Success>(
            await new BridgePrintClient().PairAsync(bridge.Host, bridge.Port, "4321", bridge.Fingerprint, "pos-1", "POS")).Pair;
        // The till's card terminal on that pairing (a bridge naming no scopes grants every one).
        var terminal = new LanTerminalClient(() => new LanTerminalPair(link.Host, link.Port, link.Token, link.Fingerprint,
            new HashSet<string> { LanTerminalPair.TerminalScope }));
        // The device as the bridge on that port keeps it, read below to check the hold it
        // recorded.
        var device = PosDevices.For(bridge.Port).Terminal;
        var folios = new FolioRepository(rig.Owner.Storage, rig.Owner.Sessions);
        var journal = new MemoryJournalStorage();
        var now = DateTimeOffset.Parse("2026-12-14T21:00:00Z");
        await using var till = await TillRig.OpenAsync(rig, "till-bar");
        // The settlement's receipt is recorded by the till's controller, as PosMode settles a tab by card.
        FolioSettleDeps Deps(string tabId) => new(terminal, async (plan, ct) =>
            {
                var r = await till.Controller.RecordFolioSettleReceiptAsync(LocationId, "shift-1", plan, tabId, ct: ct);
                // The receipt counts as recorded when the till did not refuse it and it either
                // came back or is pending, and while pending its id falls back to the op id.
                return new FolioReceiptOutcome(!r.Refused && (r.Receipt is not null || r.ReceiptPending), r.Receipt?.Id ?? r.ReceiptOpId, r.ReceiptPending);
            },
            (signal, ct) => folios.WriteUpdateAsync(Domain, LocationId, tabId, signal, ct),
            (hold, ct) => folios.WriteHoldAsync(Domain, LocationId, tabId, hold, "Ana", ct), () => now, "shift-1", "EUR");
        async Task<PosFolio> HeldTabAsync(string tabId)
        {
            // A hold of "50" becomes 5000 minor units, with an op id built from the tab id.
            var pending = new PendingHold(BarPreauth.NewHoldOpId(tabId), tabId, BarPreauth.HoldAmountMinor("50"), "EUR", BarPreauth.IsoNow(now));
            var held = Assert.IsType<PlaceHoldResult.Held>(await BarPreauth.PlaceHoldAsync(terminal, pending, journal, LocationId, "Ana")).Hold;
            // The hold is written to the tab's folio before its pending record is cleared from the
            // journal.
            Assert.True((await folios.WriteHoldAsync(Domain, LocationId, tabId, held, "Ana")).Success);
            BarPreauth.ClearPendingHold(journal, LocationId, pending.OpId);
            // The tab has one line of 42 and carries the hold just placed.
            return new PosFolio(tabId, LocationId, PosFolio.Open, "EUR", [new PosFolioLine("c1", 42)], [], Holds: [held]);
        }

        // 50.00 is held on the guest's card; the 42.00 tab closed by card is taken out of the hold.
        var tab = await HeldTabAsync("T-bar-1");
        var closed = await FolioSettleRun.RunAsync(tab, FolioSettle.Plan(tab, FolioStay.Free, FolioSettle.Card, "", false, ""), Deps(tab.Id));
        Assert.Equal(FolioSettleStatus.Done, closed.Status);
        // Capturing the 42 tab takes 4200 minor units out of the 5000 held.
        Assert.Equal(4200, Assert.IsType<CaptureHoldResult.Captured>(closed.Capture).AmountMinor);
        var onDevice = Assert.Single(device.Holds);
        // The device shows the hold as captured, with 5000 held and 4200 taken.
        Assert.Equal(("captured", 5000L, 4200L), ((string?)onDevice["status"], (long)onDevice["amountMinor"]!, (long)onDevice["capturedMinor"]!));
        await rig.Pipeline.DrainAsync();
        // After the drain, the settlement receipt is among the location's receipts under the id
        // the run returned, paid by card for 42.
        var receipt = Assert.Single(await till.Controller.LoadReceiptsAsync(LocationId), r => r.Id == closed.Receipt!.ReceiptId);
        Assert.Equal(("card", 42.0), (receipt.PayMethod, receipt.Total));

        // A hold released in the tab's hold window can't pay it any more: the terminal refuses the capture and the tab stays open.
        var other = await HeldTabAsync("T-bar-2");
        Assert.True((await BarPreauth.ReleaseHoldAsync(terminal, other.HoldList[0])).Released);
        var refused = await FolioSettleRun.RunAsync(other, FolioSettle.Plan(other, FolioStay.Free, FolioSettle.Card, "", false, ""), Deps(other.Id));
        // The run stops at CaptureFailed and carries the terminal's refusal.
        Assert.Equal(FolioSettleStatus.CaptureFailed, refused.Status);
        Assert.IsType<CaptureHoldResult.Refused>(refused.Capture);
    }

    [Fact]
    public void AnAppointmentIsCheckedOutAtTheProvidersPrice()
    {
        var visit = new Reservation { Id = "rsv-1", LocationId = LocationId, Status = "confirmed", ServiceItemId = "svc-cut", ResourceId = "emp-7",
            Start = "2026-12-14T10:00:00Z", DurationMinutes = 45, PartySize = 1, Name = "Olga" };
        // A confirmed visit can be checked out, and the same visit once cancelled cannot.
        Assert.True(PosAppointmentCheckout.CanCheckout(visit));
        Assert.False(PosAppointmentCheckout.CanCheckout(visit with { Status = "cancelled" }));

        // The provider's price for svc-cut at this location is 2500 minor units.
        var offerings = new[] { new ProviderOffering("svc-cut", 2500, [LocationId]) };
        // The line takes the provider's 25 over the catalog's 30, for one unit, with the visit's
        // resource as the provider.
        var line = PosAppointmentCheckout.ServiceLine(visit, "l1", LocationId, "EUR", new VisitCatalogHit("svc-cut", "Haircut", 30), offerings, "Service");
        Assert.Equal(("Haircut", 25.0, 1.0, "emp-7"), (line.Name, line.ItemPrice, line.Quantity, line.ProviderSub));
        // Without the provider's own price the catalog price stands.
        Assert.Equal((30.0, VisitPriceSource.Catalog), PosAppointmentCheckout.ResolvePrice(visit, [], LocationId, 30, "EUR"));
    }

    [Fact]
    public async Task AStockReserveIsMadeAndReleased()
    {
        var owner = await OwnerAsync();
        var client = new PosStockReserveClient(rig.Staff.PostAsync);
        // Holds one jacket for a customer until the given date.
        var made = await client.ReserveAsync(new PosReserveInput(owner, LocationId, "rsv-jacket", null, "item-jacket", null, "Jacket",
            1, "Ivan Petrov", "+100200", "2026-12-20", null, false, "Ana"));
        Assert.True(made.Reserved);
        Assert.Equal("Ivan Petrov", made.Reservation!.CustomerName);

        var listed = Assert.Single(await client.ListAsync(owner, LocationId));
        Assert.Equal(("rsv-jacket", "item-jacket", 1.0), (listed.Id, listed.ItemId, listed.Qty));
        // Two jackets in stock, one held: a hold of two is refused with what is left.
        PosReserveInput Two(string id) => new(owner, LocationId, id, null, "item-jacket", null, "Jacket",
            2, "Olga", null, "2026-12-20", null, false, "Ana");
        var refused = await client.ReserveAsync(Two("rsv-two"));
        // The refused hold reports that nothing was reserved, that the item's stock is tracked,
        // and that 1 is available.
        Assert.Equal((false, true, 1.0), (refused.Reserved, refused.Tracked, refused.Available));

        // Releasing the first hold empties the list, after which a hold of two goes through.
        await client.ActionAsync(owner, LocationId, "rsv-jacket", null, "release");
        Assert.Empty(await client.ListAsync(owner, LocationId));
        Assert.True((await client.ReserveAsync(Two("rsv-two"))).Reserved);
    }

    [Fact]
    public async Task TheDaySummaryAndShiftCloseCoverADayOfTwoReceipts()
    {
        await using var till = await TillRig.OpenAsync(rig, "till-day");
        var shift = await till.Controller.OpenShiftAsync(LocationId, 0, null, CancellationToken.None);
        // The pipeline runs while both dishes are paid with exact cash, and each paid result is
        // closed before the next dish is rung up.
        await using (rig.Pipeline.Start())
            foreach (var (dish, price) in new[] { ("Soup", 12.0), ("Steak", 30.0) })
            {
                await till.RingUpAsync(dish, price);
                await till.Checkout.ConfirmAsync(new PayChoice(0, "cash", shift.Id, till.Actor.Sub, CashReceived: price));
                Assert.True((await till.PaidAsync()).ReceiptRecorded);
                till.Checkout.CloseResult();
            }
        await rig.Pipeline.DrainAsync();
        // The day's receipts from the location's mirror, as PosMode's day summary reads them.
        var source = new DaySummarySource(till.Controller.LoadReceiptsAsync, (_, _) => Task.FromResult<IReadOnlyList<Receipt>>([]),
            () => true, _ => false);
        var load = await source.LoadAsync(LocationId);
        Assert.False(load.Failed);

        var day = load.Receipts!.Where(r => r.ShiftId == shift.Id).ToList(); // the bar tab's settlement may share the day
        // Computes the summary over this shift's receipts only, in UTC.
        var summary = DaySummaryCalc.Compute(new DaySummaryInput(day, "UTC", DateTimeOffset.UtcNow, DaySummaryScope.Location));
        // Two sales of 12 and 30 make 42, and Steak, the larger sale, leads the top list.
        Assert.Equal((2, 42.0), (summary.Sales.Count, summary.Sales.Total));
        Assert.Equal(42.0, summary.Net);
        Assert.Equal("Steak", summary.Top[0].Name);

        // The shift closes with nothing open, and the counted drawer matches the day's cash.
        Assert.Empty(CloseChecklist.Items(new CloseChecklistInput()));
        // One open bill yields exactly one checklist item.
        Assert.Single(CloseChecklist.Items(new CloseChecklistInput(OpenBills: 1)));
        // A count of 42 against 42 needs no confirmation, while 40 is 2 off, beyond the 0.1
        // tolerance, so it does.
        Assert.False(CloseChecklist.ConfirmDiff(42, summary.Net, 0.1, blind: false));
        Assert.True(CloseChecklist.ConfirmDiff(40, summary.Net, 0.1, blind: false));
    }

    [Fact]
    public async Task TheTimeClockClocksAPersonInAndOut()
    {
        // The owner's staff index, read through the till's staff list as PosMode's hall day board reads it.
        await PutOwnerFileAsync("staff/employees.json", """{"employees":[{"sub":"emp-ana","name":"Ana","role":"waiter"}]}""");
        var staff = new StaffRepository(rig.Owner.Storage, rig.Owner.Sessions);
        // The flow's people come from the owner's staff file, each mapped to its sub, name and
        // role.
        var flow = new PosTimeClockFlow(new PosTimeClockClient(rig.Staff.PostAsync, rig.Staff.GetAsync),
            async ct => [.. (await staff.EmployeesAsync(ct)).Select(e => new ClockPerson(e.Sub!, e.Name!, e.Role!))],
            () => true, () => TimeZoneInfo.Utc, () => false);
        await flow.OpenAsync(PosClockRoute.HallDay);
        var row = Assert.Single(flow.Ui.Rows);
        // Before clocking in, In is the only action offered for the row.
        Assert.Equal([ClockAction.In], row.Actions);

        await flow.TapAsync(row, ClockAction.In);
        Assert.Null(flow.Ui.Error);
        Assert.Equal(("Ana", ClockAction.In), flow.Ui.Done!.Value);
        row = Assert.Single(flow.Ui.Rows);
        // Clocking in moves the row to Active, and clocking out moves it to Done.
        Assert.Equal(ClockBucket.Active, row.Bucket);

        await flow.TapAsync(row, ClockAction.Out);
        Assert.Equal(("Ana", ClockAction.Out), flow.Ui.Done!.Value);
        Assert.Equal(ClockBucket.Done, Assert.Single(flow.Ui.Rows).Bucket);
    }

    [Fact]
    public async Task AnOrderIsMarkedReadyAndCalled()
    {
        // Places an in-progress order with two lines.
        var id = await rig.PlaceAsync("in_progress", ("r1", "Burger", 9, false), ("r2", "Fries", 3, false));
        var order = await rig.Orders.FetchOrderDetailsAsync(Domain, id);
        // The ready signal is a patch built from the order's status and items, and null would mean
        // there is nothing to change.
        var patch = PosOrderReady.ReadySignal(order.Status, order.Items);
        Assert.NotNull(patch);
        Assert.True((await rig.Actions.UpdateOrderFieldsAsync(Domain, id, patch!)).Success);
        // The drain lets the pipeline apply the patch before the order is read again.
        await rig.Pipeline.DrainAsync();

        var ready = await rig.Orders.FetchOrderDetailsAsync(Domain, id);
        Assert.Equal("ready", ready.Status);
        // Every line's workflow status is set to ready along with the order's status.
        Assert.All(ready.Items, i => Assert.Equal("ready", i.WorkflowStatus));
        // Nothing is left to flip once every line is ready.
        Assert.Null(PosOrderReady.ReadySignal(ready.Status, ready.Items));
    }

    [Fact]
    public async Task ALabelIsPrintedThroughThePrintQueue()
    {
        await using var bridge = await LanBridgeStub.StartAsync("4321");
        var pairing = new BridgePrintClient();
        // Pairs using the fingerprint in lower case, and the Success cast shows that the pairing
        // still accepts it.
        var link = Assert.IsType<LanPairOutcome<BridgeLink>.Success>(
            await pairing.PairAsync(bridge.Host, bridge.Port, "4321", bridge.Fingerprint.ToLowerInvariant(), "pos-1", "POS")).Pair;
        // Maps an Answered reply to a print outcome from its status and body, and any other reply
        // to Unreachable.
        async Task<LanPrintOutcome> LanPrint(JsonObject body, CancellationToken ct) =>
            await pairing.PostPrintAsync(link, body, ct) is BridgeHttpReply.Answered a
                ? LanPrintOutcome.FromHttp(a.Status, a.Body) : new LanPrintOutcome.Unreachable("bridge");
        var printer = new TrackedSlipPrinter(new PrecheckPrinter(LanPrint, null, () => false), new PrintFailureLog());

        var settings = new PosLabelSettings();
        var label = PosLabelData.Build(new PosLabelInput(new LabelProduct { Id = "p-milk", Name = "Milk", Price = 1.2, Barcodes = ["4600000000017"] }),
            settings, new PosLabelContext("EUR", "en"), new DateTime(2026, 12, 14));
        var document = PosLabelSheet.ThermalDocument(label, settings);
        var text = new PrecheckText("Bill", "Order", "Table", "Date", "Subtotal", "Discount", "Service", "Delivery", "Tip", "Total",
            "Not fiscal", "No printer", "No text", "No bridge", "Offline");

        // Each call targets a printer by device id under the Labels name.
        var route = (string device) => new PrecheckRoute(new PrinterTarget(device, null, "Labels"));
        Assert.IsType<PrecheckOutcome.Printed>(await printer.PrintAsync(LocationId, document, "lbl-1", text, intent: "label", route: route("label-1")));
        // A printed job leaves nothing in the failure log.
        Assert.Null(printer.Log.Find("lbl-1"));

        // A label sent to a printer the bridge doesn't have waits in the bridge's queue until it is discarded.
        Assert.IsType<PrecheckOutcome.Queued>(await printer.PrintAsync(LocationId, document, "lbl-2", text, intent: "label", route: route("label-9")));
        // The jobs client reads the bridge's queue over the same link.
        var jobs = new BridgeJobsClient(new BridgeLinkJobsTransport(_ => Task.FromResult<BridgeLink?>(link)));
        var held = await jobs.ListAsync();
        Assert.True(held.Reachable);
        Assert.Equal("lbl-2", Assert.Single(held.Jobs).OpId);
        Assert.Equal(BridgeJobCancel.Cancelled, await jobs.CancelAsync("lbl-2"));
        // A second cancel of the same job finds nothing, and the queue is then empty.
        Assert.Equal(BridgeJobCancel.NotFound, await jobs.CancelAsync("lbl-2"));
        Assert.Empty((await jobs.ListAsync()).Jobs);
    }
}

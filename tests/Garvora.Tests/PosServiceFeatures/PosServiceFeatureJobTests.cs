/*
 * Runs the till's service features end to end through their working classes: a slip queue that
 * keeps a failed print until a paired LAN bridge takes it, training mode kept in a folder across
 * restarts, staff links limited to allowed domains, ad screens changed by versioned operations,
 * keypad macros captured and matched by timing, tile and category order written into location
 * settings, and stock reservations settled by a paid sale. Each test builds its own objects over
 * the shared OrdersRig fixture's storage, sessions and staff calls. Order inside a test matters:
 * the bridge is paired only after the first print fails, and each fresh instance reads back what
 * the previous one wrote.
 */
using System.Text.Json.Nodes;
using Garvora.LanBridge.Stub;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service.Arrange;
using Garvora.Pos.Service.Keypad;
using Garvora.Pos.Service.AdScreen;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Pos.Service.StockReserve;
using Garvora.Pos.Service.Training;
using Garvora.Pos.Service.WebLinks;
using Garvora.Print.Bridge;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;

namespace Garvora.Tests.PosServiceFeatures;

/// <summary>The till's service commands (the print queue's retry, training mode, the staff links, the ad screens)
/// through the 019 classes the till joins (030's PosMode.Service), against moto's S3, the backend stand-in and the LAN
/// bridge stand-in.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosServiceFeatureJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    /// <summary>
    /// Taken from the rig so every storage key and backend call lands on the location the fixture
    /// prepared.
    /// </summary>
    private const string LocationId = OrdersRig.LocationId;

    [Fact]
    public async Task ASlipThatDidNotPrintWaitsInTheQueueAndIsRetriedOnceTheBridgeAnswers()
    {
        // The same code string is passed to PairAsync further down, when the bridge is paired.
        await using var bridge = await LanBridgeStub.StartAsync("4321");
        var pairing = new BridgePrintClient();
        // Starts null and is read by the printer's delegate on every print, so assigning it later
        // changes how the retry goes without rebuilding the printer.
        BridgeLink? paired = null;
        // The till's printer as its composition builds it: the paired bridge's /print, no cloud relay.
        var printer = new TrackedSlipPrinter(new PrecheckPrinter(async (body, ct) => paired is { } link
                && await pairing.PostPrintAsync(link, body, ct) is BridgeHttpReply.Answered a
                ? LanPrintOutcome.FromHttp(a.Status, a.Body) : new LanPrintOutcome.Unreachable("bridge"), null, () => false),
            new PrintFailureLog());
        // Captions handed to every print and retry; the asserts check only the outcome types, not
        // the wording.
        var text = new PrecheckText("Bill", "Order", "Table", "Date", "Subtotal", "Discount", "Service", "Delivery", "Tip", "Total",
            "Not fiscal", "No printer", "No text", "No bridge", "Offline");
        // The single line's text "Bill 17" is what the queue later reports as the waiting slip's
        // caption.
        var slip = new PrintDocument(32, [new PrintLine("text", "Bill 17")], false, false);

        // With paired still null the delegate returns Unreachable, so the print fails and
        // TrackedSlipPrinter keeps the slip under op id "pre_17" instead of dropping it.
        Assert.IsType<PrecheckOutcome.Failed>(await printer.PrintAsync(LocationId, slip, "pre_17", text));
        var waiting = Assert.Single(printer.Log.Items);
        Assert.Equal(("pre_17", "Bill 17", PrintPaperKind.Precheck), (waiting.OpId, waiting.Caption, waiting.Kind));

        // Pairs with the running bridge's host, port, code and lower-cased fingerprint; storing
        // the link in paired is what lets the next retry reach /print.
        paired = Assert.IsType<LanPairOutcome<BridgeLink>.Success>(
            await pairing.PairAsync(bridge.Host, bridge.Port, "4321", bridge.Fingerprint.ToLowerInvariant(), "pos-1", "POS")).Pair;
        // RetryAsync finds the slip by its op id, sends it through the now-paired bridge and, once
        // it prints, removes it from the log.
        Assert.IsType<PrecheckOutcome.Printed>(await printer.RetryAsync("pre_17", text));
        Assert.Empty(printer.Log.Items);
        // A slip no longer in the queue is not printed again.
        Assert.IsType<PrecheckOutcome.Failed>(await printer.RetryAsync("pre_17", text));
    }

    [Fact]
    public void TrainingModeKeptUnderTheTillsFolderOutlivesARestartAndEndsWithItsSales()
    {
        // A fresh temporary folder per run keeps training state left by earlier runs out of this
        // test.
        var dir = Directory.CreateTempSubdirectory("garvora-training").FullName;
        // One write gate shared by every instance below, each given it through a factory.
        var gate = new Garvora.Pos.Design.Session.PosWriteGate();
        // Never bound, so it has no folder or location to keep a session in.
        var unbound = new PosTrainingMode(() => gate);
        // A till not bound to a location cannot start training.
        Assert.False(unbound.Enable(new PosTrainingBy("s1", "Nina")));

        var till = new PosTrainingMode(() => gate);
        till.Bind(dir, LocationId);
        Assert.True(till.Enable(new PosTrainingBy("s1", "Nina")));
        // The sale is kept under the bound folder, which is why the instance created after it can
        // still report it.
        till.RecordSale(12.5, "cash", 2);

        // A new instance bound to the same folder and location acts as the till after a restart
        // and reads the active session and who started it.
        var restarted = new PosTrainingMode(() => gate);
        restarted.Bind(dir, LocationId);
        Assert.True(restarted.Active);
        Assert.Equal("Nina", restarted.State.By.Name);
        // Disable hands back the session's totals: one sale of 12.5, the one recorded before the
        // restart.
        var ended = restarted.Disable();
        Assert.Equal((1, 12.5), (ended!.Value.Count, ended.Value.Total));

        // Once disabled the folder holds no active session, so a further restart starts inactive.
        var again = new PosTrainingMode(() => gate);
        again.Bind(dir, LocationId);
        Assert.False(again.Active);
    }

    [Fact]
    public async Task AStaffLinkIsSavedForTheLocationAndOnlyAnAllowedAddressOpens()
    {
        // Links are kept through the owner's storage and sessions for the given location.
        var links = new PosWebLinksRepository(rig.Owner.Storage, rig.Owner.Sessions);
        // The input is split on commas and spaces: "docs.example.com" becomes an allowed domain,
        // while "not a domain!" breaks into three words that are each rejected.
        var (domains, rejected) = PosWebLinks.ParseDomainsInput("docs.example.com, not a domain!");
        Assert.Equal(["not", "a", "domain!"], rejected);
        var saved = await links.SaveAsync(LocationId, new PosWebLinkSet(domains,
            [new PosWebLink(PosWebLinks.NewId(), "Opening checklist", "https://docs.example.com/open")]));

        // Read back from storage rather than taken from saved, so the checks cover the persisted
        // form.
        var read = await links.ReadAsync(LocationId);
        var link = Assert.Single(read.Links);
        Assert.Equal((saved.Links[0].Id, "Opening checklist"), (link.Id, link.Label));
        Assert.True(PosWebLinks.IsAllowed(link.Url, read.Domains));
        // A subdomain of an allowed domain is accepted as well.
        Assert.True(PosWebLinks.IsAllowed("https://wiki.docs.example.com/menu", read.Domains));
        // Reject gives the reason: a host outside the list yields Domain, while an allowed host
        // over plain http yields NotHttps.
        Assert.Equal(PosLinkReject.Domain, PosWebLinks.Reject("https://evil.example.net/", read.Domains));
        Assert.Equal(PosLinkReject.NotHttps, PosWebLinks.Reject("http://docs.example.com/open", read.Domains));
    }

    [Fact]
    public async Task AnAdScreenIsPausedThroughTheOpsAndAStaleChangeIsRefused()
    {
        // The owner id is needed to build the location profile's storage key.
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        // Seeds the profile with one enabled monitor "tv-1" holding one slide, so it starts out
        // Playing.
        await rig.Owner.Storage.UploadTextAsync(rig.Brand.DataBucket, $"users/{owner}/locations/{LocationId}/profile.location.json",
            """{"settings":{"adMonitor":{"monitors":[{"id":"tv-1","name":"Window","enabled":true,"slides":[{"itemId":"cake"}]}]}}}""");
        var screens = AdScreenClient.Of(rig.Owner.Storage, rig.Owner.Sessions, rig.Staff);
        // A single instant for every status check, so the one-hour pause is always judged against
        // the same clock.
        var now = DateTimeOffset.UtcNow;

        var before = await screens.ReadAsync(LocationId);
        Assert.Equal(AdMonitorStatus.Playing, before.StatusOf(Assert.Single(before.Monitors), now));
        // RunAsync sends the operations together with the state they were based on; the pause runs
        // until one hour after now.
        var (done, paused) = await screens.RunAsync(LocationId, before,
            [AdScreenLogic.PauseOp("tv-1", AdScreenLogic.UntilFor(AdDuration.Hour, now), "inspection")]);
        // Version 1 is the first accepted change to the seeded screens.
        Assert.Equal(1, Assert.IsType<AdOpsOutcome.Done>(done).Version);
        Assert.Equal(AdMonitorStatus.Paused, paused.StatusOf(paused.Monitors[0], now));
        // The state RunAsync returns equals a fresh read, so it reflects what was stored.
        Assert.Equal(paused, await screens.ReadAsync(LocationId));

        // Another till still holding the screens as they were before the pause.
        var other = AdScreenClient.Of(rig.Owner.Storage, rig.Owner.Sessions, rig.Staff);
        // Sending the stale pre-pause snapshot gets the change refused as version_conflict, and
        // RunAsync returns the snapshot it was given unchanged.
        var (refused, kept) = await other.RunAsync(LocationId, before, [AdScreenLogic.ResumeOp("tv-1")]);
        Assert.Equal("version_conflict", Assert.IsType<AdOpsOutcome.Rejected>(refused).Code);
        Assert.Equal(before, kept);
    }

    [Fact]
    public void AHardwareMacroIsLearnedBoundAndFoundAgainAfterARestart()
    {
        // The bindings file sits in a fresh temporary folder under PosKeypad.FileName.
        var store = new PosKeypadStore(Path.Combine(Directory.CreateTempSubdirectory("garvora-keypad").FullName, PosKeypad.FileName));
        // The POS keyboard's key sends its characters in one burst; a slower character would start a new one.
        var capture = new PosKeypadCapture();
        // A letter key alone passes through; the capture waits for the characters it produces.
        Assert.Equal(KeypadCaptureStep.Pass, capture.OnKey(new KeypadStroke("KeyA"), 0));
        // "A7" at 0 and "!" at 20 fall within one burst, so Settle joins them into the single
        // macro "A7!".
        capture.OnChar("A7", 0);
        capture.OnChar("!", 20);
        var macro = Assert.IsType<KeypadMacro>(capture.Settle());
        Assert.Equal("A7!", macro.Text);

        // F5 becomes a key trigger straight from OnKey, with no characters to wait for.
        var f5 = new PosKeypadCapture().OnKey(new KeypadStroke("F5"), 0).Trigger!;
        // Put starts from an empty list and returns a new list each time.
        var bindings = PosKeypad.Put([], new KeypadBinding("k1", macro, "payment.open"));
        bindings = PosKeypad.Put(bindings, new KeypadBinding("k2", f5, "search.focus"));
        // The same macro bound again replaces the first binding.
        bindings = PosKeypad.Put(bindings, new KeypadBinding("k3", new KeypadMacro("A7!"), "order.save"));
        // The list saved holds k2 for F5 and k3 for "A7!", since k3 replaced k1.
        Assert.True(store.Save(bindings));

        // The matcher is built from what Load reads back, so matching runs on the persisted
        // bindings.
        var matcher = new PosKeypadMatcher(store.Load());
        // The second argument is a time of the same kind as in capture: "A7!" at 20 matches
        // order.save, while at 300 it is too slow and matches nothing.
        Assert.Equal("order.save", matcher.Macro("A7!", 20)!.ActionId);
        Assert.Null(matcher.Macro("A7!", 300));
        Assert.Equal("search.focus", matcher.Key(new KeypadStroke("F5")).ActionId);
    }

    [Fact]
    public async Task AMovedTileAndReorderedCategoriesAreSavedToTheLocationsSettings()
    {
        // Key of the location's view settings file for this owner.
        var key = PosViewSettingsRepository.LocationPath((await rig.Owner.Sessions.CurrentOwnerIdAsync())!, LocationId);
        // Seeds a minimal settings object so both writers have an existing file to write into.
        await rig.Owner.Storage.UploadTextAsync(rig.Brand.DataBucket, key, """{"updatedAt":"2026-12-14T09:00:00.000Z"}""");
        var categories = new List<CdnCategory>
        {
            new() { Id = "hot", Name = "Hot", Items = [new() { Id = "soup", Name = "Soup" }, new() { Id = "tea", Name = "Tea" }] },
            new() { Id = "cold", Name = "Cold", Items = [new() { Id = "juice", Name = "Juice" }] },
        };
        // With no saved order, OrderedAll lists items by category, then by item: soup, tea, juice.
        var order = PosTileOrder.OrderedAll(categories, []);
        // Moving juice onto soup puts it in soup's place, giving juice, soup, tea.
        var moved = PosTileOrder.Move(order, "juice", "soup")!;
        Assert.Equal(["juice", "soup", "tea"], moved);

        var tiles = new PosTileOrderWriter(rig.Owner.Storage, () => rig.Brand.DataBucket);
        Assert.Equal(TileOrderSaveKind.Saved, (await tiles.SaveAsync(key, LocationId, moved)).Kind);
        var cats = new PosCategoryOrderWriter(rig.Owner.Storage, () => rig.Brand.DataBucket);
        // One change that sets the root category order to cold, then hot.
        Assert.True((await cats.SaveAsync(key, LocationId, [CategoryOrderChange.Set(PosCategoryOrder.Root, ["cold", "hot"])])).Done);

        // The raw file is read back; both writes must be there, so the category write kept the
        // tile order.
        var file = JsonNode.Parse(await rig.Owner.Storage.DownloadTextAsync(rig.Brand.DataBucket, key))!;
        Assert.Equal(moved, PosTileOrder.Read(file["tileOrder"]));
        Assert.Contains("cold", file.ToJsonString());
        // Feeding the stored order back into OrderedAll reproduces the moved order.
        Assert.Equal(["juice", "soup", "tea"], PosTileOrder.OrderedAll(categories, PosTileOrder.Read(file["tileOrder"])));
    }

    [Fact]
    public async Task AReservationHandedOverIsFulfilledWhenItsSaleIsPaidAndAnUnsoldOneIsKept()
    {
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        // The guard wraps a client posting over the staff calls and resolves every owner lookup to
        // this owner.
        var guard = new PosStockReserveGuard(new PosStockReserveClient(rig.Staff.PostAsync), _ => Task.FromResult(owner));
        // Two reservations of quantity 1, one for each item.
        foreach (var (id, item) in new[] { ("rsv-coat", "item-coat"), ("rsv-hat", "item-hat") })
            Assert.True((await guard.Client.ReserveAsync(new PosReserveInput(owner, LocationId, id, null, item, null, item, 1,
                "Ivan Petrov", null, "2026-12-20", null, false, "Ana"))).Reserved);

        // Both are handed over into the ticket; only the coat is sold.
        guard.Link(new PosReserveLink("rsv-coat", LocationId, PosStockReserve.LineSku("item-coat", null), "Ivan Petrov"));
        guard.Link(new PosReserveLink("rsv-hat", LocationId, PosStockReserve.LineSku("item-hat", null), "Ivan Petrov"));
        // Paid items are the coat and a tea: the coat link matches a paid item and is fulfilled,
        // while the hat link matches none.
        Assert.True(await guard.OnPaidAsync(LocationId, ["item-coat", "item-tea"]));

        // Every link is cleared after payment, whether its item was sold or not.
        Assert.Empty(guard.Links);
        // Filtered to these two ids because the location may hold other reservations; only the
        // unsold hat remains.
        Assert.Equal(["rsv-hat"], (await guard.Client.ListAsync(owner, LocationId)).Select(r => r.Id).Where(id => id is "rsv-coat" or "rsv-hat"));
    }

    [Fact]
    public async Task TheNetworkStockOfALineLimitsWhatCanBeReservedOfIt()
    {
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        var client = new PosStockReserveClient(rig.Staff.PostAsync);
        // Sums the available quantity of an item over all its locations.
        double Left(PosProductAvailability a) => a.Locations.Sum(PosStockReserve.AvailableQty);

        var jacket = await client.AvailabilityAsync(owner, "item-jacket");
        Assert.True(jacket.Tracked);
        Assert.True((await client.ReserveAsync(new PosReserveInput(owner, LocationId, "rsv-net", null, "item-jacket", null, "Jacket", 1,
            "Olga", null, "2026-12-20", null, false, "Ana"))).Reserved);
        var after = await client.AvailabilityAsync(owner, "item-jacket");
        // One reserved unit lowers the network total by exactly one.
        Assert.Equal(Left(jacket) - 1, Left(after));
        // More than is left is refused before anything is sent.
        Assert.Equal(PosReserveDraftError.QtyTooMuch,
            PosStockReserve.Validate(new PosReserveDraft(LocationId, Left(after) + 1, "Olga", "2026-12-20"), "2026-12-15", Left(after)));
        // An item without stock tracking reports Tracked false.
        Assert.False((await client.AvailabilityAsync(owner, "item-soup")).Tracked);
    }
}

/*
 * Runs the till's catalog-side classes against the shared OrdersRig fixture. Settings and product
 * files are uploaded to the brand's data bucket as the owner and read back through the till's
 * repositories. Barcode binding and coupon checks go through the signed staff-backend POST
 * delegate. Combo, age-check, guest-split, line-move, delivery-quote, designer and
 * command-registry rules are driven with in-memory inputs. All tests share one rig, so each test
 * that reads view settings writes the whole file first rather than relying on what another test
 * left.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Design.Write;
using Garvora.Pos.Money;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;

namespace Garvora.Tests.PosCatalog;

/// <summary>The till's menu, ticket-taking, designer and kiosk jobs against moto's S3, the backend stand-in and the
/// LAN bridge stand-in, through the part's own classes as a shell joins them.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosCatalogJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    /// <summary>
    /// Taken from the rig so the paths and request bodies match the venue the fixture set up.
    /// </summary>
    private const string Domain = OrdersRig.Domain, LocationId = OrdersRig.LocationId;

    /// <summary>
    /// Asks the session again on each call; the null-forgiving operator holds only because the
    /// rig's owner is signed in.
    /// </summary>
    private async Task<string> OwnerAsync() => (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;

    /// <summary>
    /// Uploads the full text to the per-location settings path under the owner's prefix, replacing
    /// whatever an earlier test stored there.
    /// </summary>
    private async Task PutSettingsAsync(string json) => await rig.Owner.Storage.UploadTextAsync(rig.Brand.DataBucket,
        PosViewSettingsRepository.LocationPath(await OwnerAsync(), LocationId), json);

    /// <summary>The signed staff-backend POST the till's clients are handed.</summary>
    private MoneyPost Post => (path, body, ct) => rig.Staff.PostAsync(path, body, ct);

    /// <summary>
    /// Stoplist defaults to false, so an item can be sold unless a test marks it stopped.
    /// </summary>
    private static CdnMenuItem Item(string id, string name, double price, bool stopped = false) =>
        new() { Id = id, Name = name, Price = price, Stoplist = stopped };

    /// <summary>
    /// The line's name reuses the item id; quantity defaults to one and GuestNo to no guest.
    /// </summary>
    private static TicketLine Line(string id, string item, double price, double qty = 1, int? guest = null) =>
        new() { LineId = id, ItemId = item, Name = item, ItemPrice = price, Quantity = qty, GuestNo = guest };

    [Fact]
    public async Task TheQuickMenuIsReadFromS3AndAStopListedItemIsRefused()
    {
        // The first quick tab names three ids, but "gone" is not on the menu built below.
        await PutSettingsAsync("""{"updatedAt":"2026-12-14T09:00:00.000Z","quickMenuTabs":[["burger","beer","gone"]]}""");
        var view = await new PosViewSettingsRepository(rig.Owner.Storage, rig.Owner.Sessions).FetchAsync(LocationId);
        var menu = new List<CdnCategory> { new() { Id = "main", Items = [Item("burger", "Burger", 9), Item("beer", "Beer", 4, stopped: true)] } };

        // The resolver looks ids up in the menu, so the tab keeps burger and beer in the settings'
        // order and drops "gone".
        var tab = PosFavorites.Tab(view!.QuickMenuTabs[0], PosFavorites.Resolver(menu));
        Assert.Equal(["burger", "beer"], tab.Select(t => t.Item.Id));
        Assert.True(tab[0].Available);
        Assert.False(tab[1].Available);
        // A stop-listed item passed to the combo block check comes back as Unavailable.
        Assert.Equal(PosComboBlock.Unavailable, PosComboConfigure.Block(true, tab[1].Available, false, false, false));
    }

    [Fact]
    public async Task AnItemIsFoundByBarcodeAndBySkuAndANewBarcodeIsBound()
    {
        // Two SKUs point at item "cola" with different variants, and the archived product's
        // barcode must not be indexed.
        await rig.Owner.Storage.UploadTextAsync(rig.Brand.DataBucket, ProductsRepository.ProductsKey(await OwnerAsync()), """
            {"version":2,"products":{
              "p-cola-05":{"name":"Cola 0.5","menuItemId":"cola","variantId":"v05","barcodes":["4600000000017"]},
              "p-cola-1":{"name":"Cola 1.0","menuItemId":"cola","variantId":"v1","barcodes":["4600000000024"]},
              "p-old":{"name":"Old","menuItemId":"old","barcodes":["4600000000031"],"archived":true}}}
            """);
        var index = await new ProductsRepository(rig.Owner.Storage, rig.Owner.Sessions).InventoryIndexAsync();

        // Scanning the one-litre barcode resolves to the cola item with variant v1, not just to
        // the product id.
        var scanned = index.ByBarcode["4600000000024"];
        Assert.Equal(new ScannedCatalogRef("cola", "v1"), BarcodeIndex.CatalogRefOf(scanned));
        Assert.Equal(["p-cola-05", "p-cola-1"], index.SkusByItem["cola"].Select(p => p.Id).Order());
        Assert.False(index.ByBarcode.ContainsKey("4600000000031"));

        var bind = new PosBarcodeBindClient(Post);
        // The first bind of a new barcode succeeds and reports cola's bound barcodes; binding the
        // same code to "tea" is refused as Taken and names cola as its holder.
        var done = Assert.IsType<BarcodeBindOutcome.Done>(await bind.BindAsync(await OwnerAsync(), LocationId, "cola", "2000000000015", ""));
        Assert.Equal(["2000000000015"], done.Barcodes);
        Assert.Equal("cola", Assert.IsType<BarcodeBindOutcome.Taken>(
            await bind.BindAsync(await OwnerAsync(), LocationId, "tea", "2000000000015", "")).OwnerItemId);
    }

    [Fact]
    public async Task ACatalogIsNotHandedOnOnceItsOwnerSignedOut()
    {
        // A second owner with their own products file, so signing out does not disturb the rig's
        // owner.
        var other = await rig.Auth.SignedInAsync("catalog.owner@example.com");
        await other.Storage.UploadTextAsync(rig.Brand.DataBucket, ProductsRepository.ProductsKey((await other.Sessions.CurrentOwnerIdAsync())!),
            """{"version":2,"products":{"p-tea":{"name":"Tea","menuItemId":"tea","barcodes":["4600000000048"]}}}""");
        var repo = new ProductsRepository(other.Storage, other.Sessions);
        Assert.True((await repo.InventoryIndexAsync()).ByBarcode.ContainsKey("4600000000048"));

        await other.Gateway.SignOutAsync();
        // The index was built moments ago, well inside the hour, yet after sign-out the refresh
        // returns an empty index instead of the cached one.
        Assert.Empty((await repo.RefreshIfOlderThanAsync(TimeSpan.FromHours(1))).ByBarcode);
    }

    [Fact]
    public async Task AComboAndACouponAreAppliedToATicketAndACouponIsRefused()
    {
        var combo = new CdnMenuItem
        {
            Id = "lunch", Name = "Lunch", Price = 12,
            ComboSlots =
            [
                new CdnComboSlot { Id = "drink", Required = true, DefaultItemId = "beer",
                    Choices = [new CdnComboChoice { ItemId = "beer" }, new CdnComboChoice { ItemId = "juice", PriceDelta = 1.5 }] },
            ],
        };
        // The default drink is stop-listed, so the sheet picks the first drink that can be sold.
        PosComboBlock? Blocked(string? id) => PosComboConfigure.Block(id is "beer" or "juice", id != "beer", false, false, false);
        var picks = PosComboConfigure.Defaults(combo.ComboSlots, null, Blocked);
        Assert.Equal("juice", picks["drink"]);
        Assert.Empty(PosComboConfigure.Missing(combo.ComboSlots, picks, Blocked));
        // The surcharge is juice's 1.5 price delta; the draft needs nothing more because the one
        // required slot is filled.
        Assert.Equal(1.5, PosComboConfigure.DraftSurcharge(combo.ComboSlots, picks));

        // The lunch line is 12 + 1.5 for the juice; with two cakes at 4 the subtotal is 13.5 + 8 =
        // 21.5.
        var lines = new[] { Line("l1", "lunch", 13.5), Line("l2", "cake", 4, 2) };
        var coupons = new PosCouponClient(Post);
        var applied = Assert.IsType<PosCouponResult.Applied>(await coupons.ValidateAsync(
            PosCoupon.RequestBody(Domain, "WELCOME10", lines, "USD", "dine-in", null), "WELCOME10", "USD", "k1")).Coupon;
        Assert.Equal(2.15, applied.DiscountAmount);
        Assert.Equal(2.15, PosCoupon.Amount(applied, 21.5, 0, "USD"));

        var small = new[] { Line("l3", "cake", 4) };
        // The same client turns a refusal into Invalid, with the reason the backend gave for a
        // subtotal of 4.
        Assert.Equal("min_subtotal", Assert.IsType<PosCouponResult.Invalid>(await coupons.ValidateAsync(
            PosCoupon.RequestBody(Domain, "FIVEOFF", small, "USD", "dine-in", null), "FIVEOFF", "USD", "k2")).Reason);
    }

    [Fact]
    public async Task AnAgeCheckBlocksALineUntilConfirmed()
    {
        // Only the "bar" category carries an age rule, so beer needs a check and soup does not.
        var settings = new AgeCheckSettings(Enabled: true, MinAge: 18, CategoryIds: ["bar"]);
        var menu = new AgeCheckMenu([new CdnCategory { Id = "bar", Items = [Item("beer", "Beer", 4)] },
                                     new CdnCategory { Id = "food", Items = [Item("soup", "Soup", 5)] }]);
        var lines = new[] { new AgeCheckTicket.Line("l1", "beer", "Beer"), new AgeCheckTicket.Line("l2", "soup", "Soup") };

        // The prompt lists only the beer line; token 7 ties later confirmations to this prompt.
        var prompt = AgeCheckTicket.Prompt(lines, settings, menu, null, token: 7)!;
        Assert.Equal(18, prompt.MinAge);
        Assert.Equal("l1", Assert.Single(prompt.Lines).LineId);

        // A fixed clock keeps the confirmation time fixed.
        var session = new AgeCheckSession(() => "2026-12-14T10:00:00Z");
        var answer = session.AskAsync(prompt);
        // A birth date that is too young does not let the line through.
        Assert.Null(session.Confirm(AgeCheckRules.MethodBirthDate, 16, null, "Ann"));
        // A refused confirmation leaves the pending answer open, so the till can still try another
        // method.
        Assert.False(answer.IsCompleted);
        Assert.NotNull(session.Confirm(AgeCheckRules.MethodIdChecked, null, "sub-1", "Ann"));
        var confirmed = await answer;
        Assert.Equal(18, confirmed!.CoversAge);
        // Once the session holds a confirmation for token 7, asking again for the same lines gives
        // no prompt.
        Assert.Null(AgeCheckTicket.Prompt(lines, settings, menu, session.Confirmed(7), token: 7));
        // Without the owner's settings an item on the menu needs no age.
        Assert.Null(menu.AgeOf("beer", null));
    }

    [Fact]
    public void ATicketIsSplitByGuestAndLinesMoveToAnotherTicket()
    {
        // The sauce has no guest of its own but its parent is the steak, so FollowGuest puts it
        // with guest 2.
        var lines = GuestCheck.FollowGuest([
            new GuestCheck.Line("a", "Soup", 5, 1, 1), new GuestCheck.Line("b", "Steak", 20, 1, 2),
            new GuestCheck.Line("c", "Sauce", 1, 1, null, ParentLineId: "b"), new GuestCheck.Line("d", "Tea", 2, 2, 1)]);
        var guest1 = GuestCheck.Compute(lines, 1, 3000, 3000, []);
        Assert.Equal(["a", "d"], guest1.Refs.Select(r => r.LineId));
        // Guest 1 pays for soup 5 and two teas at 2, which is 9.00 or 900 minor units; 3000
        // matches the four lines' sum in minor units.
        Assert.Equal(900, guest1.TotalMinor);
        var guest2 = GuestCheck.Compute(lines, 2, 3000, 3000, []);
        Assert.Equal(["b", "c"], guest2.Refs.Select(r => r.LineId));

        var source = new[]
        {
            JsonNode.Parse("""{"lineId":"a","itemId":"soup","itemName":"Soup","quantity":1,"totalPrice":5}""")!.AsObject(),
            JsonNode.Parse("""{"lineId":"d","itemId":"tea","itemName":"Tea","quantity":2,"totalPrice":4}""")!.AsObject(),
        };
        // Moving one of the two teas splits that line, so the moved copy has quantity 1 and the
        // source still holds two lines.
        var plan = Assert.IsType<LineMoveResult.Ok>(LineTransfer.PlanLineMove(source, [new MoveRef("d", 1)], "op1", "ord-2")).Plan;
        Assert.Equal("1", plan.Moved.Single()["quantity"]!.ToJsonString());
        Assert.Equal(2, plan.Remaining.Count);
        var target = LineTransfer.TargetMoveSignal(plan);
        Assert.Single(target["items"]!.AsArray());
        // The source order's signal records the move under posMoves, keyed so that it names ord-2
        // as the destination.
        Assert.Equal("ord-2", (string?)LineTransfer.SourceMoveSignal(plan)["posMoves"]!.AsObject().Single().Value!["toOrderId"]);
    }

    [Fact]
    public async Task ADeliveryIsQuotedFromTheGeocodedAddress()
    {
        using var http = new HttpClient(new SearchHost(rig.Auth.BackendUrl));
        var venue = new GeoPoint(55.7558, 37.6173);
        // The Russian street address is sent with language "ru" and country RU; the venue point is
        // passed along with it.
        var point = await PosGeocoder.ForwardAsync(PosGeocoder.HttpGet(http, "ru"), "ул. Тверская, д. 7, корп. 2, кв. 15", "RU", venue);
        Assert.Equal(new GeoPoint(55.7583, 37.6105), point);

        var cfg = DeliveryQuoteConfig.Parse(JsonNode.Parse(
            """{"delivery":{"baseFee":2,"etaMinutes":40,"deliveryPricing":{"enabled":true,"baseFee":2,"perKm":0.5}}}"""));
        // Distance pricing is enabled, so the fee is 2 plus 0.5 per kilometre of straight-line
        // distance, rounded to two places.
        var quote = PosDeliveryQuote.Quote(cfg, venue, point!);
        Assert.Equal("distance", quote.Method);
        Assert.Equal(PosDeliveryQuote.Round2(2 + PosDeliveryQuote.HaversineKm(point!, venue) * 0.5), quote.Fee);
        Assert.Null(await PosGeocoder.ForwardAsync(PosGeocoder.HttpGet(http), "Nowhere street 1", null, venue));
    }

    [Fact]
    public async Task AScreenLayoutEditedInTheDesignerIsSavedAndReadBackByTheLiveSettings()
    {
        // The stored layout has discount in ticketBar and xReport alone in menuBar.
        await PutSettingsAsync("""
            {"updatedAt":"2026-12-14T09:00:00.000Z",
             "workspaces":{"main":{"name":"Main","rev":1,"layout":{"v":1,"base":{"zones":{"menuBar":["xReport"],"ticketBar":["discount"]},"hidden":[]}}}},
             "workspaceRouting":{"defaultWorkspaceId":"main"}}
            """);
        var repo = new PosViewSettingsRepository(rig.Owner.Storage, rig.Owner.Sessions);
        var file = JsonNode.Parse((await repo.ReadLiveAsync(LocationId, null)).Text!)!.AsObject();
        var context = new PosDesignContext { Platform = "windows", DeviceId = "pos-1", DeviceKind = "pos" };

        var exit = default(PosDesignExitResult);
        using (var session = PosDesignSession.Open(new PosDesignStart(file, "main", "base", context, LocationId),
                   new PosDesignEntryState(PosDesignTicketState.Empty, false, false, CanPublish: true)))
        {
            // Apply returns null when the edit is accepted; the move puts discount first in
            // menuBar.
            Assert.Null(session.Apply(JsonNode.Parse("""{"op":"move","id":"discount","zone":"menuBar","index":0}""")!.AsObject()));
            exit = session.Exit(PosDesignExitKind.Save, "workspace");
        }
        var writer = new PosDesignWriter(rig.Owner.Storage, () => rig.Brand.DataBucket);
        // The save goes to the same per-location path the repository reads, so the live reader
        // below sees the edited file.
        var write = await writer.SaveAsync(PosViewSettingsRepository.LocationPath(await OwnerAsync(), LocationId), LocationId, exit.Save!, context);
        Assert.Equal(PosDesignSaveKind.Saved, write.Kind);

        // TrySetResult keeps only the first applied view, so a later re-apply does not throw.
        var applied = new TaskCompletionSource<PosViewSettings>();
        using var live = new PosSettingsLive(new PosSettingsLiveOptions
        {
            LocationId = () => LocationId,
            Read = (loc, etag, ct) => repo.ReadLiveAsync(loc, etag, ct),
            Compose = (text, ct) => repo.ComposeLiveAsync(text, ct),
            Apply = (_, view) => { applied.TrySetResult(view); return Task.CompletedTask; },
        });
        // A socket-connected trigger makes the live settings read, compose and apply the file
        // once.
        live.OnTrigger(Garvora.Pos.SettingsSync.FallbackTrigger.WsConnected);
        var shown = (await applied.Task.WaitAsync(TimeSpan.FromSeconds(20))).ForWorkspace(new PosWorkspaceContext()).ForDevice(PosFormFactor.Desktop);
        // The saved move is in effect: discount now comes before xReport and no longer appears in
        // the ticket bar.
        Assert.Equal(["discount", "xReport"], shown.Screen.Order("menuBar"));
        Assert.DoesNotContain("discount", shown.Screen.Order("ticketBar"));
    }

    [Fact]
    public void TheCommandRegistryGivesTheVisibleAndEnabledCommandsForTwoSetsOfFacts()
    {
        // Sanitizing drops the command id the registry does not know, so only xReport and
        // posWriteoff stay in menuBar.
        var layout = PosScreenLayouts.Sanitize(JsonNode.Parse(
            """{"base":{"zones":{"menuBar":["xReport","posWriteoff","unknownCommand"],"ticketBar":["discount"]},"hidden":[]}}"""));
        var view = PosScreenView.Of(layout, new PosScreenFlags(), PosFormFactor.Desktop);

        var idle = new PosCommandContext { Taking = false, ShiftOpen = false };
        // With no shift and no ticket, xReport is shown but disabled, while posWriteoff and
        // discount are not shown at all.
        Assert.Equal([new PosCommandState("xReport", false)], PosScreenCommands.Zone(view, "menuBar", idle));
        Assert.Empty(PosScreenCommands.Zone(view, "ticketBar", idle));

        // With a shift open, a new ticket that has lines, a connection and discount rights, every
        // placed command is visible and enabled.
        var selling = new PosCommandContext { Taking = true, ShiftOpen = true, NewTicket = true, HasLines = true, Online = true, CanDiscount = true };
        Assert.Equal([new PosCommandState("xReport", true), new PosCommandState("posWriteoff", true)],
            PosScreenCommands.Zone(view, "menuBar", selling));
        Assert.Equal([new PosCommandState("discount", true)], PosScreenCommands.Zone(view, "ticketBar", selling));
    }

    /// <summary>Sends the public address search's host to the backend stand-in, as the machine's resolver would.</summary>
    private sealed class SearchHost(Uri backend) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // UriBuilder keeps the path and query, so only the scheme, host and port are swapped
            // for the backend's.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = backend.Scheme, Host = backend.Host, Port = backend.Port }.Uri;
            return base.SendAsync(request, ct);
        }
    }
}

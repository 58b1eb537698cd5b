/*
 * Runs the till's ticket and line editing commands through its controller over placed orders and
 * fresh tickets. The commands covered are moving a line between bills, merging bills, table
 * service fees, line serials, seller assignment, free-price lines, price overrides, customers,
 * sticky variants and quick-menu tiles. Each test opens a seat or till, acts through the
 * controller, and drains the pipeline before it reads the stored order. Tests that touch free
 * prices first call `FreePriceGateAsync`, which writes the location's settings and loads them
 * before the gate is read.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Hall.Timeline;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Service.QuickMenu;
using Garvora.Pos.Taking;
using Garvora.Pos.Taking.LineStaff;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosController;
using Garvora.Tests.PosHost;

namespace Garvora.Tests.PosTicket;

/// <summary>The till's commands that edit the ticket and its items (batch B), through the controller and hosts as the
/// till composes them over the owner's orders on moto's S3, the order pipeline stand-in and the backend stand-in.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosTicketJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    /// <summary>
    /// An empty option map, passed as the chosen options of each added line.
    /// </summary>
    private static readonly Dictionary<string, string> NoOptions = [];

    /// The location's free-price gate with open amounts and price overrides allowed, as the till reads it.
    private async Task<(string Owner, PosFreePriceSettings Free)> FreePriceGateAsync()
    {
        // The settings key is scoped to the owner, so the owner id is needed before the upload.
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        // Open amounts and overrides are on and reasons are off, so the later refusal of a lower
        // price without a reason comes from the gate's own rule.
        await rig.Owner.Storage.UploadTextAsync(rig.Brand.DataBucket, TakingLocationSettings.KeyOf(owner, OrdersRig.LocationId),
            """{"settings":{"posFreePrice":{"openAmount":true,"priceOverride":true,"reasonRequired":false}}}""");
        var settings = new TakingLocationSettings(async ct => await rig.Owner.Sessions.CurrentOwnerIdAsync(ct),
            async (key, ct) => await rig.Owner.Storage.DownloadTextAsync(rig.Brand.DataBucket, key, ct));
        // The gate is read only after `WarmAsync` has loaded this location's settings.
        await settings.WarmAsync(OrdersRig.LocationId);
        var free = settings.FreePriceOf(OrdersRig.LocationId);
        return (owner, free);
    }

    [Fact]
    public async Task ALineMovesOntoAnotherOpenBillAndTheRestOfItsBillIsMergedThere()
    {
        // The first bill holds Soup 6 and Tea 2 (total 8); the second holds Cake 4.
        var from = await rig.PlaceAsync("new", ("a1", "Soup", 6, false), ("a2", "Tea", 2, false));
        var to = await rig.PlaceAsync("new", ("b1", "Cake", 4, false));
        await using var till = await PosController.PosTill.OpenAsync(rig, "till-mv");
        // `listed[0]` is the first bill and `listed[1]` the second, with the totals 8 and 4
        // checked as they are listed.
        var listed = await till.ListAsync((from, "new", 8), (to, "new", 4));
        till.Controller.StartAddItems(listed[0]);
        var flashes = new List<string>();
        // Flash texts are collected in `flashes`, and "no access" is the text given when access is
        // denied.
        var moves = TakingMoveLines.For(till.Controller, MoveLinesTexts.From(), () => "no access", flashes.Add);

        await moves.OpenAsync();
        var ui = moves.State.Value!;
        // The other open bill is the only target offered.
        var selection = new MoveSelection { Target = Assert.Single(ui.Targets.OpenBills) };
        // Selects one unit of Soup.
        selection.Step(ui.Lines.Single(l => l.Name == "Soup"), 1);
        await moves.ConfirmAsync(selection.Refs, selection.Target);
        // A null state means the move sheet closed after the confirm.
        Assert.Null(moves.State.Value);
        Assert.Equal([MoveLinesTexts.From().Done], flashes);
        await rig.Pipeline.DrainAsync();
        Assert.Equal(["Cake", "Soup"], await ItemsAsync(to));

        // The merge pulls what is left of the first bill onto the second.
        var options = till.Controller.MergeOptionsFor(listed[1]);
        // Pull makes the second bill the target and takes the first bill, which now holds only
        // Tea, as the source.
        var pair = BillMergePick.MergePair(options, new BillMergeChoice(BillMergeKind.Pull, options.Bills.Single(b => b.Order.OrderId == from)))!.Value;
        Assert.IsType<MoveLinesOutcome.Done>(await till.Controller.MergeBillsAsync(pair.Source, pair.Target, pair.TargetLabel));
        await rig.Pipeline.DrainAsync();
        // After the merge, all three items sit on the second bill.
        Assert.Equal(["Cake", "Soup", "Tea"], await ItemsAsync(to));
    }

    [Fact]
    public async Task ABillMergedOntoATableBillTakesTheTablesServiceFeeWhateverTheCaseOfItsCode()
    {
        var from = await rig.PlaceAsync("new", ("a1", "Soup", 6, false));
        var to = await rig.PlaceAsync("new", ("b1", "Cake", 4, false));
        await using var till = await PosController.PosTill.OpenAsync(rig, "till-mf");
        var listed = await till.ListAsync((from, "new", 6), (to, "new", 4));
        // The orders carry the table's code as "T1"; the table list holds it as "t1".
        till.Controller.SetTableCodes([new TableCode("t1", "Table 1", OrdersRig.LocationId, true, "percentage", 10)]);

        // The table code is given in lower case on the table list, while the orders carry it in
        // upper case.
        var options = till.Controller.MergeOptionsFor(listed[1]);
        var pair = BillMergePick.MergePair(options, new BillMergeChoice(BillMergeKind.Pull, options.Bills.Single(b => b.Order.OrderId == from)))!.Value;
        Assert.IsType<MoveLinesOutcome.Done>(await till.Controller.MergeBillsAsync(pair.Source, pair.Target, pair.TargetLabel));
        await rig.Pipeline.DrainAsync();
        var canon = (await rig.Orders.FetchOrderCanonAsync(OrdersRig.Domain, to))!;
        // After the merge the bill totals 6 + 4 = 10, and the table's 10 percent fee is 1, stored
        // as 100 minor units.
        Assert.Equal(100, (long?)canon["serviceCharge"]?["amountMinor"]);

        // Opened to add items, the bill sits at that table and takes its fee.
        till.Controller.StartAddItems(listed[1] with { QrCode = "T1" });
        // The upper-case code on the order resolves to the lower-case table id.
        Assert.Equal("t1", till.Controller.Taking.Value.Table?.Id);
    }

    [Fact]
    public async Task ASerialGoesOnOneUnitOfALineAndIsThenTakenOnTheTicket()
    {
        await using var seat = await PosSeat.OpenAsync(rig, "till-sn");
        Assert.True(seat.Taking.NewTicket());
        // The phone line is added with a quantity of 2, so a serial splits it.
        seat.Controller.AddLine(PosSeat.Dish("phone", "Phone", 300), NoOptions, [], 2);
        var line = seat.Controller.Taking.Value.Lines.Single();

        // Setting a serial moves one unit onto it and leaves the other unit on a new line, whose
        // id is `RestLineId`.
        var put = await seat.Controller.SetLineSerialAsync(line.LineId, "SN-1");
        Assert.Equal(LineEditOutcome.Done, put.Outcome);
        var lines = seat.Controller.Taking.Value.Lines;
        Assert.Equal([(1.0, "SN-1"), (1.0, null)], lines.Select(l => (l.Quantity, l.SerialNumber)));
        // The remaining unit without a serial is the second line.
        Assert.Equal(put.RestLineId, lines[1].LineId);
        // The same serial on the other unit is refused: the ticket holds it already.
        Assert.Equal(line.LineId, seat.Controller.SerialTakenInTicket(put.RestLineId!, "SN-1"));
    }

    [Fact]
    public async Task TheTicketsLinesAreSignedByTheirSellerAndTheSignatureTakenOff()
    {
        await using var seat = await PosSeat.OpenAsync(rig, "till-ls");
        Assert.True(seat.Taking.NewTicket());
        seat.Controller.AddLine(PosSeat.Dish("soup", "Soup", 6), NoOptions, [], 1);
        seat.Controller.AddLine(PosSeat.Dish("tea", "Tea", 2), NoOptions, [], 1);
        // Selects every active line on the ticket as the targets.
        var all = PosLineStaff.Targets(seat.Controller.Taking.Value.Lines, PosLineStaff.All, PosLineStaff.IsActive);

        // Assigning a seller sets `SellerSub` and leaves `ProviderSub` null.
        Assert.Equal(LineStaffApplyResult.Done, await seat.Controller.AssignLineStaffAsync(all, "emp-7"));
        Assert.All(seat.Controller.Taking.Value.Lines, l => Assert.Equal(("emp-7", null), (l.SellerSub, l.ProviderSub)));
        // Assigning the same seller again changes nothing and answers `Nothing`.
        Assert.Equal(LineStaffApplyResult.Nothing, await seat.Controller.AssignLineStaffAsync(all, "emp-7"));

        // Assigning null takes the seller off every line.
        Assert.Equal(LineStaffApplyResult.Done, await seat.Controller.AssignLineStaffAsync(all, null));
        Assert.All(seat.Controller.Taking.Value.Lines, l => Assert.Null(l.SellerSub));
    }

    [Fact]
    public async Task AnOpenAmountAndALinesOwnPriceGoThroughTheLocationsFreePriceGate()
    {
        var (owner, free) = await FreePriceGateAsync();
        await using var seat = await PosSeat.OpenAsync(rig, "till-fp");
        var c = seat.Controller;
        Assert.True(seat.Taking.NewTicket());
        // The operator gets owner permissions under the owner's id.
        var op = c.FreePriceOperatorOf(PosPermissions.Of("owner", null), owner);

        // An open amount of 12.5 for 2 units gives a line total of 25.
        var open = PosFreePrice.EvaluateOpenAmountAdd(free, op, c.FreePriceOrderState(), null, PosFreePrice.TaxProfileOf(free),
            new OpenAmountInput(c.NewFreePriceLineId(), 12.5, 2, "Gift wrap"));
        Assert.True(c.AddOpenAmountLine(open, "Gift wrap", "", PosFreePrice.TaxProfileOf(free)));
        Assert.Equal(("Gift wrap", 25.0), c.Taking.Value.Lines.Select(l => (l.Name, l.LineTotal)).Single());

        c.AddLine(PosSeat.Dish("soup", "Soup", 6), NoOptions, [], 1);
        var soup = c.Taking.Value.Lines.Single(l => l.Name == "Soup");
        PriceOverrideInput Cheaper(string? reason) => new(soup.LineId, 4, reason);
        // A lower price needs a reason even where the location asks none for the rest.
        var refused = PosFreePrice.EvaluatePriceOverrideSet(free, op, c.FreePriceOrderState(), PosOrderController.PriceLineOf(soup), Cheaper(null));
        // Lowering Soup from 6 to 4 without a reason is refused even though the location sets
        // `reasonRequired` to false.
        Assert.Equal(PosFreePrice.Refusals.ReasonRequired, refused.Refusal);
        var cheaper = PosFreePrice.EvaluatePriceOverrideSet(free, op, c.FreePriceOrderState(), PosOrderController.PriceLineOf(soup), Cheaper("price_match"));
        // `SetLinePriceAsync` applies the verdict the gate gave for the override with a reason.
        Assert.Equal(CompOutcome.Done, (await c.SetLinePriceAsync(cheaper)).Outcome);
        // Soup has a quantity of 1, so its line total is the new price.
        Assert.Equal(4, c.Taking.Value.Lines.Single(l => l.Name == "Soup").LineTotal);
    }

    [Fact]
    public async Task ALinesNewPriceOnAnOpenOrderResetsItsCheckDiscountOnTheNewSubtotal()
    {
        var (owner, free) = await FreePriceGateAsync();
        // The open order holds Soup 6 and Tea 2, a subtotal of 8.
        var orderId = await rig.PlaceAsync("new", ("a1", "Soup", 6, false), ("a2", "Tea", 2, false));
        await using var till = await PosController.PosTill.OpenAsync(rig, "till-fd");
        var c = till.Controller;
        c.StartAddItems((await till.ListAsync((orderId, "new", 8)))[0]);
        // `StartAddItems` loads the order's lines, so the test waits until both lines are there.
        await PosSeat.UntilAsync(() => c.Taking.Value.Lines.Count == 2);
        // The test takes a null answer as the discount being applied.
        Assert.Null(await c.ApplyCheckDiscountAsync(new PosCheckDiscountRule(PosCheckDiscount.Pct, 10)));
        await rig.Pipeline.DrainAsync();

        var soup = c.Taking.Value.Lines.Single(l => l.Name == "Soup");
        var op = c.FreePriceOperatorOf(PosPermissions.Of("owner", null), owner);
        var cheaper = PosFreePrice.EvaluatePriceOverrideSet(free, op, c.FreePriceOrderState(), PosOrderController.PriceLineOf(soup),
            new PriceOverrideInput(soup.LineId, 4, "price_match"));
        Assert.Equal(CompOutcome.Done, (await c.SetLinePriceAsync(cheaper)).Outcome);
        await rig.Pipeline.DrainAsync();
        // 10 % of the new subtotal 4 + 2, not of the old 6 + 2.
        var canon = (await rig.Orders.FetchOrderCanonAsync(OrdersRig.Domain, orderId))!;
        // At the new price the discount is 10 percent of 4 + 2 = 0.6; at the old subtotal of 8 it
        // would have been 0.8.
        Assert.Equal(0.6, (double?)canon["discountAmount"]);
    }

    [Fact]
    public async Task ACustomerAttachedToTheTicketIsTheTillsLastCustomerAndABadPhoneIsRefused()
    {
        await using var seat = await PosSeat.OpenAsync(rig, "till-cu");
        var c = seat.Controller;
        Assert.True(seat.Taking.NewTicket());
        var me = seat.Actor.Sub;

        // A non-null answer is the refusal of the malformed phone, and a refused customer is not
        // remembered as the last one.
        Assert.NotNull(await c.AttachCustomerAsync(new PosTicketCustomer("12-3", "Ann"), me));
        Assert.Null(c.LastCustomer(me));

        // Once accepted, the phone is stored without spaces and the name is trimmed.
        Assert.Null(await c.AttachCustomerAsync(new PosTicketCustomer("+1 555 010 2030", " Ann "), me));
        Assert.Equal(new PosTicketCustomer("+15550102030", "Ann"), c.Taking.Value.Customer);
        // On a new ticket, the remembered last customer is attached again.
        Assert.True(seat.Taking.NewTicket());
        Assert.Null(await c.AttachCustomerAsync(c.LastCustomer(me)!, me));
        Assert.Equal("Ann", c.Taking.Value.Customer?.Name);
    }

    [Fact]
    public async Task AVariantPinnedBeforeTheItemIsTheOneItsLineGets()
    {
        await using var seat = await PosSeat.OpenAsync(rig, "till-st");
        Assert.True(seat.Taking.NewTicket());
        var coffee = PosSeat.Dish("coffee", "Coffee", 3);
        coffee.VariantGroups = [new CdnVariantGroup { Id = "size", Name = "Size", Variants =
            [new CdnVariant { Id = "s", Name = "Small", Price = 3, IsDefault = true }, new CdnVariant { Id = "l", Name = "Large", Price = 4 }] }];

        // The large variant is armed before the item is opened, so the line takes it in place of
        // the default small one.
        seat.Controller.ArmSticky([PosStickyVariant.Custom("large")!]);
        await seat.Controller.OpenItemOptionsAsync(coffee);

        // Opening the options adds the line with no pick made, so the test waits for it.
        await PosSeat.UntilAsync(() => seat.Controller.Taking.Value.Lines.Count == 1);
        Assert.Equal("l", seat.Controller.Taking.Value.Lines.Single().Variants["size"]);
        // The sticky choice is used up by the line it was applied to.
        Assert.Empty(seat.Controller.Sticky.Value);
    }

    [Fact]
    public async Task ATicketLineIsSavedAsATileOfTheLocationsQuickMenu()
    {
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        // The tiles are saved into the location's view-settings file.
        var key = PosViewSettingsRepository.LocationPath(owner, OrdersRig.LocationId);
        // A theme is stored first so the test can check that saving the tiles keeps the file's
        // other fields.
        await rig.Owner.Storage.UploadTextAsync(rig.Brand.DataBucket, key, """{"theme":"dark"}""");
        var frames = new List<string>();
        // The third delegate records each frame it is given and reports success; the test expects
        // exactly one.
        var writer = new PosQuickMenuWriter(rig.Owner.Storage, () => rig.Brand.DataBucket,
            (frame, _) => { frames.Add(frame); return Task.FromResult(true); });
        await using var seat = await PosSeat.OpenAsync(rig, "till-qt");
        Assert.True(seat.Taking.NewTicket());
        seat.Controller.AddLine(PosSeat.Dish("soup", "Soup", 6), NoOptions, [], 2);
        // The tile is built from the ticket's target line: item soup, label "Soup ×2", quantity 2.
        var tile = PosQuickTileSave.FromLine(PosQuickTileSave.TargetLine(seat.Controller.Taking.Value.Lines, null)!, null, "Soup ×2", null, null,
            DateTimeOffset.UtcNow)!;

        var save = await writer.SaveAsync(key, OrdersRig.LocationId, (tabs, tiles) =>
        {
            // With no tabs, a single empty tab is used, and with no tiles, `PosQuickTiles.None`;
            // the tile is then placed on tab 0.
            var placed = PosQuickTileSave.Place(tabs.Count == 0 ? [[]] : tabs, tiles ?? PosQuickTiles.None, 0, tile);
            // Only string entries are kept in each tab, and a refused placement passes its reason
            // on.
            return new QuickMenuEdit([.. placed.Tabs.Select(r => (IReadOnlyList<string>)[.. r.OfType<string>()])], placed.Tiles,
                placed.Ok ? null : placed.Reason, placed);
        });

        Assert.Equal(QuickMenuSaveKind.Ok, save.Kind);
        var stored = (JsonObject)JsonNode.Parse((await rig.Owner.Storage.DownloadTextAsync(rig.Brand.DataBucket, key))!)!;
        Assert.Equal("dark", (string?)stored["theme"]);
        // The saved tiles are read back through `Sanitize`, which should leave exactly one.
        var saved = PosQuickTiles.Sanitize(stored["quickTiles"]).Values.Single();
        Assert.Equal(("soup", "Soup ×2", 2), (saved.ItemId, saved.Label, saved.Quantity));
        Assert.Single(frames);
    }

    /// <summary>
    /// Item names are sorted so the checks do not depend on the order the items are stored in.
    /// </summary>
    private async Task<string[]> ItemsAsync(string orderId) =>
        [.. (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, orderId))!.Items.Select(i => i.ItemName).Order()];
}

using Garvora.LanBridge.Stub;
using Garvora.Orders.Pay;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Layaway;
using Garvora.App.Pos;
using Garvora.Pos.Sync;
using System.Text.Json.Nodes;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;

namespace Garvora.Tests.PosTill;

/// <summary>The till's composition (<see cref="TillRig"/>): shifts and receipts through its journal to the staff
/// backend stand-in, card sales on the paired LAN bridge stand-in's terminal, order writes through the journal's
/// signal sink to the order pipeline stand-in on moto's S3.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosTillJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    [Fact]
    public async Task AShiftIsOpenedAndClosedThroughTheJournalAndItsZReportHoldsItsSales()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var bridge = await LanBridgeStub.StartAsync("1357");
        await using var till = await TillRig.OpenAsync(rig, "till-z", await TillRig.PairAsync(bridge, "1357"));
        // One shift is open per cashier: one another test left open is closed first.
        foreach (var left in await till.Checkout.LoadOpenShiftsAsync(OrdersRig.LocationId))
            await till.Controller.CloseShiftAsync(OrdersRig.LocationId, left.Id, 0, null, CancellationToken.None, extras: null);

        var opened = await till.Controller.OpenShiftAsync(OrdersRig.LocationId, 100, null, CancellationToken.None);
        // The backend answered the open: the shift carries the id it gave, not the journal's local one.
        Assert.StartsWith("cs", opened.Id);
        Assert.False(opened.Pending);
        await SellAsync(till, opened.Id, ("Soup", 6, "cash"), ("Tea", 4, "card"));
        // The till's ledger, which an offline close reports from, holds the shift's sales.
        var local = till.Ledger.Report(opened);
        Assert.Equal((2, 600L, 400L), (local.OrdersCount, local.Cash.TotalMinor, local.Card.TotalMinor));

        var closed = (await till.Controller.CloseShiftAsync(OrdersRig.LocationId, opened.Id, 106, null, CancellationToken.None, extras: null))!;
        Assert.Equal("closed", closed.Status);
        // The Z report the shift page shows is the close's answer.
        var z = closed.Report!;
        Assert.Equal((opened.Id, 2, 10d), (z.ShiftId, z.OrdersCount, z.GrossSales));
        Assert.Equal((6d, 4d, 106d), (z.Cash.Total, z.Card.Total, z.ExpectedCash));
        Assert.True(till.TillSync.Status.IsIdle);
    }

    [Fact]
    public async Task AShiftClosedUnderTheCountPolicyAnswersTheZReportTheXReportCounted()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var bridge = await LanBridgeStub.StartAsync("9753");
        await using var till = await TillRig.OpenAsync(rig, "till-zp", await TillRig.PairAsync(bridge, "9753"));
        foreach (var left in await till.Checkout.LoadOpenShiftsAsync(OrdersRig.LocationId))
            await till.Controller.CloseShiftAsync(OrdersRig.LocationId, left.Id, 0, null, CancellationToken.None, extras: null);
        var storage = rig.Owner.Storage;
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        await storage.UploadTextAsync(rig.Brand.DataBucket, TakingLocationSettings.KeyOf(owner, OrdersRig.LocationId),
            """{"settings":{"cashCountPolicy":{"tolerance":1}}}""");
        var settings = new TakingLocationSettings(async ct => await rig.Owner.Sessions.CurrentOwnerIdAsync(ct),
            (key, ct) => storage.DownloadTextAsync(rig.Brand.DataBucket, key, ct));
        await settings.WarmAsync(OrdersRig.LocationId);
        var opened = await till.Controller.OpenShiftAsync(OrdersRig.LocationId, 100, null, CancellationToken.None);

        // A cash sale, a card sale, a gift card sold for cash and a layaway's cash deposit.
        await SellAsync(till, opened.Id, ("Soup", 6, "cash"), ("Tea", 4, "card"));
        await till.Controller.SellGiftCardAsync(OrdersRig.LocationId, opened.Id, 5, "cash", null, "en", "gcs-" + Guid.NewGuid().ToString("N"), "Gift card");
        var lamp = await till.RingUpAsync("Lamp", 40);
        var state = (await till.Controller.PrepareLayawayAsync(lamp.Order, ru: false)).State!;
        var layaway = PosLayaways.New(PosLayaways.AddDays(PosLayaways.LocalDay(DateTimeOffset.Now), 7), "Ann", null, null, "Nina",
            DateTimeOffset.UtcNow.ToString("o"));
        Assert.True((await till.Controller.LayawayDepositAsync("cash", 1200, state, PosLayaways.NewOpId(lamp.Order.OrderId, 1), "Deposit",
            opened.Id, new ReceiptAudit(), null, layaway, "Layaway deposit", created: true)).Signalled);

        var (current, x, _) = await till.Controller.XReportAsync(OrdersRig.LocationId);
        // The drawer: the float, the cash sale, and the gift card's and the deposit's cash paid in, each once.
        Assert.Equal(123, x.ExpectedCash);
        // The till's ledger, which a close without the backend's report reports from, counts what the X report counts.
        var local = till.Ledger.Report(current);
        Assert.Equal((x.Cash.Total, x.Card.Total, x.ExpectedCash), (ShiftLedger.Major(local.Cash.TotalMinor),
            ShiftLedger.Major(local.Card.TotalMinor), ShiftLedger.Major(local.ExpectedCashMinor)));
        var closed = (await new PosShiftClose(till.Controller, settings, () => 0, () => 0).CloseAsync(opened, x.ExpectedCash, "USD"))!;
        var z = closed.Report!;
        Assert.Equal((x.Cash.Total, x.Card.Total, x.Other.Total, x.ExpectedCash), (z.Cash.Total, z.Card.Total, z.Other.Total, z.ExpectedCash));
    }

    /// <summary>Counter sales paid at the till on the shift, each by its method.</summary>
    private static async Task SellAsync(TillRig till, string shiftId, params (string Dish, double Price, string Method)[] sales)
    {
        foreach (var (dish, price, method) in sales)
        {
            await till.RingUpAsync(dish, price);
            await till.Checkout.ConfirmAsync(new PayChoice(0, method, shiftId, till.Actor.Sub, CashReceived: method == "cash" ? price : null));
            Assert.Equal(method, (await till.PaidAsync()).Method);
            till.Checkout.CloseResult();
        }
    }

    [Fact]
    public async Task AReceiptTheBackendRejectedIsNotReportedAsStillPending()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pos-till-" + Guid.NewGuid().ToString("N"));
        using var http = rig.Auth.Http();
        using var journals = await TillJournals.StartAsync(rig, dir, "till-rj", http);
        var opId = Guid.NewGuid().ToString("N");

        // A receipt without lines is refused by the backend: the record fails with the backend's code.
        var recorded = await journals.Receipts.RecordAsync(new JsonObject
        {
            ["opId"] = opId, ["locationId"] = OrdersRig.LocationId, ["items"] = new JsonArray(), ["total"] = 0,
        });
        Assert.Equal("invalid_receipt", Assert.IsType<ReceiptsJournal.Result.Failed>(recorded).Code);
        // Its rejected command stays in the journal for the user, but nothing is in flight for the receipt.
        Assert.False(await journals.Receipts.HasPendingAsync(ReceiptsJournal.Entity(opId)));
    }

    [Fact]
    public async Task ACustomerIsFoundByNameInTheOwnersGuestDirectory()
    {
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        using (var db = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={file};Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE customer (customer_id TEXT, display_name TEXT, last_order_at TEXT);
                CREATE TABLE alias (customer_id TEXT, kind TEXT, alias_key TEXT);
                INSERT INTO customer VALUES ('c1','Nino Beridze','2030-03-10'), ('c2','Giorgi','2030-03-01');
                INSERT INTO alias VALUES ('c1','phone','phone:+995555123456'), ('c2','phone','phone:+995599000111');
                """;
            cmd.ExecuteNonQuery();
        }
        await rig.Auth.CreateBucketAsync(Garvora.Pos.Money.GuestDirectory.DbBucket);
        await rig.Owner.Sessions.Storage().PutBytesAsync(Garvora.Pos.Money.GuestDirectory.DbBucket,
            $"users/{owner}/customers/customers.db", await File.ReadAllBytesAsync(file), "application/octet-stream");
        await using var till = await TillRig.OpenAsync(rig, "till-g");

        Assert.True(till.Taking.NewTicket());
        till.Controller.OpenCustomer();
        await PosSeat.UntilAsync(() => till.Controller.CustomerUi.Value is { LoadingSources: false, Directory.Count: > 0 });
        var found = Assert.Single(till.Controller.CustomerCandidates("beridze"));
        Assert.Equal(("Nino Beridze", "995555123456"), (found.Name, found.Phone));
    }

    [Fact]
    public async Task ASecondCardSaleAtTheVenueIsChargedAtThePairedTerminal()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var bridge = await LanBridgeStub.StartAsync("2468");
        await using var till = await TillRig.OpenAsync(rig, "till-c", await TillRig.PairAsync(bridge, "2468"));

        foreach (var price in new[] { 6.0, 4.0 })
        {
            await till.RingUpAsync("Tea", price);
            Assert.NotNull(till.Checkout.State.Value.Terminal);
            await till.Checkout.ConfirmAsync(new PayChoice(0, "card"));
            Assert.Equal("card", (await till.PaidAsync()).Method);
            till.Checkout.CloseResult();
        }
        Assert.Equal([600L, 400L], PosDevices.For(bridge.Port).Terminal.Charges.Select(c => (long)c["amountMinor"]!).Order().Reverse());
    }

    [Fact]
    public async Task AnOrderWrittenWhileTheBackendIsDownArrivesWithItsVenueWhenItIsBack()
    {
        await using var till = await TillRig.OpenAsync(rig, "till-o");
        await till.BackendDownAsync();
        Assert.True(till.Taking.NewTicket());
        till.Controller.AddLine(PosSeat.Dish("soup", "Soup", 6), new Dictionary<string, string>(), [], 2);

        var parked = await till.Taking.ParkAsync();
        Assert.NotNull(parked.OrderId);

        await till.BackendUpAsync();
        await using (rig.Pipeline.Start())
            await PosSeat.UntilAsync(() => till.TillSync.Status.Waiting == 0);
        await till.Monitor.RefreshAsync();
        var order = till.Monitor.Orders.Orders.Single(o => string.Equals(o.OrderId, parked.OrderId, StringComparison.OrdinalIgnoreCase));
        Assert.Equal(OrdersRig.LocationId, order.LocationId);
        var canon = (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, parked.OrderId!))!;
        Assert.Equal(2, canon.Items.Single().Quantity);
    }
}

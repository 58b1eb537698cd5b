/*
 * Drives each terminal operation through the controller its screen uses, built from the shell's
 * context for that kind, against a backend that TsdRig starts. After each run the outcome is
 * checked on the server: stock, prices, cells, tasks, acts and documents. The private helpers join
 * the pieces as the screens do: a stocktake controller over the API, and a post that first waits
 * for the session's commands and refreshes. They also provide a loopback TCP printer that records
 * one job's bytes, a print runtime aimed at it, and a purchase order sent to a supplier. Several
 * tests first post a receipt or a transfer through the runtime's client, so later steps find stock
 * or codes already in place.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Garvora.Core.Platform;
using Garvora.LanBridge.Stub;
using Garvora.Print;
using Garvora.Print.Driver;
using Garvora.Print.Render;
using Garvora.Print.Transport;
using Garvora.Sync;
using Garvora.Tests.Auth;
using Garvora.Tsd;
using Garvora.Tsd.Cells;
using Garvora.Tsd.Cutting;
using Garvora.Tsd.Egais;
using Garvora.Tsd.Lookup;
using Garvora.Tsd.Marking;
using Garvora.Tsd.Moves;
using Garvora.Tsd.Picking;
using Garvora.Tsd.Pricing;
using Garvora.Tsd.Purchase;
using Garvora.Tsd.Receiving;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Stocktake;
using Garvora.Tsd.Tasks;

namespace Garvora.Tests.Tsd;

/// <summary>One job a test: each operation's controller, joined as its screen joins it, against the stand-in.</summary>
[Collection(AuthCollection.Name)]
public sealed class TsdOperationTests
{
    /// <summary>
    /// The last argument is a lambda, so the session's cells JSON is read from the context's meta
    /// on each call rather than once; it yields null while there is no meta.
    /// </summary>
    private static StocktakeController Stocktake(TsdOperationContext ctx) =>
        new(ctx.Who, ctx.Client, ctx.Snapshot, ctx.Scope, new StocktakeApiBackend(ctx.Api), () => ctx.Meta()?.CellsJson);

    /// <summary>The screen's «post», pressed once the session's commands have gone out: the session is
    /// refreshed from the server, then posted on its base.</summary>
    private static async Task<AwaitOutcome> PostAsync(TsdOperationContext ctx, StocktakeController st)
    {
        // Waits until the client has sent every queued command of the session; a refresh before
        // that could read a server state missing the last scans.
        await TsdRig.DrainedAsync(ctx.Client, st.State.SessionId!);
        await st.RefreshAsync();
        // The session is looked up again from the client after the refresh, and that fresh copy is
        // posted; the awaited outcome is Applied on success.
        return await ctx.PostAsync(ctx.Client.Session(ctx.Who, st.State.SessionId!)!, true);
    }

    /// <summary>A label printer on a free loopback port, and the bytes it receives from one job.</summary>
    private static (TcpListener Printer, Task<byte[]> Received) Printer()
    {
        // Port 0 makes the OS pick a free port; the listener stays open, so PrintOn can read its
        // actual port from LocalEndpoint.
        var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        // Accepts a single connection and copies it until the sender closes, so the task completes
        // only after one whole job has arrived; a second job would find no one accepting.
        return (printer, Task.Run(async () =>
        {
            using var client = await printer.AcceptTcpClientAsync();
            using var bytes = new MemoryStream();
            await client.GetStream().CopyToAsync(bytes);
            return bytes.ToArray();
        }));
    }

    /// <summary>The terminal's print runtime with that printer selected as a ZPL device.</summary>
    private static PrintRuntime PrintOn(TsdOperationContext ctx, TcpListener printer)
    {
        // The print runtime keeps its files under the rig's data root and renders text with the
        // grid rasterizer.
        var print = PrintRuntime.CreateDefault(Path.Combine(ctx.Runtime.Layout.Root, "print-rt"), new GridTextRasterizer(), null);
        // Setup becomes one TCP printer at the listener's address speaking ZPL, with Device as the
        // destination, so jobs go to that socket.
        print.Setup.Update(s => s with
        {
            Printers = [new PrinterProfile("p1", "Shelf", TransportKind.Tcp, $"127.0.0.1:{((IPEndPoint)printer.LocalEndpoint).Port}",
                new PrinterOptions { Language = PrinterLanguage.Zpl })],
            Destination = PrintDestination.Device,
        });
        // Started only after setup is in place.
        print.Start();
        return print;
    }

    /// <summary>A purchase order for the product sent to the stand-in's supplier.</summary>
    private static async Task<PoSendResult> SendPoAsync(TsdOperationContext ctx, string productId, double qty) =>
        Assert.IsType<TsdApiResult<PoSendResult>.Ok>(await new PurchaseApiBackend(ctx.Api, ctx.Who.WarehouseId)
            .SendAsync(PoDraft.Empty("sup-1").Add(productId, "Milk", "pcs", qty), true)).Value;

    [Fact]
    public async Task A_price_check_shows_the_card_and_an_unknown_code_is_attached_to_the_product()
    {
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000077", 89.9);
        var shell = await rig.ShellAsync();
        var env = LookupEnv.For(shell.Context(TsdOperationKind.PriceCheck)!);
        var check = new PriceCheckController(env);

        // The known barcode gives Found with exactly one card, carrying the id and the price 89.9
        // set on creation.
        await check.OnScanAsync(TsdRig.Scan("4600000000077"));
        var card = Assert.Single(Assert.IsType<CheckResult.Found>(check.Result).Cards);
        Assert.Equal((milk, 89.9), (card.Id, card.Price));

        // A barcode no product has gives Unknown; the attach panel is opened for that code, and an
        // AttachModel searching by the name Milk finds one product.
        await check.OnScanAsync(TsdRig.Scan("4600000000084"));
        var unknown = Assert.IsType<CheckResult.Unknown>(check.Result);
        check.OpenAttach(unknown.Code);
        var attach = new AttachModel(env, unknown.Code) { Query = "Milk" };
        // Picking the single search hit attaches the code and returns the updated product.
        var done = await attach.PickAsync(Assert.Single(attach.Found));
        // After the controller is told of the attach, its result is milk's card again, now reached
        // through the new code.
        await check.OnAttachedAsync(unknown.Code, done!);

        Assert.Equal(LookupNoticeKind.Attached, check.Notice?.Kind);
        // The product keeps its original barcode first and gains the new one after it.
        Assert.Equal(["4600000000077", "4600000000084"], done!.Barcodes);
        Assert.Equal(milk, Assert.Single(Assert.IsType<CheckResult.Found>(check.Result).Cards).Id);
    }

    [Fact]
    public async Task A_code_taken_by_another_product_is_refused_with_that_products_name()
    {
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000017");
        var bread = await rig.CreateProductAsync("Bread", "4600000000024");
        var shell = await rig.ShellAsync();
        var env = LookupEnv.For(shell.Context(TsdOperationKind.BarcodeCollect)!);

        // Bread's barcode cannot go to milk: the answer is Taken, naming bread, the product that
        // already holds it.
        Assert.Equal(new CatalogOutcome.Taken(bread, "Bread"), await env.Flow.AttachAsync(milk, "4600000000024"));
    }

    [Fact]
    public async Task A_purchase_order_is_sent_to_the_supplier_once_however_often_it_is_resent()
    {
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000017");
        var shell = await rig.ShellAsync();
        var ctx = shell.Context(TsdOperationKind.PurchaseOrder)!;
        var backend = new PurchaseApiBackend(ctx.Api, ctx.Who.WarehouseId);
        // Drafts are files under the rig's data root, per scope; the draft is saved and loaded
        // back, and the loaded copy is what gets sent.
        var store = new FilePoDraftStore(Path.Combine(ctx.Runtime.Layout.Root, "tsd", "purchase"));

        var supplier = Assert.Single(Assert.IsType<TsdApiResult<IReadOnlyList<PoSupplier>>.Ok>(await backend.SuppliersAsync()).Value);
        store.Save(ctx.Scope, PoDraft.Empty(supplier.Id).Add(milk, "Milk", "pcs", 12));
        var draft = store.Load(ctx.Scope);
        // The reloaded draft, one supplier and 12 milk, must be sendable.
        Assert.True(draft.CanSend);
        // The same draft is sent twice with the same flag.
        var sent = Assert.IsType<TsdApiResult<PoSendResult>.Ok>(await backend.SendAsync(draft, true)).Value;
        var again = Assert.IsType<TsdApiResult<PoSendResult>.Ok>(await backend.SendAsync(draft, true)).Value;

        Assert.Equal(("sent", true), (sent.Status, sent.Emailed));
        // The second answer equals the first field for field; that equality is how the test checks
        // the resend made no second order.
        Assert.Equal(sent, again);
    }

    [Fact]
    public async Task A_cutting_with_shares_short_of_100_is_refused_and_once_mended_moves_the_stock()
    {
        await using var rig = await TsdRig.StartAsync();
        var carcass = await rig.CreateProductAsync("Carcass", "4600000000046");
        var fillet = await rig.CreateProductAsync("Fillet", "4600000000053");
        var bones = await rig.CreateProductAsync("Bones", "4600000000060");
        var shell = await rig.ShellAsync();
        var ctx = shell.Context(TsdOperationKind.Cutting)!;
        var cut = new CuttingController(new CuttingApiBackend(ctx.Api, ctx.Who.WarehouseId), ctx.Online);
        await cut.LoadBasesAsync();

        // 10 kg of carcass go in; 6 kg of fillet and 3 kg of bones come out.
        cut.SetInput(carcass, "Carcass", "kg");
        cut.SetInputQty(10);
        cut.AddOutput(fillet, "Fillet", "kg", 6);
        cut.AddOutput(bones, "Bones", "kg", 3);
        // Shares of 70 and 20 make 90, so the post is refused before it reaches the server.
        cut.Edit(d => d.SetOutputShare(fillet, 70).SetOutputShare(bones, 20));
        await cut.PostAsync();
        // The refusal is a Plan message with SharesNot100, and Attempt stays null because nothing
        // was sent.
        Assert.Equal(new CutMessage(CutMessageKind.Plan, CutErrors.SharesNot100), cut.Message);
        Assert.Null(cut.Attempt);

        // Raising bones to 30 makes 70 + 30 = 100, and the same post now goes through.
        cut.Edit(d => d.SetOutputShare(bones, 30));
        await cut.PostAsync();

        Assert.Equal(new CutMessage(CutMessageKind.Posted, "2"), cut.Message);
        // Stock moves by the quantities entered, not by the shares: carcass −10, fillet +6, bones
        // +3.
        Assert.Equal((-10d, 6d, 3d), (await rig.StockAsync("main", carcass), await rig.StockAsync("main", fillet), await rig.StockAsync("main", bones)));
    }

    [Fact]
    public async Task A_stocktake_counted_and_posted_sets_the_stock_the_next_snapshot_reads()
    {
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000017");
        var shell = await rig.ShellAsync();
        var ctx = shell.Context(TsdOperationKind.Stocktake)!;
        var st = Stocktake(ctx);
        // LoadCatalog must run before st.Catalog is indexed by product id below.
        st.LoadCatalog();

        await st.CreateAsync(new StScope(), false, "sum-zones");
        // Scans of 2 and then 1 add up, so the counted quantity is 3, not the last scan's 1.
        await st.ScanAsync(st.Catalog[milk], 2);
        await st.ScanAsync(st.Catalog[milk], 1);
        Assert.Equal(3, st.State.Counted[milk]);
        await st.SubmitAsync();

        // The outcome's ToString becomes the failure message, so any result other than Applied
        // shows what came back.
        var posted = await PostAsync(ctx, st);
        Assert.True(posted is AwaitOutcome.Applied, posted.ToString());
        // Posting sets main's stock to the counted 3 for a product that had none.
        Assert.Equal(3, await rig.StockAsync("main", milk));
    }

    [Fact]
    public async Task A_recount_task_is_taken_into_its_stocktake_and_done()
    {
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000017");
        var shell = await rig.ShellAsync();
        var ctx = shell.Context(TsdOperationKind.Stocktake)!;
        ctx.Registry.Register(TsdOperationKind.Stocktake, "test", c => c);
        var st = Stocktake(ctx);
        var sid = await st.CreateAsync(new StScope(), false, "sum-zones");
        // Requesting a recount of milk creates the one task the tasks screen lists next.
        await st.RequestRecountAsync([milk], "Recount milk");

        var tasks = TasksController.For(ctx);
        await tasks.RefreshAsync();
        var task = Assert.Single(tasks.State.Tasks);
        // A fresh task offers Take alone.
        Assert.Equal([TaskAction.Take], TaskRouting.Actions(task, tasks.MySub, tasks.State.CanAssign));
        // Taking returns Open with the stocktake's kind and the session id CreateAsync returned.
        var open = Assert.IsType<TakeOutcome.Open>(await tasks.TakeAsync(task));
        Assert.Equal((TsdOperationKind.Stocktake, sid), (open.Kind, open.SessionId));
        var taken = Assert.Single(tasks.State.Tasks);
        // After the take, Done is among the actions even with CanAssign false.
        Assert.Contains(TaskAction.Done, TaskRouting.Actions(taken, tasks.MySub, false));

        Assert.IsType<TsdApiResult<JsonObject>.Ok>(await tasks.CommandAsync(taken, TaskAction.Done));
        Assert.Equal(TsdTaskStatus.Done, Assert.Single(tasks.State.Tasks).Status);
    }

    [Fact]
    public async Task A_cell_count_posted_places_the_counted_goods_in_the_cell()
    {
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000017");
        var shell = await rig.ShellAsync();
        var ctx = shell.Context(TsdOperationKind.Stocktake)!;
        // The cells backend is addressed by owner id, and main's cells are read from the server
        // into a view before counting starts.
        var cells = new CellsApiBackend(ctx.Api, ctx.Who.OwnerId);
        var view = CellsView.FromServer(Assert.IsType<TsdApiResult<JsonObject>.Ok>(await cells.CellsAsync("main")).Value);
        var st = Stocktake(ctx);
        st.LoadCatalog();
        // The cell count scans through the stocktake controller, so its counts land in that
        // session and the same post helper posts them.
        var count = new CellCountController(ctx.Who, ctx.Client, st, CellsStore.For(ctx.Runtime.Layout.Root, ctx.Who.Identity));

        // A-02 is given first, yet the first current cell is A-01.
        await count.StartAsync(["A-02", "A-01"], view, false);
        Assert.Equal("A-01", count.State.Current);
        // Scanning 4 milk into the current cell must be accepted.
        Assert.True(await count.ScanAsync(st.Catalog[milk], 4));
        await count.SubmitAsync();
        var posted = await PostAsync(ctx, st);
        Assert.True(posted is AwaitOutcome.Applied, posted.ToString());

        var after = CellsView.FromServer(((TsdApiResult<JsonObject>.Ok)await cells.CellsAsync("main")).Value);
        // After the post, the server's cells show 4 milk in A-01, and main's stock is 4.
        Assert.Equal(4, after.InCell(milk, "A-01"));
        Assert.Equal(4, await rig.StockAsync("main", milk));
    }

    [Fact]
    public async Task A_short_pick_is_decided_and_the_list_handed_over_ships_what_was_picked()
    {
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000017");
        var shell = await rig.ShellAsync();
        var ctx = shell.Context(TsdOperationKind.Picking)!;
        var backend = new ApiPickingBackend(ctx.Api);
        // The pick list is created directly through the backend: one order and one line of 5 milk
        // under fixed ids, with a fixed string as the command's last argument.
        await backend.CommandAsync("create", new JsonObject
        {
            ["userId"] = ctx.Who.OwnerId, ["warehouseId"] = "main", ["pickListId"] = "pl-1",
            ["orders"] = new JsonArray(new JsonObject { ["orderId"] = "o-1", ["orderNumber"] = "A1" }),
            ["lines"] = new JsonArray(new JsonObject { ["lineId"] = "l-1", ["orderId"] = "o-1", ["productId"] = milk, ["qty"] = 5, ["name"] = "Milk" }),
        }, "create-pl-1");
        // Picking keeps its local state in a store under the data root for this identity; isOnline
        // reads the context's online state.
        var pick = new PickingController(backend, PickingStore.For(ctx.Runtime.Layout.Root, ctx.Who.Identity), ctx.Who, isOnline: ctx.Online);

        await pick.RefreshListsAsync();
        await pick.OpenAsync(Assert.Single(pick.State.Lists).Id);
        await pick.TakeAsync();
        // The barcode is resolved through the context into a product match, then passed on as a
        // PickScan of 3 in route mode.
        var m = Assert.IsType<CodeMatch.Product>(ctx.Resolve(TsdRig.Scan("4600000000017")));
        var picked = await pick.OnScanAsync(new PickScan.Product(m.Item.Id, m.Item.Name, m.Qty, m.MarkingCode), PickMode.Route, 3);
        Assert.Equal(new PickScanOutcome(TsdScanEventClass.Ok, new PickMsg.Collected("Milk", 3)), picked);
        // Reporting the line short leaves it with a pending decision, and handover is refused with
        // not_picked while that decision is open.
        await pick.ReportShortAsync("l-1");
        Assert.True(pick.View()!.States["l-1"].PendingDecision);
        Assert.Equal(new PickMsg.Failed("not_picked"), await pick.HandoverAsync(skipCheck: true));

        // Accepting the short resolves the line, and the list becomes Picked with 3 of 5.
        Assert.Equal(new PickMsg.Resolved(), await pick.ResolveAsync("l-1", PickDecision.AcceptShort));
        Assert.Equal(PickStatus.Picked, pick.View()!.Status);
        Assert.Equal(new PickMsg.HandedOver(), await pick.HandoverAsync(skipCheck: true));
        Assert.Equal(PickStatus.HandedOver, pick.State.Open!.Status);
        // Only what was picked is shipped: 3 units, so main falls to -3.
        Assert.Equal(-3, await rig.StockAsync("main", milk));
    }

    [Fact]
    public async Task A_repricing_applied_sets_the_price_and_sends_its_label_to_the_printer()
    {
        // The printer listens before the rig starts, so its port is ready when the print runtime
        // is configured.
        var (printer, received) = Printer();
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000017", 89.9);
        var shell = await rig.ShellAsync();
        var ctx = shell.Context(TsdOperationKind.Repricing)!;
        using var print = PrintOn(ctx, printer);
        // The label printer wraps the print runtime; the lambda turns a null value into an empty
        // string.
        var pricing = PricingController.For(ctx, new RuntimePricingPrinter(print, u => u ?? ""));

        pricing.OnScan(TsdRig.Scan("4600000000017"));
        // A 20-digit price text is refused, and PriceInvalid is the only note.
        pricing.PriceText = "99999999999999999999";
        await pricing.SetPriceAsync();
        Assert.Equal(PricingNoteKind.PriceInvalid, pricing.Message!.Notes.Single().Kind);
        // A valid price is set and then applied; applying both saves it and sends a label, as the
        // two notes below show.
        pricing.PriceText = "99.90";
        await pricing.SetPriceAsync();
        await pricing.ApplyAsync();

        Assert.Equal([PricingNoteKind.Applied, PricingNoteKind.LabelsSent], pricing.Message!.Notes.Select(n => n.Kind));
        // ZPL jobs begin with ^XA; the wait is capped at 15 seconds, so a job that never arrives
        // fails the test instead of hanging it.
        Assert.StartsWith("^XA", System.Text.Encoding.ASCII.GetString(await received.WaitAsync(TimeSpan.FromSeconds(15))));
        // The snapshot page read from the API carries the new price 99.9 for milk.
        var page = Assert.IsType<TsdApiResult<TsdSnapshotPage>.Ok>(await rig.Runtime.Api.PageAsync("main", null)).Value;
        Assert.Equal(99.9, page.ProductList.Single(p => p.Id == milk).Price);
        printer.Stop();
    }

    [Fact]
    public async Task A_marking_aggregate_packs_codes_in_circulation_into_the_box_and_refuses_others()
    {
        // km is the code the receipt below brings in; foreign is a code never received; sscc names
        // the box.
        const string sscc = "046000000000000015", km = "0104600000000077215abcDEF123xyz\u001d93dGVz", foreign = "0104600000000077215zzzZZZ999zzz\u001d93dGVz";
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000077");
        var shell = await rig.ShellAsync();
        // The code came in with a receipt, so it is in circulation here.
        var who = shell.Who!;
        var client = rig.Runtime.Client;
        var receipt = await client.OpenAsync(who, TsdOperationKind.Receipt);
        // NewLine builds the line with its own LineOpId, and the name dictionary passed next is
        // keyed by that id.
        var line = client.NewLine(who, milk, null, 1, "pcs", [km]);
        await client.AddLinesAsync(who, receipt, [line], new Dictionary<string, string> { [line.LineOpId] = "Milk" });
        await client.SubmitAsync(who, receipt);
        await TsdRig.DrainedAsync(client, receipt);
        Assert.IsType<AwaitOutcome.Applied>(await rig.Runtime.PostAsync(who, client.Session(who, receipt)!));

        var ctx = shell.Context(TsdOperationKind.MarkingAggregate)!;
        var session = MarkingSession.For(ctx);
        await session.ScanAsync(TsdRig.Scan(km), ctx.ClassifyOptions);
        // A code scanned before any box is not packed; the session asks for the box first.
        Assert.Equal(MarkingMessageKind.ScanBoxFirst, session.Message?.Kind);
        // The box is scanned with the 00 prefix, yet the message names it by sscc alone.
        await session.ScanAsync(TsdRig.Scan("00" + sscc), ctx.ClassifyOptions);
        Assert.Equal(new MarkingMessage(MarkingMessageKind.CurrentBox, sscc), session.Message);
        await session.ScanAsync(TsdRig.Scan(km), ctx.ClassifyOptions);
        // The foreign code was never received, so it is refused with the controller's NotInStock
        // text, and the box still holds the single km.
        await session.ScanAsync(TsdRig.Scan(foreign), ctx.ClassifyOptions);
        Assert.Equal(session.Controller.Text(MarkingVerdictKind.NotInStock), session.Message?.Arg);
        Assert.Equal(1, session.BoxCount);

        await session.SubmitAsync();
        await TsdRig.DrainedAsync(client, session.SessionId);
        await session.PostAsync();

        Assert.Equal(MarkingMessageKind.PostedRecorded, session.Message?.Kind);
        // Expanding the box on the server after the post lists exactly km.
        var (box, _) = await session.Controller.ExpandAsync(sscc);
        Assert.Equal([km], box!.Codes.Select(c => c.Cis));
    }

    [Fact]
    public async Task A_code_undone_in_a_marking_aggregate_no_longer_counts_toward_its_box()
    {
        const string km = "0104600000000077215abcDEF123xyz\u001d93dGVz";
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000077");
        var shell = await rig.ShellAsync();
        var (who, client) = (shell.Who!, rig.Runtime.Client);
        var receipt = await client.OpenAsync(who, TsdOperationKind.Receipt);
        await client.AddLineAsync(who, receipt, milk, null, 1, "Milk", "pcs", [km]);
        await client.SubmitAsync(who, receipt);
        await TsdRig.DrainedAsync(client, receipt);
        Assert.IsType<AwaitOutcome.Applied>(await rig.Runtime.PostAsync(who, client.Session(who, receipt)!));

        var ctx = shell.Context(TsdOperationKind.MarkingAggregate)!;
        var session = MarkingSession.For(ctx);
        // The box is scanned with the 00 prefix before the code, as a code needs a box first.
        await session.ScanAsync(TsdRig.Scan("00046000000000000015"), ctx.ClassifyOptions);
        await session.ScanAsync(TsdRig.Scan(km), ctx.ClassifyOptions);
        Assert.Equal(1, session.BoxCount);
        // Undo takes back the last scan, km.
        await session.UndoAsync();

        // The box count falls from 1 to 0.
        Assert.Equal(0, session.BoxCount);
    }

    [Fact]
    public async Task An_egais_waybill_is_reconciled_by_its_marks_accepted_through_the_bridge_and_written_off()
    {
        // A mark is 20 copies of the given letter followed by 48 sevens, so Mark('A') and
        // Mark('B') differ only in their first part.
        string Mark(char c) => new string(c, 20) + new string('7', 48);
        // The LAN bridge stub is started with pin 123456, the same pin SetPin enters below, and
        // holds one waybill of two marked positions.
        await using var bridge = await LanBridgeStub.StartAsync("123456");
        bridge.Egais.Deliver(new JsonObject
        {
            ["wbRegId"] = "TTN-0001", ["identity"] = "w-1", ["number"] = "17", ["date"] = "2026-12-14", ["shipper"] = "Vodka Plant", ["version"] = "4",
            ["positions"] = new JsonArray(new JsonObject
            {
                ["identity"] = "1", ["fullName"] = "Vodka 0.5", ["alcCode"] = "0150320000003245", ["quantity"] = "2", ["f2RegId"] = "FB-1",
                ["marks"] = new JsonArray(Mark('A'), Mark('B')),
            }),
        });
        await using var rig = await TsdRig.StartAsync();
        var shell = await rig.ShellAsync();
        var ctx = shell.Context(TsdOperationKind.Egais)!;
        // As the start joins it: the bridge API over the pairing, the offline grant of the signed-in user.
        var grants = new OfflineGrantEgaisSource(
            OfflineGrantClient.ForSession(ctx.Runtime.Sessions, new SecretOfflineGrantStore(new MemorySecretStore(), "offline-grant"), () => ctx.Runtime.StationId, ctx.Runtime.Http),
            ctx.Who.OwnerId, ctx.Who.Sub, "work", () => ctx.Warehouse.LocationId);
        // The grant source takes the offline grant of the runtime's sessions, held in an in-memory
        // secret store, and the bridge API is built for each pairing from it.
        var egais = new EgaisController(new MemoryEgaisStore(), p => HttpEgaisBridgeApi.ForPairing(p, grants), new EgaisPairingClient(),
            ctx.Runtime.StationId, "test", feedback: ctx.Feedback);

        // Pairing follows the screen's order: start, choose the discovered candidate, confirm its
        // fingerprint, enter the pin, pair; the bridge must then be Ready.
        await egais.StartAsync();
        egais.ChooseCandidate(new EgaisDiscovery.Candidate(bridge.Host, bridge.Port, bridge.Fingerprint));
        egais.ConfirmFingerprint(true);
        egais.SetPin("123456");
        await egais.PairAsync();
        Assert.IsType<BridgeState.Ready>(egais.State.Bridge);

        await egais.LoadWaybillsAsync();
        await egais.OpenWaybillAsync(Assert.Single(egais.State.Waybills));
        // Mark A with a trailing group separator counts as mark A, so the plain Mark A scanned
        // next is a Duplicate.
        await egais.OnScanAsync(Mark('A') + "\u001d");
        await egais.OnScanAsync(Mark('A'));
        Assert.IsType<MarkVerdict.Duplicate>(egais.State.ScanNote);
        await egais.OnScanAsync(Mark('B'));
        // With both marks scanned, the act is sent with reject false, and the bridge records one
        // act with decision Accepted.
        await egais.SendActAsync(reject: false);

        var sent = Assert.IsType<SendOutcome.Sent>(egais.State.SendResult);
        Assert.Equal("Accepted", (string?)Assert.Single(bridge.Egais.Acts)["decision"]);
        await egais.CheckDocStatusAsync();
        Assert.True(egais.State.DocStatus!.Accepted);
        // Once accepted, the waybill drops out of the list.
        await egais.LoadWaybillsAsync();
        Assert.Empty(egais.State.Waybills);

        // What was accepted is on balance and written off by its marks, the batch picked from the
        // balances; the act waits in the module while it is offline.
        egais.CloseWaybill();
        egais.SetTab(EgaisTab.Writeoff);
        await egais.OnScanAsync(Mark('A'));
        await egais.LoadRestsAsync();
        await egais.PickRestAsync(Assert.Single(egais.State.Rests!));
        Assert.Single(egais.State.Writeoff);
        // The bridge is switched off before the write-off; the send still reports Sent while the
        // document status reads not accepted.
        bridge.Egais.Connected = false;
        await egais.SendWriteoffAsync();
        Assert.IsType<SendOutcome.Sent>(egais.State.SendResult);
        await egais.CheckDocStatusAsync();
        Assert.False(egais.State.DocStatus!.Accepted);
        await egais.LoadRestsAsync();
        // One of the two units stays on balance under FB-1.
        Assert.Equal(("FB-1", 1d), (Assert.Single(egais.State.Rests!).F2RegId, egais.State.Rests![0].Quantity));
    }

    [Fact]
    public async Task A_receipt_on_a_purchase_order_received_in_full_closes_the_order()
    {
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000017");
        var shell = await rig.ShellAsync();
        var ctx = shell.Context(TsdOperationKind.Receipt)!;
        // A purchase order for 2 milk is sent first, so the receiving bases list exactly one
        // order.
        await SendPoAsync(ctx, milk, 2);
        var d = ReceivingDeps.For(ctx);
        var po = Assert.Single(Assert.IsType<TsdApiResult<ReceivingBases>.Ok>(await d.Backend.BasesAsync()).Value.PurchaseOrders);
        // Opening on the order yields the session; the null-forgiving operator records that it is
        // expected to open.
        var session = (await ReceivingSession.OpenPurchaseOrderAsync(d, po))!;

        await session.ScanAsync(TsdRig.Scan("4600000000017"));
        await session.ScanAsync(TsdRig.Scan("4600000000017"));
        await session.SubmitAsync();
        await TsdRig.DrainedAsync(ctx.Client, session.SessionId!);
        await session.PostAsync();

        // Two scans match the ordered 2, so the post reports PoReceivedFull and main holds 2.
        Assert.Equal(ReceivingMessageKind.PoReceivedFull, session.Message?.Kind);
        Assert.Equal(2, await rig.StockAsync("main", milk));
    }

    [Fact]
    public async Task An_invoice_photo_is_recognised_into_the_plan_of_a_receipt_whose_act_names_the_shortfall()
    {
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000017");
        var shell = await rig.ShellAsync();
        var ctx = shell.Context(TsdOperationKind.Receipt)!;
        var d = ReceivingDeps.For(ctx);
        Assert.True(Assert.IsType<TsdApiResult<ReceivingBases>.Ok>(await d.Backend.BasesAsync()).Value.InvoicePhotoAvailable);
        var recognition = new InvoiceRecognition(d.Backend, "rec-1");
        // The photo's bytes are plain text here; recognition matches Milk to the existing product
        // and marks Kefir as New.
        recognition.AddPage(new InvoicePhoto("Milk 3 pcs\nKefir 2 l"u8.ToArray()));
        await recognition.RecognizeAsync();
        var result = Assert.IsType<InvoiceStep.Review>(recognition.Step).Result;
        Assert.Equal([InvoiceMatch.Matched, InvoiceMatch.New], result.Lines.Select(l => l.Match));
        // The initial choices treat a product as known when the snapshot has it in this scope, and
        // the plan is built from those choices.
        var plan = InvoicePlan.Plan(InvoicePlan.InitialChoices(result, pid => ctx.Snapshot.Product(ctx.Scope, pid) is not null));
        var session = (await ReceivingSession.OpenInvoiceAsync(d, result, plan, recognition.FirstKey, recognition.RecognitionId))!;

        // Only one milk is scanned against the invoice's 3.
        await session.ScanAsync(TsdRig.Scan("4600000000017"));
        await session.SubmitAsync();
        await TsdRig.DrainedAsync(ctx.Client, session.SessionId!);
        await session.PostAsync();
        Assert.Equal(ReceivingMessageKind.Posted, session.Message?.Kind);

        // The act is read as ASCII; it must be a PDF and carry the line Milk: 3 / 1, the invoice's
        // 3 against the 1 scanned.
        var act = System.Text.Encoding.ASCII.GetString((await session.ActAsync())!.Pdf);
        Assert.StartsWith("%PDF", act);
        Assert.Contains("Milk: 3 / 1", act);
    }

    [Fact]
    public async Task A_transfer_from_another_warehouse_is_received_against_what_was_sent()
    {
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000017");
        var shell = await rig.ShellAsync();
        using var sent = new MovesController(MovesDeps.From(shell.Context(TsdOperationKind.TransferOut)!));
        await sent.StartAsync();
        await sent.LoadWarehousesAsync();
        var store = Assert.Single(sent.Destinations);
        sent.PickDestination(store);
        await sent.OnScanAsync(TsdRig.Scan("4600000000017"));
        await sent.OnScanAsync(TsdRig.Scan("4600000000017"));
        await sent.FinishAsync();

        // Switching the shell to the destination warehouse makes the next context one for store.
        await shell.PickWarehouseAsync(store);
        using var moves = new MovesController(MovesDeps.From(shell.Context(TsdOperationKind.TransferIn)!));
        await moves.StartAsync();
        // LoadIncomingAsync returns true on success; the one incoming transfer carries the sent
        // plan of 2 milk.
        Assert.True(await moves.LoadIncomingAsync());
        var transfer = Assert.Single(moves.Incoming);
        Assert.Equal([new PlanLine(milk, 2)], transfer.Lines);
        // The transfer is received against that plan with the same two scans.
        await moves.PickIncomingAsync(transfer);
        await moves.OnScanAsync(TsdRig.Scan("4600000000017"));
        await moves.OnScanAsync(TsdRig.Scan("4600000000017"));
        await moves.FinishAsync();

        // Accepted, and store now holds the 2 units; the transfer is then listed as Received.
        Assert.Equal(MovesNoteKind.Accepted, moves.Message?.Kind);
        Assert.Equal(2, await rig.StockAsync("store", milk));
        await moves.LoadIncomingAsync();
        Assert.Equal(IncomingState.Received, Assert.Single(moves.Incoming).State);
    }

    [Fact]
    public async Task A_return_sends_goods_of_a_posted_receipt_back_to_its_supplier()
    {
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000017");
        var shell = await rig.ShellAsync();
        var (who, client) = (shell.Who!, rig.Runtime.Client);
        // A purchase order for 5 milk is received and posted through the client with a
        // purchase-order base, so the return finds a supplier and a receipt to point at.
        var order = await SendPoAsync(shell.Context(TsdOperationKind.Receipt)!, milk, 5);
        var receipt = await client.OpenAsync(who, TsdOperationKind.Receipt, new JsonObject { ["type"] = "purchase-order", ["purchaseOrderId"] = order.OrderId });
        await client.AddLineAsync(who, receipt, milk, null, 5, "Milk", "pcs", null);
        await client.SubmitAsync(who, receipt);
        await TsdRig.DrainedAsync(client, receipt);
        Assert.IsType<AwaitOutcome.Applied>(await rig.Runtime.PostAsync(who, client.Session(who, receipt)!));

        using var moves = new MovesController(MovesDeps.From(shell.Context(TsdOperationKind.Return)!));
        await moves.StartAsync();
        await moves.LoadReturnBasesAsync();
        var supplier = Assert.Single(moves.ReturnBases.Suppliers);
        // The receipt offered for return carries the order's number and its 5 milk.
        var from = Assert.Single(moves.ReturnBases.ReceiptsOf(supplier.Id));
        Assert.Equal(order.OrderNo, from.Number);
        Assert.Equal([new PlanLine(milk, 5)], from.Lines);
        moves.PickSupplier(supplier, from);
        // One unit is scanned back, so main goes from 5 to 4 once posted.
        await moves.OnScanAsync(TsdRig.Scan("4600000000017"));
        await moves.FinishAsync();

        Assert.Equal(MovesNoteKind.Posted, moves.Message?.Kind);
        Assert.Equal(4, await rig.StockAsync("main", milk));
    }

    [Fact]
    public async Task A_relabelled_marking_code_is_printed_on_the_terminals_printer()
    {
        const string km = "0104600000000077215abcDEF123xyz\u001d93dGVz";
        var (printer, received) = Printer();
        await using var rig = await TsdRig.StartAsync();
        var shell = await rig.ShellAsync();
        var ctx = shell.Context(TsdOperationKind.MarkingIntroduce)!;
        using var print = PrintOn(ctx, printer);
        // As the marking module joins the relabel panel to the terminal's printer.
        MarkingLabelPrinter.Printer = new RuntimeMarkingLabelPrinter(print, () => ctx.Settings);
        // MarkingLabelPrinter.Printer is assigned through the type name, so finally resets it to
        // keep this printer from reaching other tests.
        try
        {
            var relabel = new RelabelModel(MarkingRuntime.Controller(ctx), ctx.Feedback);
            relabel.Pick(km);
            // A null result together with bytes arriving at the printer is the success case; a ZPL
            // job begins with ^XA.
            Assert.Null(await relabel.PrintAsync());
            Assert.StartsWith("^XA", System.Text.Encoding.ASCII.GetString(await received.WaitAsync(TimeSpan.FromSeconds(15))));
        }
        finally { MarkingLabelPrinter.Printer = null!; }
        printer.Stop();
    }

    [Fact]
    public async Task A_transfer_of_marked_goods_reaches_the_receiving_warehouse_as_a_UPD_of_its_codes()
    {
        const string km = "0104600000000077215abcDEF123xyz\u001d93dGVz";
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000077");
        var shell = await rig.ShellAsync();
        var (who, client) = (shell.Who!, rig.Runtime.Client);
        // The transfer is opened with store as counterpart and one line carrying km, then
        // submitted, drained and posted.
        var sid = await client.OpenAsync(who, TsdOperationKind.TransferOut, counterpartWarehouseId: "store");
        await client.AddLineAsync(who, sid, milk, null, 1, "Milk", "pcs", [km]);
        await client.SubmitAsync(who, sid);
        await TsdRig.DrainedAsync(client, sid);
        Assert.IsType<AwaitOutcome.Applied>(await rig.Runtime.PostAsync(who, client.Session(who, sid)!));

        var warehouses = Assert.IsType<TsdApiResult<IReadOnlyList<TsdWarehouse>>.Ok>(await rig.Runtime.Api.WarehousesAsync()).Value;
        // Switching the shell to store lets the marking controller of a Receipt context list UPDs
        // arriving for that warehouse.
        await shell.PickWarehouseAsync(warehouses.Single(w => w.Id == "store"));
        var marking = MarkingRuntime.Controller(shell.Context(TsdOperationKind.Receipt)!);
        var upd = Assert.Single(Assert.IsType<TsdApiResult<IReadOnlyList<UpdHeader>>.Ok>(await marking.LoadUpdsAsync()).Value);
        // The single UPD counts one code, and choosing it lists exactly km.
        Assert.Equal(1, upd.Codes);
        var doc = Assert.IsType<TsdApiResult<UpdDoc>.Ok>(await marking.ChooseAsync(upd.UpdId)).Value;
        Assert.Equal([km], doc.Codes.Select(c => c.Cis));
    }
}

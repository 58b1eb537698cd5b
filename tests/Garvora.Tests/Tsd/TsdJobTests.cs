/*
 * Runs end-to-end scenarios of terminal jobs, each against a backend that TsdRig starts for that
 * test. A test creates products, opens the shell for the signed-in user and builds a controller or
 * model from the shell's context for one operation kind. It then drives scans, undo, submit and
 * post through that controller and reads the resulting stock back from the server. Two tests need
 * no rig: one feeds TsdCommandTransport a fixed receipt reply, the other maps FefoGuard verdicts
 * to hints. The class belongs to AuthCollection, so xUnit does not run it in parallel with the
 * other classes of that collection.
 */
using Garvora.Sync;
using Garvora.Tests.Auth;
using Garvora.Tsd;
using Garvora.Tsd.Batches;
using Garvora.Tsd.Moves;
using Garvora.Tsd.Shell;

namespace Garvora.Tests.Tsd;

[Collection(AuthCollection.Name)]
public sealed class TsdJobTests
{
    [Fact]
    public async Task A_transfer_out_is_scanned_sent_and_moves_the_stock()
    {
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000017");
        var shell = await rig.ShellAsync();
        // Ready is asserted first, so a shell that never got ready fails here rather than as a
        // null context on the next line.
        Assert.IsType<TsdPhase.Ready>(shell.Phase);

        // Context's result is nullable; the null-forgiving operator records that a TransferOut
        // context is expected at this point.
        using var moves = new MovesController(MovesDeps.From(shell.Context(TsdOperationKind.TransferOut)!));
        await moves.StartAsync();
        await moves.LoadWarehousesAsync();
        // Assert.Single fails the test unless exactly one destination warehouse is offered.
        moves.PickDestination(Assert.Single(moves.Destinations));
        // Two scans of the same barcode add two units, which is where the -2 below comes from.
        await moves.OnScanAsync(TsdRig.Scan("4600000000017"));
        await moves.OnScanAsync(TsdRig.Scan("4600000000017"));
        await moves.FinishAsync();

        Assert.Equal(MovesNoteKind.Sent, moves.Message?.Kind);
        Assert.Equal(TsdSessionStatus.Posted, moves.Status);
        // A freshly created product has no stock here, so sending two units out of main leaves -2.
        Assert.Equal(-2, await rig.StockAsync("main", milk));
    }

    [Fact]
    public async Task A_transfer_out_unloaded_and_loaded_again_still_follows_its_session()
    {
        await using var rig = await TsdRig.StartAsync();
        var milk = await rig.CreateProductAsync("Milk", "4600000000017");
        var shell = await rig.ShellAsync();
        using var moves = new MovesController(MovesDeps.From(shell.Context(TsdOperationKind.TransferOut)!));
        await moves.StartAsync();
        await moves.LoadWarehousesAsync();
        moves.PickDestination(Assert.Single(moves.Destinations));
        await moves.OnScanAsync(TsdRig.Scan("4600000000017"));

        // As the screen's Unloaded and the next Loaded do.
        moves.Dispose();
        // StartAsync after Dispose has to follow the same session again; Changed is subscribed
        // only after the restart, so only the new subscription can count.
        await moves.StartAsync();
        var changes = 0;
        moves.Changed += () => changes++;
        // The line is added through the runtime's client, not the controller, so Changed can fire
        // only if the restarted controller still follows moves.SessionId.
        await rig.Runtime.Client.AddLineAsync(shell.Who!, moves.SessionId, milk, null, 1, "Milk");

        Assert.True(changes > 0);
    }

    [Fact]
    public async Task The_menu_of_an_RU_warehouse_opens_every_operation_but_VETIS_which_has_no_screen()
    {
        await using var rig = await TsdRig.StartAsync();
        // As the screen modules register: the line sessions, then the screens of the kinds without one.
        var registry = new OperationRegistry();
        // SessionLinesModel.Kinds plus the six kinds listed are registered, each with a factory
        // that returns the context unchanged; Vetis is left out.
        foreach (var kind in SessionLinesModel.Kinds.Concat([TsdOperationKind.PriceCheck, TsdOperationKind.BarcodeCollect,
                     TsdOperationKind.Picking, TsdOperationKind.Egais, TsdOperationKind.PurchaseOrder, TsdOperationKind.Cutting]))
            registry.Register(kind, "test", ctx => ctx);
        var shell = await rig.ShellAsync(registry);

        // The menu lists every kind in TsdOperationKinds.All order, and Vetis, having no
        // registration, is the one disabled item, with OperationDisabled as its reason.
        Assert.Equal(TsdOperationKinds.All, shell.Menu.Select(i => i.Kind));
        Assert.Equal([new TsdMenu.Item(TsdOperationKind.Vetis, TsdBlockReason.OperationDisabled)], shell.Menu.Where(i => !i.Enabled));
        // Opening an enabled item switches the shell's screen to an Operation for that kind.
        shell.OpenOperation(TsdOperationKind.MarkingIntroduce);
        Assert.Equal(new TsdScreen.Operation(TsdOperationKind.MarkingIntroduce, null!), shell.Screen);
    }

    [Fact]
    public async Task A_line_session_with_an_unknown_code_is_refused_at_posting_until_the_code_is_undone()
    {
        await using var rig = await TsdRig.StartAsync();
        var bread = await rig.CreateProductAsync("Bread", "4600000000024");
        var shell = await rig.ShellAsync();
        var model = new SessionLinesModel(shell.Context(TsdOperationKind.Receipt)!);

        await model.HandleScanAsync(TsdRig.Scan("4600000000024"));
        // This second barcode belongs to no product, so the model reports UnknownCode while the
        // session stays open.
        await model.HandleScanAsync(TsdRig.Scan("4600000000039"));
        Assert.Equal(SessionLinesMessageKind.UnknownCode, model.Message?.Kind);
        // Submit and post run with the unknown code still among the lines, so the post is refused
        // with unknown_codes_unresolved and the status stays short of Posted.
        await model.SubmitAsync();
        await model.PostAsync();

        Assert.Equal(new SessionLinesMessage(SessionLinesMessageKind.PostFailed, "unknown_codes_unresolved", true), model.Message);
        Assert.NotEqual(TsdSessionStatus.Posted, model.Status);

        // Undo drops the last scan, the unknown code; DrainedAsync waits until the client has sent
        // the session's queued commands, so the next post sees the undo.
        await model.UndoAsync();
        await TsdRig.DrainedAsync(rig.Runtime.Client, model.SessionId!);
        await model.PostAsync();
        Assert.Equal(new SessionLinesMessage(SessionLinesMessageKind.Posted), model.Message);
        // Only the bread scan remains, so the receipt adds exactly one unit.
        Assert.Equal(1, await rig.StockAsync("main", bread));
    }

    [Fact]
    public async Task An_operation_queued_offline_is_sent_when_the_network_returns()
    {
        await using var rig = await TsdRig.StartAsync();
        var shell = await rig.ShellAsync();
        var who = shell.Who!;
        // Offline: the backend stand-in is off the network and the API cannot be reached.
        await rig.Auth.StopBackendAsync();

        // Opening a session still succeeds with the API unreachable; the open command stays in the
        // client's queue for this session.
        var sid = await rig.Runtime.Client.OpenAsync(who, TsdOperationKind.Writeoff);
        Assert.NotEmpty(await rig.Runtime.Client.QueuedAsync(sid));
        // Its first send has failed offline before the network comes back.
        for (var i = 0; i < 100 && (await rig.Runtime.Client.QueuedAsync(sid)).All(r => r.Attempts == 0); i++)
            await Task.Delay(50);

        // With the backend back on the network, the client's own retry delivers the queued
        // command; the test makes no further call to the client.
        await rig.Auth.StartBackendAsync();

        TsdApiResult<TsdSessionSummary>? seen = null;
        // Polls up to 100 times at 100 ms, about ten seconds, until the server answers Ok for the
        // session; any other result just leads to another try.
        for (var i = 0; i < 100 && seen is not TsdApiResult<TsdSessionSummary>.Ok; i++)
        {
            await Task.Delay(100);
            seen = await rig.Runtime.Api.SessionAsync("main", sid);
        }
        Assert.Equal(TsdOperationKind.Writeoff, Assert.IsType<TsdApiResult<TsdSessionSummary>.Ok>(seen).Value.Kind);
        // Once delivered, nothing of the session remains queued.
        Assert.Empty(await rig.Runtime.Client.QueuedAsync(sid));
    }

    [Fact]
    public async Task A_receipt_read_settles_an_applied_command_and_leaves_a_pending_one_unsettled()
    {
        // A command record built by hand, so the receipt transport is tested without a rig.
        var command = new OutgoingCommand(new CommandRecord
        {
            OperationId = "op-1", Seq = 1, Type = "tsd.line", Route = "tsd", EnvelopeJson = "{}", PayloadJson = "{}",
            State = CommandState.Submitted, CreatedAtMs = 0, UpdatedAtMs = 0,
        }, new Dictionary<string, string>());
        // The transport gets null for its first dependency and a Receipt whose body carries the
        // given state; the triple-dollar raw string keeps the JSON braces literal while
        // {{{state}}} interpolates.
        Task<ReceiptRead> Read(string state) =>
            new TsdCommandTransport(null!, new Receipt($$$"""{"state":"{{{state}}}","result":{}}""")).ReadReceiptAsync(command, default);

        // The applied state reads as Found with an Applied outcome, while pending reads as the
        // shared NotFoundValue instance, which Assert.Same checks by reference.
        Assert.IsType<ServerOutcome.Applied>(Assert.IsType<ReceiptRead.Found>(await Read("applied")).Outcome);
        Assert.Same(ReceiptRead.NotFoundValue, await Read("pending"));
    }

    /// <summary>
    /// Answers every read with status 200 and the same body, whatever operation id it is asked for.
    /// </summary>
    private sealed class Receipt(string body) : IReceiptSource
    {
        public Task<(int, string)> ReadAsync(string operationId, CancellationToken ct) => Task.FromResult((200, body));
    }

    [Fact]
    public void The_fefo_guard_hints_the_earlier_lot_and_warns_only_when_a_lot_is_out_of_order()
    {
        // One lot serves every verdict; the hint copies its code and expiry from it.
        var first = new SnapLot("l-1", "p-1", LotCode: "A1", ExpiryDate: "2030-01-10");

        // A non-strict Earlier verdict gives a FefoEarlier hint with the lot's code and expiry and
        // true as its last field.
        var earlier = FefoGuard.Hint(new FefoVerdict.Earlier(first, Strict: false))!;
        Assert.Equal(new FefoHint(FefoHintKind.FefoEarlier, "A1", "2030-01-10", true), earlier);
        Assert.Equal(FefoHintKind.FefoStrict, FefoGuard.Hint(new FefoVerdict.Earlier(first, Strict: true))!.Kind);
        // A Next verdict still yields a hint, but its Warning is false, so only an out-of-order
        // lot warns.
        Assert.False(FefoGuard.Hint(new FefoVerdict.Next(first, Writeoff: true))!.Warning);
        // An expired lot under the strict rule maps to ExpiredShipStrict.
        Assert.Equal(FefoHintKind.ExpiredShipStrict, FefoGuard.Hint(new FefoVerdict.Expired(Strict: true))!.Kind);
    }
}

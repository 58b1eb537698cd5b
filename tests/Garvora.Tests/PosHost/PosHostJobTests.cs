/*
 * Exercises the till's taking seat and pay page through PosSeat against the shared OrdersRig. Each
 * test opens its own seats under distinct station names, and each drains the pipeline before
 * reading the stored order. One test parks a table order on one seat and finishes it on another,
 * and one splits a payment between a LAN bridge card terminal and cash. One checks how a card
 * reader's tip is added in the currency's units. The last voids a sent line only after a manager
 * approves it remotely, wiring a void gate to the remote approvals flow.
 */
using System.Text.Json.Nodes;
using Garvora.Device.Bridge;
using Garvora.LanBridge.Stub;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Pos.Card;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosTill;

namespace Garvora.Tests.PosHost;

/// <summary>The till's taking seat and pay page (019 Host) over the owner's orders on moto's S3, the order pipeline
/// stand-in, the backend stand-in and the LAN bridge stand-in's card terminal.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosHostJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    /// <summary>
    /// Empty option map for dishes chosen with no options; shared by every test and never written
    /// to.
    /// </summary>
    private static readonly Dictionary<string, string> NoOptions = [];

    [Fact]
    public async Task ATableOrderParkedOnOneSeatIsTakenOverOnAnotherAndSentWithItsNewRound()
    {
        // Two seats of the same owner, so an order parked on one can be opened on the other.
        await using var first = await PosSeat.OpenAsync(rig, "till-1");
        await using var second = await PosSeat.OpenAsync(rig, "till-2");
        // Builds the target for table T1 with no extra data at the rig's location; starting there
        // returns true.
        Assert.True(first.Taking.StartOrderAt(TakingHost.TableFor("T1", [], OrdersRig.LocationId, "Table 1"), OrdersRig.LocationId));
        first.Controller.AddLine(PosSeat.Dish("soup", "Soup", 6), NoOptions, [], 2);

        // Parking sends the ticket and gives back its order id, after which the order belongs to
        // the pipeline.
        var parked = await first.Taking.ParkAsync();
        Assert.NotNull(parked.OrderId);
        // The seat moves on to a fresh ticket; the order is the pipeline's now.
        Assert.Null(first.Controller.Taking.Value.TargetOrder);
        Assert.Empty(first.Controller.Taking.Value.Lines);
        // Draining lets the parked order reach storage before the second seat lists it.
        await rig.Pipeline.DrainAsync();

        await second.ListAsync(parked.OrderId!, "new");
        Assert.True(second.Taking.OpenOrder(second.Monitor.Orders.Orders.Single(o => o.OrderId == parked.OrderId)));
        // The soup comes back as a sent line, so the second seat sees the first seat's round.
        await PosSeat.UntilAsync(() => second.Controller.Taking.Value.SentLines.Any(l => l.Name == "Soup"));
        second.Controller.AddLine(PosSeat.Dish("tea", "Tea", 2), NoOptions, [], 1);
        // The new round is submitted onto the same order id rather than opening a new order.
        Assert.Equal(parked.OrderId, (await second.Controller.SubmitTicketAsync()).OrderId);

        await rig.Pipeline.DrainAsync();
        var canon = (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, parked.OrderId!))!;
        // The table id given on the first seat survives onto the stored order as its QR code.
        Assert.Equal("T1", canon.QrCode);
        Assert.Equal(["Soup", "Tea"], canon.Items.Select(i => i.ItemName).Order());
    }

    [Fact]
    public async Task ASplitTenderOnThePayPageChargesTheCardPartAtTheBridgeTerminalAndTakesTheRestInCash()
    {
        // The bridge and the pairing below use the same code, so the till pairs with this bridge.
        await using var bridge = await LanBridgeStub.StartAsync("4321");
        var pair = await TillRig.PairAsync(bridge, "4321");
        // The seat's card terminal goes through the LAN pairing, so card charges land on this
        // bridge.
        await using var seat = await PosSeat.OpenAsync(rig, "till-3", terminal: new LanTerminalClient(() => pair));
        Assert.True(seat.Taking.NewTicket());
        seat.Controller.AddLine(PosSeat.Dish("soup", "Soup", 6), NoOptions, [], 2);

        // Checkout moves the ticket to paying: 2 soups × 6 = 12.
        await seat.Checkout.CheckoutAsync();
        var paying = seat.Checkout.State.Value.Paying!;
        Assert.Equal(12, paying.Order.TotalAmount);
        // A terminal in the state means the pay page can charge a card here.
        Assert.NotNull(seat.Checkout.State.Value.Terminal);

        // Mixed tender of 5 cash and 7 card, which together make the 12 due.
        await seat.Checkout.ConfirmMixedAsync(0, null!, null!, new PosMixedTender(Cash: 5, Card: 7));
        // Waits for either end state, so a failed payment fails the type check below instead of
        // stalling.
        await PosSeat.UntilAsync(() => seat.Checkout.State.Value.Progress is PaymentProgress.Done or PaymentProgress.Failed);
        Assert.Equal(12, Assert.IsType<PaymentProgress.Done>(seat.Checkout.State.Value.Progress).Total);
        // Only the card part reaches the terminal: 7 × 100 = 700 minor units.
        Assert.Equal(700, (long)Assert.Single(PosDevices.For(bridge.Port).Terminal.Charges)["amountMinor"]!);

        await rig.Pipeline.DrainAsync();
        var canon = (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, paying.Order.OrderId))!;
        Assert.Equal("paid", canon.PaymentStatus);
    }

    [Fact]
    public void AReaderTipJoinsTheSheetTipInItsCurrencysOwnUnits()
    {
        // The reader's 500 is in minor units: for USD that is 5, so 5 + 2 = 7. JPY has no minor
        // unit, so 500 + 2 = 502.
        Assert.Equal(7, CheckoutLogic.TipWithReader(2, ReaderTip.Of(500, false), "USD"));
        Assert.Equal(502, CheckoutLogic.TipWithReader(2, ReaderTip.Of(500, false), "JPY"));
    }

    [Fact]
    public async Task ASentLineIsVoidedOnlyOnceAManagerApprovesItFromAnotherDevice()
    {
        // A void under this policy needs a reason, a PIN step and a choice of what happens to the
        // goods.
        var policy = new PosVoidPolicy(RequireReason: true, RequirePin: true, WasteChoice: true);
        // The id is upper-cased here and later compared with ==, so every lookup below uses this
        // case.
        var orderId = (await rig.PlaceAsync("new", ("l1", "Soup", 6, false), ("l2", "Tea", 2, false))).ToUpperInvariant();
        // Draft mode for table orders is off, and the third argument hands the seat this void
        // policy.
        await using var seat = await PosSeat.OpenAsync(rig, "till-4", new PosControllerOptions { DraftForTableOrders = false }, _ => policy);
        await seat.ListAsync(orderId, "new");
        var order = seat.Monitor.Orders.Orders.Single(o => o.OrderId == orderId);
        seat.Monitor.OpenOrder(order);
        await PosSeat.UntilAsync(() => seat.Monitor.Detail.Order?.OrderId == orderId);
        // Accepting and draining marks the lines accepted, so removing l1 is a void of a sent
        // line, not a draft edit.
        await seat.Monitor.AcceptOrderAsync(order);
        await rig.Pipeline.DrainAsync();
        Assert.True(seat.Taking.OpenOrder(order));
        await PosSeat.UntilAsync(() => seat.Controller.Taking.Value.Lines.Any(l => l.LineId == "l1" && l.WorkflowStatus == "accepted"));

        // The PIN step asks a manager on another device through the approvals flow.
        var approvals = new RemoteApprovalFlow(new RemoteApprovalApi(MoneyApi.Of(rig.Staff), rig.Staff.GetAsync), TimeSpan.FromMilliseconds(50));
        // The gate's PIN step starts a remote void request for the named lines and resolves when
        // the flow raises Approved.
        var gate = new TakingVoidGate(names =>
        {
            // Continuations run asynchronously so awaiting code does not resume on the thread that
            // raises Approved.
            var approved = new TaskCompletionSource<Garvora.Orders.Taking.ReceiptApproval?>(TaskCreationOptions.RunContinuationsAsynchronously);
            approvals.Approved += a => approved.TrySetResult(TakingApprovals.ToTaking(a));
            approvals.Start(new RemoteApprovalFlow.Ask(OrdersRig.LocationId, ApprovalKind.Void.Wire(), names, null,
                _ => Task.FromResult(RemoteApprovalTicket.Context(seat.Controller.Taking.Value, 0, OrdersRig.Domain, new RemoteApprovalScope("l1")))));
            // The request is sent without awaiting, so the gate returns its pending task at once.
            _ = approvals.SendAsync();
            return approved.Task;
        });
        seat.Controller.VoidGate = gate.GateAsync;
        // A waiter's rights force every void through the gate.
        seat.Controller.VoidPermissions = () => PosPermissions.Of("waiter", null);

        seat.Controller.RemoveLine("l1");
        await PosSeat.UntilAsync(() => gate.Ask.Value is not null);
        // Answers the gate with the policy's reason and waste choice, which moves the void on to
        // the approval step.
        gate.Answer(TakingVoidGate.Compose(policy, "guest changed his mind", VoidDisposition.Waste));
        await PosSeat.UntilAsync(() => approvals.Current is RemoteApprovalFlow.Phase.Waiting);
        // While the request waits, the line stays on the ticket.
        Assert.Contains(seat.Controller.Taking.Value.Lines, l => l.LineId == "l1");

        // The manager approves the waiting request from another device.
        var waiting = (JsonArray)(await rig.Staff.GetAsync($"{RemoteApprovalApi.Path}?locationId={OrdersRig.LocationId}"))["requests"]!;
        Assert.Equal("void", (string?)waiting.Single()!["kind"]);
        await rig.Staff.PostAsync($"{RemoteApprovalApi.Path}/{(string?)waiting.Single()!["id"]}/decide", new JsonObject { ["decision"] = "approve" });

        // Once approved, only l1 leaves the ticket and the flow returns to idle.
        await PosSeat.UntilAsync(() => seat.Controller.Taking.Value.Lines.All(l => l.LineId != "l1"));
        Assert.Contains(seat.Controller.Taking.Value.Lines, l => l.LineId == "l2");
        Assert.IsType<RemoteApprovalFlow.Phase.Idle>(approvals.Current);
    }
}

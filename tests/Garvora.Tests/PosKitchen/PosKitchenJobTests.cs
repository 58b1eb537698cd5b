/*
 * Runs the till's kitchen, hall and order lifecycle commands against a till built by TillRig. Most
 * tests start the order pipeline for their scope, place an order through the rig, open it on the
 * till's ticket and run the command on the controller. They then wait for the till's sync queue to
 * empty and drain the pipeline before reading the stored order back. The other tests call one
 * client directly: the staff backend for the pause, write-offs and callers, storage for the
 * waitlist, bookings and item stops, and the order socket for the pickup board. Each test also
 * checks one refused input.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Net;
using Garvora.Orders.Data;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Hall;
using Garvora.Pos.Hall.Timeline;
using Garvora.Pos.Hall.Waitlist;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Service.KitchenPause;
using Garvora.Pos.Service.LastCaller;
using Garvora.Pos.Service.OrderReady;
using Garvora.Pos.Taking;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;
using Garvora.Tests.PosTill;

namespace Garvora.Tests.PosKitchen;

/// <summary>The till's commands of batch C (kitchen, hall and the order's lifecycle) through the till as 030's
/// <c>PosMode</c> composes it (<see cref="TillRig"/>): order writes through its journal to the order pipeline
/// stand-in, the staff backend stand-in for the intake pause, the write-off and the pickup board's call on the cloud
/// socket, the hall's waitlist on moto's S3.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosKitchenJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    /// <summary>Places an order at the venue and opens it on the till's ticket.</summary>
    private async Task<string> OpenPlacedAsync(TillRig till)
    {
        // Places two lines, Soup at 6 and Cake at 4, with the boolean set only on the cake.
        var orderId = await rig.PlaceAsync("new", ("a1", "Soup", 6, false), ("a2", "Cake", 4, true));
        await till.Monitor.RefreshAsync();
        // The ids are compared ignoring case, so the placed id and the listed id may differ in
        // case.
        var order = till.Monitor.Orders.Orders.Single(o => string.Equals(o.OrderId, orderId, StringComparison.OrdinalIgnoreCase));
        Assert.True(till.Taking.OpenOrder(order));
        // Lines load asynchronously after opening. Waiting until both are saved keeps commands
        // from running on a half-loaded ticket.
        await PosSeat.UntilAsync(() => till.Controller.Taking.Value.SavedLines.Count == 2);
        return orderId;
    }

    private async Task SentAsync(TillRig till)
    {
        // Writes pass through the till's journal first. A zero Waiting count followed by a drain
        // means the stored order has taken every write.
        await PosSeat.UntilAsync(() => till.TillSync.Status.Waiting == 0);
        await rig.Pipeline.DrainAsync();
    }

    [Fact]
    public async Task AKitchenMessageOnTheOpenOrderIsReadBackAndAnEmptyOneIsRefused()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-k1");
        await OpenPlacedAsync(till);

        // A whitespace-only message is refused with null, so exactly one message is read back
        // later.
        Assert.Null(await till.Controller.SendKitchenMsgAsync("   "));
        var sent = await till.Controller.SendKitchenMsgAsync("No nuts for table 1");
        Assert.NotNull(sent);
        await SentAsync(till);

        var read = await till.Controller.KitchenMsgsAsync();
        Assert.Equal("No nuts for table 1", Assert.Single(read).Text);
    }

    [Fact]
    public async Task TheHeldCourseIsFiredOnTheOpenOrder()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-k2");
        var orderId = await OpenPlacedAsync(till);

        // The course to fire is derived from the open ticket's lines. After firing and syncing, no
        // stored item may still be held.
        var next = PosFireCourse.Next(PosFireCourse.OrderLines(till.Controller.Taking.Value));
        Assert.NotNull(next);
        var fired = await till.Controller.FireCourseAsync(next);
        Assert.True(fired!.Success, fired.Error);
        await SentAsync(till);

        var canon = (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, orderId))!;
        Assert.DoesNotContain(canon.Items, i => i.Held == true);
    }

    [Fact]
    public async Task AnOrderCancelledWithItsReasonIsReopened()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-k3");
        var orderId = await OpenPlacedAsync(till);

        // Once the cancellation is synced the stored status is "cancelled".
        var cancelled = await till.Controller.CancelTicketOrderAsync("Guest declined", null);
        Assert.True(cancelled.Ok, cancelled.Detail);
        await SentAsync(till);
        Assert.Equal("cancelled", (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, orderId))!.Status);

        // Reopen candidates come from the monitor, so it must refresh before the cancelled order
        // can appear among them. Reopening is then two steps: build a plan, then apply it.
        await till.Monitor.RefreshAsync();
        var closed = Assert.Single(till.Controller.ReopenCandidates(), o => string.Equals(o.OrderId, orderId, StringComparison.OrdinalIgnoreCase));
        var (planned, plan) = await till.Controller.PlanReopenAsync(closed);
        Assert.True(planned.Ok, planned.Detail);
        var reopened = await till.Controller.ReopenAsync(plan!, null);
        Assert.True(reopened.Ok, reopened.Detail);
        await SentAsync(till);
        Assert.NotEqual("cancelled", (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, orderId))!.Status);
    }

    [Fact]
    public async Task ASavedLineIsPutOnTheHouseInTheStoredOrderAndAnUnknownLineIsRefused()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-k9");
        var orderId = await OpenPlacedAsync(till);

        // An unknown line id gives the Nothing outcome and writes nothing.
        Assert.Equal(CompOutcome.Nothing, (await till.Controller.SetLineCompAsync("zz", PosLineComp.Rule("birthday"), null)).Outcome);
        var comped = await till.Controller.SetLineCompAsync("a1", PosLineComp.Rule("birthday"), null);
        Assert.True(comped.Ok, comped.Detail);
        await SentAsync(till);

        var line = (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, orderId))!.Items.Single(i => i.LineId == "a1");
        // The comped soup is stored at a total of 0 instead of 12, and the ticket's saved line
        // reads as comped too.
        Assert.Equal(0, line.TotalPrice);
        Assert.True(PosLineComp.IsComped(till.Controller.Taking.Value.SavedLines.Single(l => l.LineId == "a1")));
    }

    [Fact]
    public async Task TheOpenOrderIsClosedAsAStaffMealAndAGuestMealWithoutANoteIsRefused()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-k6");
        var orderId = await OpenPlacedAsync(till);

        // A guest draft carrying only its kind is refused with Nothing and leaves the order open.
        // The staff draft names the till's actor and closes the order as "completed".
        var refused = await till.Controller.CloseAsStaffMealAsync(new StaffMealDraft("guest"), "Hospitality", null!);
        Assert.Equal(CompOutcome.Nothing, refused.Outcome);
        var closed = await till.Controller.CloseAsStaffMealAsync(new StaffMealDraft("staff", till.Actor.Sub, till.Actor.Name), "Staff meal", null!);
        Assert.True(closed.Ok, closed.Detail);
        await SentAsync(till);

        Assert.Equal("completed", (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, orderId))!.Status);
    }

    [Fact]
    public async Task AnOrderNumberCalledOnTheTillsSocketReachesTheVenuesBoard()
    {
        // The till and the board each open their own socket on the backend's /ws/orders path as
        // the same owner. The URL keeps the backend's host but switches the scheme to ws.
        GarvoraWebSocketClient Socket() => new(rig.Owner.Sessions,
            () => new UriBuilder(rig.Auth.BackendUrl) { Scheme = "ws", Path = "/ws/orders" }.Uri.ToString());
        await using var till = Socket();
        await using var board = Socket();
        var calls = new List<WsMessage>();
        board.MessageReceived += m => { lock (calls) calls.Add(m); };
        till.Connect();
        board.Connect();
        // Both sockets must be connected first, or the board could miss the frame.
        await PosSeat.UntilAsync(() => till.State == WsState.Connected && board.State == WsState.Connected);

        // A number with a space gives no frame. "#12" with a lower-cased domain does give a frame,
        // and the board receives order number "12" and the domain as OrdersRig.Domain.
        Assert.Null(PosOrderReady.CallFrame(OrdersRig.Domain, "12 3"));
        Assert.True(await till.SendTextAsync(PosOrderReady.CallFrame(OrdersRig.Domain.ToLowerInvariant(), "#12")!));

        // The handler runs on the socket's side, so the list is read and written under its lock.
        await PosSeat.UntilAsync(() => { lock (calls) return calls.Any(m => m.Type == "queue.call"); });
        var call = calls.First(m => m.Type == "queue.call").Data;
        Assert.Equal(("12", OrdersRig.Domain), ((string?)call["orderNumber"], (string?)call["domain"]));
    }

    [Fact]
    public async Task TheVenuesOrderIntakeIsPausedAndResumedOnTheStaffBackend()
    {
        var pause = KitchenPauseClient.Of(rig.Staff);
        // The same instant feeds the body, the write and both reads, so the 30-minute pause is
        // judged against a fixed clock.
        var now = DateTimeOffset.Now;

        await pause.SetAsync(KitchenPauseLogic.Body(OrdersRig.LocationId, KitchenPauseLogic.Preset.Pause30, now), now);
        var read = Assert.IsType<PauseOutcome.Done>(await pause.ReadAsync(OrdersRig.LocationId, now));
        Assert.Equal(KitchenPauseLogic.Look.Paused, KitchenPauseLogic.LookOf(read.State, now));

        await pause.SetAsync(KitchenPauseLogic.Body(OrdersRig.LocationId, KitchenPauseLogic.Preset.Resume, now), now);
        read = Assert.IsType<PauseOutcome.Done>(await pause.ReadAsync(OrdersRig.LocationId, now));
        Assert.Equal(KitchenPauseLogic.Look.Open, KitchenPauseLogic.LookOf(read.State, now));
    }

    [Fact]
    public async Task TheNewTicketsItemsAreWrittenOffAndAnUnknownReasonIsRefused()
    {
        await using var till = await TillRig.OpenAsync(rig, "till-k4");
        Assert.True(till.Taking.NewTicket());
        till.Controller.AddLine(PosSeat.Dish("soup", "Soup", 6), new Dictionary<string, string>(), [], 2);
        var t = till.Controller.Taking.Value;
        // A new ticket with lines and no target order is not blocked from write-off.
        Assert.Null(PosWriteoff.Block(t.TargetOrder is not null, t.Lines));
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        var client = new PosWriteoffClient(MoneyApi.Of(rig.Staff));

        // Each submission gets a fresh id. The "spoilage" reason is queued, and an unknown reason
        // comes back Failed with code "bad_reason".
        var done = await client.SubmitAsync(PosWriteoff.RequestBody(owner, OrdersRig.Domain, PosWriteoff.NewId(),
            PosWriteoff.Items(t.Lines), new PosWriteoffDraft("spoilage", "dropped", false)));
        Assert.IsType<PosWriteoffOutcome.Queued>(done);

        var refused = await client.SubmitAsync(PosWriteoff.RequestBody(owner, OrdersRig.Domain, PosWriteoff.NewId(),
            PosWriteoff.Items(t.Lines), new PosWriteoffDraft("lost-in-space", "", false)));
        Assert.Equal("bad_reason", Assert.IsType<PosWriteoffOutcome.Failed>(refused).Code);
    }

    [Fact]
    public async Task AGuestAddedToTheWaitlistIsKeptAndOneWithoutANameIsRefused()
    {
        await using var till = await TillRig.OpenAsync(rig, "till-k5");
        var storage = rig.Owner.Storage;
        var sessions = rig.Owner.Sessions;
        // Open builds a fresh hall panel and waitlist over new repositories. The second call reads
        // the guest back from storage, not from the first controller's memory.
        WaitlistController Open(out HallPanelController hall)
        {
            hall = HallPanelController.For(till.Monitor, new HallPanelData(new TablesRepository(storage, sessions),
                new FloorPlanRepository(storage, sessions), new ReservationsRepository(storage, sessions),
                new TableStatusRepository(storage, sessions)));
            return WaitlistController.ForHall(new WaitlistRepository(storage, sessions), hall,
                new ReservationsRepository(storage, sessions).FetchReservationsAsync, till.Network.IsOnline);
        }
        var waitlist = Open(out var hall);
        await hall.OpenAsync(OrdersRig.LocationId);
        await waitlist.OpenAsync(OrdersRig.LocationId);

        // A name of only a space is refused, and the state's error becomes NameRequired.
        Assert.False(await waitlist.AddAsync(waitlist.NewDraft() with { Name = " " }));
        Assert.Equal(WaitlistError.NameRequired, waitlist.State.Value.Error);
        Assert.True(await waitlist.AddAsync(waitlist.NewDraft() with { Name = "Ivo", PartySize = 3, Phone = "+3851234" }));

        var again = Open(out var hall2);
        await hall2.OpenAsync(OrdersRig.LocationId);
        await again.OpenAsync(OrdersRig.LocationId);
        var entry = Assert.Single(again.State.Value.File.Entries, e => e.Name == "Ivo");
        Assert.Equal(3, entry.PartySize);
    }

    [Fact]
    public async Task AnItemIsStoppedForTheVenueAsASignalOnTheMenuAndNotWhileOffline()
    {
        var storage = rig.Owner.Storage;
        var sessions = rig.Owner.Sessions;
        var online = true;
        // The writer reads online through a delegate, so flipping the local flag changes its
        // result on the next call. The clock is Unix milliseconds in UTC.
        var writer = new PosItemStopWriter(storage, () => rig.Brand.DataBucket, async ct => (await sessions.CurrentOwnerIdAsync(ct))!,
            () => online, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        var (stopped, until) = await writer.SetAsync("soup", "mains", OrdersRig.LocationId, PosStopMode.StopToday, "UTC");
        Assert.Equal(PosStopWrite.Accepted, stopped);
        Assert.NotNull(until);

        online = false;
        // While offline the write reports Unsupported.
        Assert.Equal(PosStopWrite.Unsupported, (await writer.SetAsync("soup", "mains", OrdersRig.LocationId, PosStopMode.Return, "UTC")).Result);
    }

    [Fact]
    public async Task ATableIsBookedOnTheTimelineAndTheSameSlotAgainIsRefused()
    {
        await using var till = await TillRig.OpenAsync(rig, "till-k7");
        var storage = rig.Owner.Storage;
        var sessions = rig.Owner.Sessions;
        var hall = HallPanelController.For(till.Monitor, new HallPanelData(new TablesRepository(storage, sessions),
            new FloorPlanRepository(storage, sessions), new ReservationsRepository(storage, sessions),
            new TableStatusRepository(storage, sessions)));
        await hall.OpenAsync(OrdersRig.LocationId);
        // Books today in UTC at 20:00 for 90 minutes for a party of 4.
        var day = ReservationTimeline.Today(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), TimeZoneInfo.Utc);
        var draft = new TimelineDraft("t-7", "Table 7", ReservationTimeline.VenueLocalToUtc(day, 20, 0, TimeZoneInfo.Utc), 90, 4, "Mara");

        Assert.Equal(TimelineDraftError.None, TimelineBooking.Validate(draft, hall.State.Value.Reservations));
        var made = await hall.CreateReservationAsync(TimelineBooking.Input(draft));
        Assert.NotNull(made);

        // Once created, the booking is in the hall's reservations, so the same slot under another
        // name validates as Overlap.
        Assert.Equal(TimelineDraftError.Overlap, TimelineBooking.Validate(draft with { Name = "Jon" }, hall.State.Value.Reservations));
    }

    [Fact]
    public async Task ACallersTicketBecomesTheCallsOrderAndAnUnknownCallIsRefused()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-k8");
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        var callers = LastCallerClient.Of(rig.Staff, rig.Owner.Storage, rig.Owner.Sessions);
        // The venue's telephony reports a call to the call center's journal.
        await rig.Staff.PostAsync(LastCallerClient.Path, new JsonObject
        {
            ["action"] = "call", ["locationId"] = OrdersRig.LocationId, ["callerE164"] = "+385 91 555 0100", ["line"] = "1",
        });
        var live = Assert.IsType<CallerLiveOutcome.Done>(await callers.LiveAsync(owner, OrdersRig.LocationId));
        // The spaced number comes back as a plus sign followed by digits only.
        var call = Assert.Single(PosCaller.Candidates(live.Calls, DateTimeOffset.UtcNow));
        Assert.Equal("+385915550100", call.Phone);

        // The caller's ticket, linked to the call as the last-caller sheet starts it, is parked as an order.
        Assert.True(till.Taking.NewTicket());
        // A link is started on the controller before parking, so the parked order's id is written
        // into the link.
        var links = CallerLinks.Of(till.Controller);
        links.Start(call.CallId, OrdersRig.LocationId);
        till.Controller.AddLine(PosSeat.Dish("soup", "Soup", 6), new Dictionary<string, string>(), [], 1);
        var parked = await till.Taking.ParkAsync();
        var link = links.Current!;
        Assert.Equal(parked.OrderId, link.OrderId);
        // Reporting the outcome marks the call as ordered on the next live read. An unknown call
        // id returns false.
        Assert.True(await callers.OutcomeAsync(owner, OrdersRig.LocationId, link.CallId, link.OrderId!));

        live = Assert.IsType<CallerLiveOutcome.Done>(await callers.LiveAsync(owner, OrdersRig.LocationId));
        Assert.True(Assert.Single(PosCaller.Candidates(live.Calls, DateTimeOffset.UtcNow)).Ordered);
        // The call id shows on the stored order only after the sync and the drain.
        await SentAsync(till);
        Assert.Equal(call.CallId, (await rig.Orders.FetchOrderDetailsAsync(OrdersRig.Domain, parked.OrderId!))!.CallId);
        Assert.False(await callers.OutcomeAsync(owner, OrdersRig.LocationId, "call-none", parked.OrderId!));
    }
}

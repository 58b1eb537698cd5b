using System.Text.Json.Nodes;
using Garvora.LanBridge.Stub;
using Garvora.Pos.Card;
using Garvora.Pos.Hotel;
using Garvora.Print.Bridge;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;

namespace Garvora.Tests.PosHardware;

/// <summary>The till's hotel folio commands as the till joins them: the ticket charged to a room and a bar tab's card
/// hold, against moto's S3, the order pipeline that applies the folio signals, the backend and the LAN bridge.</summary>
[Collection(AuthCollection.Name)]
public sealed class FolioJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    private const string LocationId = OrdersRig.LocationId, Domain = OrdersRig.Domain;
    private static readonly Dictionary<string, string> NoOptions = [];

    private async Task<FolioRepository> FoliosAsync(string folio)
    {
        var owner = await rig.Owner.Sessions.CurrentOwnerIdAsync();
        await rig.Owner.Storage.UploadTextAsync(rig.Brand.DataBucket, $"users/{owner}/folios.json", $$"""{"loc-1":[{{folio}}]}""");
        return new FolioRepository(rig.Owner.Storage, rig.Owner.Sessions);
    }

    private static async Task<PosFolio> ReadAsync(FolioRepository folios, string id) =>
        (await folios.ReadAsync()).Value[LocationId].Single(f => f.Id == id);

    [Fact]
    public async Task ATicketChargedToARoomShowsOnTheFolio()
    {
        var folios = await FoliosAsync("""{"id":"F12","status":"open","currency":"EUR","label":"Room 12, John Smith","roomId":"r12","charges":[],"payments":[]}""");
        var picked = Assert.Single((await folios.ReadAsync()).Value[LocationId], f => f.Status == PosFolio.Open);
        await using var seat = await PosSeat.OpenAsync(rig, "till-h1");
        Assert.True(seat.Taking.NewTicket());
        seat.Controller.AddLine(PosSeat.Dish("soup", "Soup", 6), NoOptions, [], 2);

        var charged = await seat.Controller.ChargeToFolioAsync(picked.Id, picked.Label!);
        Assert.True(charged.Ok, charged.Error);
        await rig.Pipeline.DrainAsync();

        var charge = Assert.Single((await ReadAsync(folios, "F12")).Charges);
        Assert.Equal((charged.OrderId, 12.0), (charge.Id, charge.Amount));
    }

    [Fact]
    public async Task ABarTabIsHeldOnTheGuestsCardAndSettledOutOfTheHold()
    {
        var folios = await FoliosAsync("""{"id":"T-bar-7","status":"open","currency":"EUR","label":"Tab Ana","charges":[{"id":"c1","amount":42}],"payments":[]}""");
        await using var bridge = await LanBridgeStub.StartAsync("4321");
        var link = Assert.IsType<LanPairOutcome<BridgeLink>.Success>(
            await new BridgePrintClient().PairAsync(bridge.Host, bridge.Port, "4321", bridge.Fingerprint, "pos-1", "POS")).Pair;
        var terminal = new LanTerminalClient(() => new LanTerminalPair(link.Host, link.Port, link.Token, link.Fingerprint,
            new HashSet<string> { LanTerminalPair.TerminalScope }));
        Assert.IsType<TerminalAvailability.Available>(await terminal.StatusAsync());
        await using var seat = await PosSeat.OpenAsync(rig, "till-h2", terminal: terminal);
        var journal = new MemoryJournalStorage();

        // The hold is placed as the till places it: the pending op journaled, the hold written to the folio.
        var tab = await ReadAsync(folios, "T-bar-7");
        var pending = new PendingHold(BarPreauth.NewHoldOpId(tab.Id), tab.Id, BarPreauth.HoldAmountMinor("50"), tab.Currency,
            BarPreauth.IsoNow(DateTimeOffset.UtcNow));
        var held = Assert.IsType<PlaceHoldResult.Held>(await BarPreauth.PlaceHoldAsync(terminal, pending, journal, LocationId, "Nina")).Hold;
        Assert.True((await folios.WriteHoldAsync(Domain, LocationId, tab.Id, held, "Nina")).Success);
        BarPreauth.ClearPendingHold(journal, LocationId, pending.OpId);
        await rig.Pipeline.DrainAsync();
        tab = await ReadAsync(folios, "T-bar-7");
        Assert.Equal(5000, BarPreauth.ActiveTerminalHold(tab)!.AmountMinor);

        // Settled by card: the 42.00 is captured from the hold, with the settlement's receipt and the folio's payment.
        var settled = await FolioSettleRun.RunAsync(tab, FolioSettle.Plan(tab, FolioStay.Free, FolioSettle.Card, "", false, ""), new FolioSettleDeps(
            terminal,
            async (plan, ct) =>
            {
                var r = await seat.Controller.RecordFolioSettleReceiptAsync(LocationId, "", plan, tab.Label!, ct: ct);
                return new FolioReceiptOutcome(!r.Refused && (r.Receipt is not null || r.ReceiptPending), r.Receipt?.Id ?? r.ReceiptOpId, r.ReceiptPending);
            },
            (signal, ct) => folios.WriteUpdateAsync(Domain, LocationId, tab.Id, signal, ct),
            (hold, ct) => folios.WriteHoldAsync(Domain, LocationId, tab.Id, hold, "Nina", ct),
            () => DateTimeOffset.UtcNow, "", "EUR"));
        Assert.Equal(FolioSettleStatus.Done, settled.Status);
        Assert.Equal(4200, Assert.IsType<CaptureHoldResult.Captured>(settled.Capture).AmountMinor);
        Assert.NotNull(settled.Receipt?.ReceiptId);
        await rig.Pipeline.DrainAsync();

        var closed = (await folios.ReadAsync()).Value[LocationId].Single(f => f.Id == "T-bar-7");
        Assert.Equal(("closed", "captured"), (closed.Status, closed.HoldList.Single().Status));
        Assert.Equal(42, Assert.Single(closed.Payments).Amount);
        Assert.Empty(rig.Pipeline.Refused);
    }
}

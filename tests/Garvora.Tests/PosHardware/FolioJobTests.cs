/*
 * Checks that a ticket charged to a room lands on that room's folio. The folio list is written
 * straight into the owner's storage, a till seat adds a line and charges the ticket to the one
 * open folio, and the order pipeline is drained. The folio is then read back and must hold exactly
 * one charge. The drain has to come before that read, because the charge reaches the folio only
 * through the signals the pipeline applies.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Hotel;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;

namespace Garvora.Tests.PosHardware;

/// <summary>The till's hotel folio command as the till joins it: the ticket charged to a room, against moto's S3 and
/// the order pipeline that applies the folio signals.</summary>
[Collection(AuthCollection.Name)]
public sealed class FolioJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    private const string LocationId = OrdersRig.LocationId, Domain = OrdersRig.Domain;
    private static readonly Dictionary<string, string> NoOptions = [];

    private async Task<FolioRepository> FoliosAsync(string folio)
    {
        var owner = await rig.Owner.Sessions.CurrentOwnerIdAsync();
        // The stored document maps the location key to an array holding just the folio passed in,
        // so each test sees only what it seeds. The repository is built after the upload.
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
        // Two soups at 6 give 12.0, and the charge is keyed by the order id that the charge call
        // returned.
        Assert.Equal((charged.OrderId, 12.0), (charge.Id, charge.Amount));
    }
}

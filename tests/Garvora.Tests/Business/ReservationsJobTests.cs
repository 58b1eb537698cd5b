/*
 * Books a table through HallRepository and lets OrderPipelineStub apply the booking on DrainAsync.
 * It then seats the party through ReservationsController and checks the status both in the
 * controller's day list and, after another drain, in the hall.
 */
using Garvora.Business.Reservations;
using Garvora.OrderPipeline.Stub;
using Garvora.Orders.Hall;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

[Collection(AuthCollection.Name)]
public sealed class ReservationsJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task A_table_is_booked_and_the_guests_are_seated()
    {
        var pipeline = new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket,
            _rig.Brand.DataBucket, await _rig.OwnerIdAsync());
        var hall = new HallRepository(_rig.Owner.Storage, _rig.Owner.Sessions, _rig.Sync.Signals);
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // The booking is for today at 19:00 UTC with a party of four, matching the PartySize read
        // back below.
        var (booked, signal) = await hall.CreateReservationAsync("cafe", "loc-1",
            new NewReservationInput($"{today:yyyy-MM-dd}T19:00:00.000Z", 90, 4, "Levan", "+995555000111"));
        Assert.True(signal.Success, signal.Error);
        await pipeline.DrainAsync();

        // The backend maps every location to the same domain used for the booking.
        var book = new ReservationsController(new HallReservationsBackend(hall, _ => "cafe", _rig.Owner.Storage, "https://orders.example/"),
            _ => TimeZoneInfo.Utc);
        await book.SelectAsync("loc-1");
        var row = Assert.Single(book.DayList);
        Assert.Equal(booked.Id, row.Id);
        Assert.Equal(4, row.PartySize);

        await book.ActAsync(row, RsvAction.Seat);
        Assert.Equal("seated", Assert.Single(book.DayList).Status);   // shown at once, before the pipeline files it
        await pipeline.DrainAsync();
        // No change was refused by the pipeline, and the filed reservation reads seated.
        Assert.Empty(pipeline.Refused);
        Assert.Equal("seated", Assert.Single(await hall.FetchReservationsAsync("loc-1")).Status);
    }
}

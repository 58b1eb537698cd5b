/*
 * Tests for the salon board. The first books a visit through SalonController over
 * AppointmentsRepository and the BusinessRig, lets OrderPipelineStub file the booking signal into
 * the owner's data, and reads it back through a fresh controller and the doctor schedule. The
 * second calls SalonBoard.Columns directly to check that visits whose starts carry different
 * offsets are ordered by local time.
 */
using Garvora.Business.Salon;
using Garvora.OrderPipeline.Stub;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Business;

[Collection(AuthCollection.Name)]
public sealed class SalonJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task An_appointment_is_booked_and_shows_on_the_board()
    {
        // The local cache file sits under the rig's temp root, so it is deleted along with it.
        var repo = new AppointmentsRepository(_rig.Env, new FileSalonLocalCache(Path.Combine(_rig.Root, "salon.json")));
        await using var salon = new SalonController(repo, (_, _) => Task.CompletedTask, null);
        await salon.StartAsync("loc-1", "spa");

        // The name is sent padded with spaces and is expected back trimmed as Ana; 60 is the
        // length in minutes, read back as DurationMinutes.
        var booked = await salon.BookAsync(new NewReservationInput("2030-05-01T10:00:00Z", 60, 1, " Ana ", "+995555"));
        Assert.NotNull(booked);
        Assert.True(booked.Success, booked.Error);

        // The cloud's pipeline files the signal into the owner's reservations; a fresh board reads it.
        await new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket,
            _rig.Brand.DataBucket, await _rig.OwnerIdAsync(), new Uri(_rig.Brand.ApiBase)).DrainAsync();
        // A second controller over the same repository starts fresh, so what it shows is what it
        // loads after the drain.
        await using var board = new SalonController(repo, (_, _) => Task.CompletedTask, null);
        await board.StartAsync("loc-1", "spa");
        var visit = Assert.Single(board.Ui.Reservations.Values);
        Assert.Equal("Ana", visit.Name);
        Assert.Equal("confirmed", visit.Status);
        Assert.Equal(60, visit.DurationMinutes);

        // The doctor schedule a staff session reads holds the same visit; the owner's access is full.
        var schedule = Assert.IsType<DoctorScheduleResult.Ok>(await repo.FetchDoctorScheduleAsync("loc-1", "day"));
        // The owner's session is expected to get full access, and loc-1's schedule holds the one
        // visit.
        Assert.Equal(("full", "Ana"), (schedule.Access, Assert.Single(schedule.Locations["loc-1"].Values).Name));
    }

    [Fact]
    public void A_column_lists_its_visits_by_local_time_whatever_offset_each_start_carries()
    {
        // A fixed four-hour offset with no daylight rules keeps the conversion exact.
        var zone = TimeZoneInfo.CreateCustomTimeZone("+04", TimeSpan.FromHours(4), "+04", "+04");
        var web = new Reservation { Id = "r1", Start = "2030-05-01T06:00:00.000Z", Name = "Ana" };
        // r1 starts at 06:00 UTC, which is 10:00 at +04; r2 is built from 09:00 local by StartIso,
        // so Eka must sort before Ana whatever offset each string carries.
        var board = new Reservation { Id = "r2", Start = SalonBoard.StartIso(new DateOnly(2030, 5, 1), "09:00", zone), Name = "Eka" };
        var ui = new SalonUi { Day = new DateOnly(2030, 5, 1), Reservations = new Dictionary<string, Reservation> { ["r1"] = web, ["r2"] = board } };

        // Both visits fall on 1 May in that zone, so there is a single column.
        var column = Assert.Single(SalonBoard.Columns(ui, zone));
        Assert.Equal(["Eka", "Ana"], column.Reservations.Select(r => r.Name));
    }
}

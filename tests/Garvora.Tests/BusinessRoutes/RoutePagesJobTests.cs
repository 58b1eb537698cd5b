/*
 * Runs the jobs of the back office's route pages through the controller each page uses. The tests
 * cover staff, finance, shift tasks, leads and class enrollments. Each controller is built over
 * the rig's environment and driven as a page would drive it: refresh or select first, then act,
 * then read its UI state. Where a job writes a signal, the pipeline is drained and the stored
 * canon is checked. Each test works against a fresh rig.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Business.Analytics;
using Garvora.Business.Enrollments;
using Garvora.Business.Leads;
using Garvora.Business.Locations;
using Garvora.Business.Reservations;
using Garvora.Business.ShiftTasks;
using Garvora.Business.Staff;
using Garvora.OrderPipeline.Stub;
using Garvora.Orders.Hall;
using Garvora.Tests.Auth;
using Garvora.Tests.Business;
using Microsoft.Data.Sqlite;

namespace Garvora.Tests.BusinessRoutes;

/// <summary>The jobs of the back office's route pages through the class each page is bound to, created as the
/// app's <c>BusinessRoutePages</c> creates it over <see cref="BusinessRig"/>'s environment and the stand-ins.</summary>
[Collection(AuthCollection.Name)]
public sealed class RoutePagesJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task An_employee_added_on_the_staff_page_is_listed_and_found()
    {
        // The clock is taken from the environment and the time zone is UTC, so the month shown is
        // the current UTC month.
        var staff = new StaffController(new StaffRepository(_rig.Env), () => TimeZoneInfo.Utc, _rig.Env.NowMs);
        await staff.RefreshAsync();
        Assert.Empty(staff.Employees);
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM"), staff.Month);

        Assert.True((await staff.CreateAsync("Nino Beridze", "nino@example.com", "waiter", "Secret-pass-1", hasLogin: true)).IsOk);
        await staff.CreateAsync("Levan", "levan@example.com", "cook", "Secret-pass-1", hasLogin: true);

        // The set of employees on shift is computed once and passed into each Shown query along
        // with the filter, the search text and a role selector.
        var onShift = staff.OnShift(staff.Now);
        Assert.Equal(2, staff.Shown(StaffFilter.All, "", onShift, e => e.Role).Count);
        // The search matches part of a full name without regard to case, so one employee is
        // returned.
        Assert.Equal("nino@example.com", Assert.Single(staff.Shown(StaffFilter.All, "beridze", onShift, e => e.Role)).Email);
        Assert.Empty(staff.Shown(StaffFilter.Blocked, "", onShift, e => e.Role));
        // The login flag is on and the email has no address form, so validation fails on the email
        // first.
        Assert.Equal(StaffErrorKind.InvalidEmail, StaffController.ValidateInvite(true, "nino", "Secret-pass-1", false));

        // An employee given a staff role (as the staff API takes it) brings that role into the page's roles.
        var made = await _rig.Env.ApiAsync(HttpMethod.Post, "/admin/staff",
            StaffCodec.CreateBody("Mia", "mia@example.com", "manager", "Secret-pass-1", true, roleId: "role-floor"));
        Assert.True(made.Ok);
        // A forced refresh reloads from the server even though the controller already has data.
        // Without it, the new role would not appear in Roles.
        await staff.RefreshAsync(force: true);
        Assert.Equal("manager", staff.Roles["role-floor"].Kind);
    }

    [Fact]
    public async Task The_finance_page_sums_the_period_and_location_picked()
    {
        var owner = await _rig.OwnerIdAsync();
        var file = Path.Combine(_rig.Root, "finance.db");
        // Pooling is off so that disposing the connection closes the file. The bytes read below
        // are then the complete database.
        using (var db = new SqliteConnection($"Data Source={file};Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            // There are two loc-1 orders, one on the reference day and one eleven days earlier,
            // and one loc-2 delivery order on the reference day. The other tables are created
            // empty because the loader reads them as well.
            cmd.CommandText = """
                CREATE TABLE orders (order_id TEXT, location_id TEXT, date TEXT, hour INT, dow INT, cancelled INT, order_type TEXT,
                  source TEXT, payment TEXT, total REAL, gross_total REAL, delivery_fee REAL, tip REAL);
                INSERT INTO orders VALUES ('o1','loc-1','2030-03-12',9,2,0,'dine_in','pos','cash',40,40,0,0),
                                          ('o2','loc-1','2030-03-01',13,4,0,'dine_in','pos','card',60,60,0,0),
                                          ('o3','loc-2','2030-03-12',10,2,0,'delivery','web','card',99,99,5,0);
                CREATE TABLE order_items (order_id TEXT, item_id TEXT, name TEXT, qty REAL, total REAL);
                CREATE TABLE purchases (doc_id TEXT, location_id TEXT, date TEXT, total REAL);
                CREATE TABLE refunds (location_id TEXT, date TEXT, amount REAL);
                """;
            cmd.ExecuteNonQuery();
        }
        var bucket = AnalyticsDb.FinanceBucket(_rig.Brand);
        await _rig.Auth.CreateBucketAsync(bucket);
        // The database is uploaded at the owner's finance key in the finance bucket; the
        // repository downloads it into the rig's root before querying.
        await _rig.Env.Transport.PutBytesAsync(bucket, $"users/{owner}/finance/finance.db", await File.ReadAllBytesAsync(file), "application/octet-stream");
        var finance = new FinanceRepository(_rig.Env, (b, k, ct) => _rig.Env.Transport.GetBytesAsync(b, k, ct), _rig.Root);
        // The controller takes a loader delegate; the null-forgiving operator assumes the load
        // returns a result.
        var analytics = new AnalyticsController(async (ids, ct) => (await finance.LoadAsync(ids, ct))!);
        var today = new DateOnly(2030, 3, 12);

        await analytics.RefreshAsync(["loc-1", "loc-2"]);
        analytics.SetLocation("loc-1");
        // The default period is 30 days. Both loc-1 orders fall inside it, so the count is 2.
        Assert.Equal(2, analytics.Summary(today, _ => "GEL")!.Orders);   // the default 30 days
        analytics.SetPeriod(FinanceMath.Period.D7);
        // Seven days leaves out the order from eleven days earlier, so the revenue is only the 40
        // cash sale, summed under the currency the delegate returns.
        Assert.Equal(40, analytics.Summary(today, _ => "GEL")!.RevenueByCurrency["GEL"]);
        analytics.SetLocation("loc-2");
        Assert.Equal(1, analytics.Summary(today, _ => "GEL")!.Orders);
        // The comparison with today is only given while the period is Today, so it is null for the
        // seven-day period.
        Assert.Null(analytics.TodayCompare(today, 12, _ => "GEL"));
        analytics.SetPeriod(FinanceMath.Period.Today);
        Assert.NotNull(analytics.TodayCompare(today, 12, _ => "GEL"));
    }

    [Fact]
    public async Task A_shift_task_is_added_and_done_on_the_task_page_and_its_location_is_kept()
    {
        // The file store keeps each board and the chosen location under this folder. The second
        // controller reads them from there.
        var store = new FileShiftTasksStore(Path.Combine(_rig.Root, "shift-tasks"));
        var tasks = new ShiftTasksController(new ShiftTasksRepository(_rig.Env), store);
        tasks.SetLocations([new LocationInfo("loc-1", "Cafe", "CAFE"), new LocationInfo("loc-2", "Bar", "BAR")]);
        await tasks.StartAsync();
        await tasks.SetLocationAsync("loc-2");
        Assert.Empty(tasks.AllTasks);

        // The title is trimmed before it is stored.
        await tasks.AddAsync("  Restock the bar ");
        var task = Assert.Single(tasks.AllTasks);
        Assert.Equal("Restock the bar", task.Title);
        await tasks.ToggleDoneAsync(task);
        Assert.True(Assert.Single(tasks.AllTasks).IsDone);
        // Hiding done tasks empties Filtered, while AllTasks still holds the done task.
        tasks.ToggleHideDone();
        Assert.Empty(tasks.Filtered);

        // The page opened again starts on the location picked, its board cached under the app's folder.
        var again = new ShiftTasksController(new ShiftTasksRepository(_rig.Env), store);
        again.SetLocations([new LocationInfo("loc-1", "Cafe", "CAFE"), new LocationInfo("loc-2", "Bar", "BAR")]);
        await again.StartAsync();
        Assert.Equal("loc-2", again.LocationId);
        Assert.True(Assert.Single(again.AllTasks).IsDone);
    }

    [Fact]
    public async Task A_lead_is_taken_in_work_from_the_leads_page()
    {
        var owner = await _rig.OwnerIdAsync();
        // This client sends no credentials and posts the contact form as a guest would. The owner
        // id in the body routes the lead to the owner.
        using var guest = new HttpClient { BaseAddress = _rig.Auth.BackendUrl };
        (await guest.PostAsJsonAsync("commerce/contact", new JsonObject
        {
            ["ownerId"] = owner, ["locationId"] = "loc1", ["name"] = "Ana", ["message"] = "A table for ten?",
        })).EnsureSuccessStatusCode();
        var leads = new LeadsController(new LeadsRepository(_rig.Env));

        await leads.SelectAsync("loc1");
        var lead = Assert.Single(leads.Ui.Leads);
        Assert.Equal(LeadState.New, leads.Ui.StateOf(lead));
        // The lead came in as a message, so filtering by the form channel hides it. It is opened
        // only after switching back to messages.
        leads.SetChannel(LeadChannel.Form);
        Assert.Empty(leads.Ui.Visible);
        leads.SetChannel(LeadChannel.Message);
        leads.Open(lead);

        // Passing release as false claims the lead. The lead then counts as the current user's and
        // moves to InWork.
        await leads.ClaimAsync(leads.Ui.Opened!, release: false);
        Assert.Equal(LeadNotice.Claimed, leads.Ui.Notice);
        Assert.True(leads.Ui.IsMine(lead));
        Assert.Equal(LeadState.InWork, leads.Ui.StateOf(lead));
    }

    [Fact]
    public async Task A_held_class_seat_is_confirmed_from_the_enrollments_page()
    {
        var owner = await _rig.OwnerIdAsync();
        // The session starts tomorrow at ten UTC, and the hold lasts until two days from now, so
        // the seat is still held when read.
        var start = DateTimeOffset.UtcNow.AddDays(1).ToString("yyyy-MM-dd'T'10:00:00'Z'");
        var hold = DateTimeOffset.UtcNow.AddDays(2).ToString("O");
        // A pending seat with a live holdUntil reads as Hold. The same seat is stored in the canon
        // and in the session file, so a deep clone is used for the first copy.
        var seat = new JsonObject
        {
            ["id"] = "seat-1", ["locationId"] = "loc-1", ["name"] = "Ana", ["phone"] = "+995555", ["status"] = "pending",
            ["class"] = new JsonObject { ["sessionId"] = "cls-1", ["holdUntil"] = hold },
        };
        // The canon keeps locations by id, each holding sessions and seats by id. The session's
        // role, capacity and reserved count sit under "class".
        await _rig.Owner.Storage.UploadTextAsync(_rig.Brand.DataBucket, ClassEnrollments.UsersCanonKey(owner), new JsonObject
        {
            ["version"] = 1,
            ["locations"] = new JsonObject
            {
                ["loc-1"] = new JsonObject
                {
                    ["cls-1"] = new JsonObject
                    {
                        ["id"] = "cls-1", ["name"] = "Yoga", ["start"] = start, ["durationMinutes"] = 60,
                        ["class"] = new JsonObject { ["role"] = "session", ["capacity"] = 10, ["reserved"] = 1 },
                    },
                    ["seat-1"] = seat.DeepClone(),
                },
            },
        }.ToJsonString());
        await _rig.Owner.Storage.UploadTextAsync(_rig.Brand.DataBucket, ClassEnrollments.SessionFileKey(owner, "loc-1", "cls-1"),
            new JsonObject { ["seats"] = new JsonObject { ["seat-1"] = seat } }.ToJsonString());
        // The hall backend maps every location to the same code through the lambda and posts
        // through the orders public base.
        var hall = new HallReservationsBackend(new HallRepository(_rig.Env.Storage, _rig.Env.Sessions, _rig.Env.Signals), _ => "CAFE",
            _rig.Env.Storage, _rig.Brand.OrdersPublicBase);
        // The retry delay returns at once, so a wait between attempts adds no time to the test.
        var classes = new ClassEnrollmentsController(new StorageEnrollmentsBackend(_rig.Env, hall), _ => TimeZoneInfo.Utc,
            delay: (_, _) => Task.CompletedTask);

        await classes.SelectAsync("loc-1");
        var session = Assert.Single(classes.Ui.Sessions);
        Assert.Equal("Yoga", session.Session.Name);
        var held = Assert.Single(session.Seats);
        Assert.Equal(SeatState.Hold, held.State);
        // A seat on hold needs attention, so the count is 1.
        Assert.Equal(1, classes.Ui.AttentionCount);

        await classes.ActAsync(session.Session, held, SeatAction.Confirm);
        Assert.Equal(SeatState.Confirmed, Assert.Single(classes.Ui.SeatsOf(classes.Ui.Sessions[0])).State);
        // The confirm is written as a signal. Only after the pipeline drains without refusals does
        // the canon show the seat as confirmed.
        var pipeline = new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket,
            _rig.Brand.DataBucket, owner);
        await pipeline.DrainAsync();
        Assert.Empty(pipeline.Refused);
        var canon = JsonNode.Parse(await _rig.Owner.Storage.DownloadTextAsync(_rig.Brand.DataBucket, ClassEnrollments.UsersCanonKey(owner)))!;
        Assert.Equal("confirmed", canon["locations"]!["loc-1"]!["seat-1"]!["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task A_class_seat_action_cancelled_on_its_way_leaves_the_seat_free()
    {
        var hall = new HallReservationsBackend(new HallRepository(_rig.Env.Storage, _rig.Env.Sessions, _rig.Env.Signals), _ => "CAFE",
            _rig.Env.Storage, _rig.Brand.OrdersPublicBase);
        var classes = new ClassEnrollmentsController(new StorageEnrollmentsBackend(_rig.Env, hall), _ => TimeZoneInfo.Utc,
            delay: (_, _) => Task.CompletedTask);
        await classes.SelectAsync("loc-1");
        var day = DateTimeOffset.UtcNow.AddDays(1);
        // The session and seat are built in memory and need not exist in storage, because the
        // cancelled token stops the action first.
        var session = new ClassSession("cls-1", "Yoga", day, 60, null, null, false, false, 10, 1, DateOnly.FromDateTime(day.UtcDateTime));
        var seat = new ClassSeat("seat-1", "Ana", "+995555", "", "", 1, SeatState.Hold, 0, "", false, false, false, "");

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => classes.ActAsync(session, seat, SeatAction.Confirm, ct: new CancellationToken(true)));
        // The failed action must leave no busy marker and no optimistic override behind, so the
        // seat shows its stored state.
        Assert.Empty(classes.Ui.Busy);
        Assert.Empty(classes.Ui.Overrides);
    }
}

/*
 * Exercises a registered till's offline mode from end to end. RegisteredAsync signs the owner in,
 * sets two staff PINs through the staff API, and registers a station that keeps its state in an
 * in-memory store. It then registers the owner's delegation key, installs the staff bundle and
 * returns the pieces each test needs. The tests unlock by PIN, drive the failure counter with a
 * clock they move by hand, and set the station as the signer of a sync journal so shift and refund
 * commands carry the unlocked operator. They also push a shift through to the backend's cash-shift
 * list and create a local cashier with a signed command.
 */
using System.Net.Http.Headers;
using System.Text;
using Garvora.App.Pos;
using Garvora.Auth.Session;
using Garvora.Core.Session;
using Garvora.Core.Platform;
using Garvora.Orders.Data;
using Garvora.Platform.Stub;
using Garvora.Pos.Money;
using Garvora.Pos.Offline;
using Garvora.Pos.Sync;
using Garvora.Sync;
using Garvora.Sync.Autonomy;
using Garvora.Tests.Auth;
using Garvora.Tests.Sync;

namespace Garvora.Tests.PosStationOffline;

/// <summary>The till's offline mode as the till's panel runs it: registration, staff passes, the operator's PIN
/// sign-in and the journal's signed commands, against the backend stand-in.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosStationOfflineTests
{
    /// <summary>
    /// Wall and monotonic time both read the public Ms field, so a test that adds to Ms moves both
    /// at once. BootId always returns the same value, so a station rebuilt over this clock sees the
    /// same boot.
    /// </summary>
    private sealed class TestClock : IPosClock
    {
        public long Ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        public long WallMs() => Ms;
        public long MonoMs() => Ms;
        public string BootId() => "boot-1";
    }

    /// <summary>A till registered by the owner signed in on moto's Cognito, the owner's and a cashier's PINs set in the
    /// back office, the owner's delegation key registered, and the staff passes installed.</summary>
    private static async Task<(AuthRig Auth, PosStation Station, ISessionProviding Sessions, string Owner, TestClock Clock,
        MemoryPosStationStore Store)> RegisteredAsync()
    {
        var auth = await AuthRig.StartAsync();
        var signedIn = await auth.OwnerAsync();
        var sessions = signedIn.Sessions;
        var owner = (await sessions.CurrentUserSubAsync())!;
        // The staff API takes its base URL from the signed-in brand, and sends an empty token when
        // the session has no id token.
        var staff = new StaffApi(signedIn.Http, _ => Task.FromResult(sessions.Brand.ApiBase), async ct => await sessions.CurrentIdTokenAsync(ct) ?? "");
        var pins = new StaffPinClient(staff.PostAsync, staff.PutAsync);
        // The owner's PIN is 1234 and cashier-7's is 4321; the tests below unlock with exactly
        // these.
        foreach (var (sub, pin) in new[] { (owner, "1234"), ("cashier-7", "4321") })
            await pins.SetPinAsync(sub, pin, null);
        var clock = new TestClock();
        var store = new MemoryPosStationStore();
        // The keyring's "inst-1" is the same id that registration and, in a later test,
        // PosTillJournal.Compose are given.
        var station = new PosStation(store, new PosKeyring(new MemoryStationKeys(), "inst-1"), clock);
        var provisioner = new PosStationProvisioner(new PosStationCloudClient(auth.Http(),
            () => ValueTask.FromResult<string?>(sessions.Brand.ApiBase), () => sessions.Brand.Domain, () => sessions.CurrentIdTokenAsync()), station);
        // Registration runs first; the delegation key and the bundle refresh then run against the
        // station it registered.
        await provisioner.RegisterAsync("garvora:aws", sessions.Brand.Domain, "L1", "inst-1", "Till 1");
        await provisioner.RegisterDelegationAsync(new Person("staff", owner).Key);
        var installed = await provisioner.RefreshBundleAsync();
        // The refresh's Code is the assertion message, so a failed install shows why it failed.
        Assert.True(installed.Installed, installed.Code);
        return (auth, station, sessions, owner, clock, store);
    }

    [Fact]
    public async Task ARegisteredTillUnlocksForItsOperatorsPinOffline()
    {
        var (host, station, _, _, _, _) = await RegisteredAsync();
        await using var _ = host;

        var operators = station.Operators();
        // Both PINs were set before the bundle was fetched, so every operator it lists must be
        // PIN-ready.
        Assert.All(operators, o => Assert.True(o.PinReady));
        // Probe reads the station's mode, and Usable checks that mode against the current Unix
        // second.
        Assert.True(PosStationMode.Usable(PosStationMode.Probe(station)!, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        var cashier = operators.Single(o => o.Person.Id == "cashier-7");

        // A wrong PIN yields Wrong and sets no session; the right one yields Ok, and the station
        // keeps that same session object as current.
        Assert.IsType<PosUnlockResult.Wrong>(station.Unlock(cashier.Person, "1111"));
        Assert.Null(station.Session);
        var ok = Assert.IsType<PosUnlockResult.Ok>(station.Unlock(cashier.Person, "4321"));
        Assert.Equal("cashier", ok.Session.RoleId);
        Assert.Same(ok.Session, station.Session);
    }

    [Fact]
    public async Task TheThrottleDelaysThenLocksAfterItsLimitAndKeepsItsCountAcrossARestart()
    {
        var (host, station, _, _, clock, store) = await RegisteredAsync();
        await using var _ = host;
        var cashier = new Person("staff", "cashier-7");

        // Runs MaxFailures - 1 wrong attempts, moving the clock 61 s after each. From the third
        // failure on, an immediate retry with the right PIN is Delayed. The 61 s step lets the
        // next wrong attempt be judged as Wrong instead of Delayed.
        for (var i = 1; i <= PinCounter.MaxFailures - 1; i++)
        {
            Assert.IsType<PosUnlockResult.Wrong>(station.Unlock(cashier, "0000"));
            if (i >= 3) Assert.IsType<PosUnlockResult.Delayed>(station.Unlock(cashier, "4321"));
            clock.Ms += 61_000;
        }
        // The wrong attempt that reaches MaxFailures still returns Wrong, but now carries a lock
        // end later than the clock's current second. The right PIN is then refused as Locked.
        var last = Assert.IsType<PosUnlockResult.Wrong>(station.Unlock(cashier, "0000"));
        Assert.True(last.LockedUntilSec > clock.Ms / 1000);
        Assert.IsType<PosUnlockResult.Locked>(station.Unlock(cashier, "4321"));
        Assert.Null(station.Session);
        // A new station over the same store, keyring and clock is still Locked, so the failure
        // count persists in the store rather than in the station object.
        var restarted = new PosStation(store, station.Keyring, clock);
        Assert.IsType<PosUnlockResult.Locked>(restarted.Unlock(cashier, "4321"));
    }

    [Fact]
    public async Task AShiftOpenedOnTheUnlockedTillIsJournaledSignedByItsOperatorAndARefundWhileLockedIsRefused()
    {
        var (host, station, sessions, owner, _, _) = await RegisteredAsync();
        await using var _ = host;
        // The journal writes to an in-memory command store with no cloud, so the test can read
        // every record it wrote.
        using var sync = new SyncRuntime("pos", new AppDataLayout(SyncTestNet.TempDir()), SyncTestNet.NoCloud(), sessions,
            store: new InMemoryCommandStore());
        // The signer reads the station through a lambda, so it sees whatever session the later
        // Unlock sets.
        sync.Journal!.Signer = new PosStationCommandSigner(() => station);

        // A refund must be signed: the locked till refuses it and journals nothing.
        var refund = await new ReceiptsJournal(() => sync.Engine, _ => "").RefundAsync(new System.Text.Json.Nodes.JsonObject
        {
            ["opId"] = "r-1", ["originalReceiptId"] = "rc-1", ["locationId"] = "L1",
        }, 500, Uuid7.Generate(1));
        // With no operator signed in, the refund is refused with "v2_unavailable", and the store
        // proves nothing was journaled.
        Assert.Equal("v2_unavailable", Assert.IsType<ReceiptsJournal.Result.Refused>(refund).Code);
        Assert.Empty(sync.Store!.All());

        // The owner's PIN opens a session, and that session signs the shift command that follows.
        Assert.IsType<PosUnlockResult.Ok>(station.Unlock(new Person("staff", owner), "1234"));

        await new ShiftJournal(() => sync.Engine, _ => "", settleTimeoutMs: 50).OpenAsync("L1", 100, null);

        var record = Assert.Single(sync.Store!.All());
        // The one record is in the v2 wire form, and its actor is the owner on "aws". Decoding the
        // envelope's signed command shows the same owner as the payload's actor.
        Assert.True(V2Wire.LooksLike(record.EnvelopeJson));
        Assert.Equal(("aws", owner), (record.Actor!.Cloud, record.Actor.Sub));
        var cmd = JwsParser.PayloadOf(PosWire.Decode(record.EnvelopeJson)!.Cmd);
        Assert.Equal(owner, JsonFields.Str(JsonFields.Obj(cmd, "actor"), "sub"));
    }

    [Fact]
    public async Task AShiftOpenedAndClosedOnTheStationTillReachesTheBackendsCashShifts()
    {
        var (host, station, sessions, owner, _, _) = await RegisteredAsync();
        await using var _ = host;
        using var http = host.Http();
        // The till's own journal as PosMode composes it for the station, over the dormant session's view.
        var view = new PosSessionView((SessionManager)sessions, () => true);
        var (journal, rpc) = PosTillJournal.Compose(SyncTestNet.TempDir(), SyncTestNet.NoCloud(), view, "inst-1", null, http);
        using var sync = journal;
        await sync.StartAsync();
        sync.Journal!.Signer = new PosStationCommandSigner(() => station);
        // Each operation's answer is whatever response the rpc holds for it, or an empty string
        // when it holds none.
        var shifts = new ShiftJournal(() => sync.Engine, op => rpc.TakeResponse(op) ?? "");
        Assert.IsType<PosUnlockResult.Ok>(station.Unlock(new Person("staff", owner), "1234"));

        var opened = await shifts.OpenAsync("L1", 100, null);
        // The close is addressed by the local shift id derived from the open's operation id.
        var op = Assert.IsType<ShiftJournal.Result.Applied>(opened).OperationId;
        // The backend's list is read after each step: exactly one shift, first "open", then
        // "closed".
        Assert.Equal("open", (string?)(await CashShiftsAsync(http, sessions)).Single()!["status"]);
        Assert.IsType<ShiftJournal.Result.Applied>(await shifts.CloseAsync("L1", ShiftJournal.LocalShiftId(op), 100, null));
        Assert.Equal("closed", (string?)(await CashShiftsAsync(http, sessions)).Single()!["status"]);
    }

    /// <summary>The owner's cash shifts at L1 as the backend lists them.</summary>
    private static async Task<System.Text.Json.Nodes.JsonArray> CashShiftsAsync(HttpClient http, ISessionProviding sessions)
    {
        // Trimming a trailing slash from the API base keeps the path to a single slash before
        // "cash-shift". The request asks for the "list" action at L1 under the owner's id token,
        // and the method returns the response's "shifts" array.
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(sessions.Brand.ApiBase.TrimEnd('/') + "/cash-shift"))
        {
            Content = new StringContent("{\"action\":\"list\",\"locationId\":\"L1\"}", Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await sessions.CurrentIdTokenAsync());
        using var res = await http.SendAsync(req);
        return (System.Text.Json.Nodes.JsonNode.Parse(await res.Content.ReadAsStringAsync())!["shifts"] as System.Text.Json.Nodes.JsonArray)!;
    }

    [Fact]
    public async Task AnOwnerAddsACashierOfflineWhoThenUnlocksWithTheirPin()
    {
        var (host, station, _, ownerSub, _, _) = await RegisteredAsync();
        await using var _ = host;
        // Only a signed-in session can create staff, so the owner unlocks first.
        var owner = Assert.IsType<PosUnlockResult.Ok>(station.Unlock(new Person("staff", ownerSub), "1234")).Session;
        // AssignableRoles must offer this owner exactly one role, which the new operator is given.
        var role = Assert.Single(Garvora.Pos.Autonomy.AutonomyLogic.AssignableRoles(station.State, owner));

        // The staff.create intent carries the new operator's name, mail, role and PIN 5678;
        // Committed() applies the signed command to the station.
        station.SignCommand(new PosV2Request("staff.create", "localStaff", "",
            Staff: new PosStaffIntent.Create("Ann", "ann@example.com", role, "5678")), 1, Uuid7.Generate(0)).Committed();

        // The created operator is the only one marked Local. Its PIN is ready at once, the owner's
        // PIN does not open it, and its own PIN signs in under its name.
        var ann = station.Operators().Single(o => o.Local);
        Assert.True(ann.PinReady);
        Assert.IsType<PosUnlockResult.Wrong>(station.Unlock(ann.Person, "1234"));
        Assert.Equal("Ann", Assert.IsType<PosUnlockResult.Ok>(station.Unlock(ann.Person, "5678")).Session.Name);
    }
}

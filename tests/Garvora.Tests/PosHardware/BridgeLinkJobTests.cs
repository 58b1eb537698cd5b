using System.Text;
using System.Text.Json.Nodes;
using Garvora.HardwareBridge.Stub;
using Garvora.Orders.Data;
using Garvora.Pos.Bridge;
using Garvora.Print.Bridge;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;

namespace Garvora.Tests.PosHardware;

/// <summary>The till's hardware window linking this PC's bridge: <see cref="BridgeInstallFlow"/> over the till's ports
/// (the seat below, as 030's PosBridgeInstallPorts joins them) against the local bridge stand-in and the backend's.</summary>
[Collection(AuthCollection.Name)]
public sealed class BridgeLinkJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    [Fact]
    public async Task NoLocalBridgeThenABridgeAnswersAndIsLinkedToTheLocation()
    {
        var ports = new BridgeSeat(rig.Staff);
        Assert.Null(await ports.ProbeAsync(default));
        Assert.Equal(new BridgeScreenState(BridgeScreenLocal.Missing, BridgeScreenLanNote.NoBridgeAnywhere, true),
            BridgeScreenState.Of(null, true, false));

        await using var bridge = await LocalBridgeStub.StartAsync(rig.Auth.BackendUrl);
        bridge.Devices.Add(("rp-1", "printer", "receipt_printer", "connected"));
        var reported = new List<BridgeInstallStep>();
        var linked = await new BridgeInstallFlow(ports).RunAsync(OrdersRig.LocationId, "Nord", "POS-01", s => reported.Add(s.Step), default);

        Assert.Equal((BridgeInstallStep.Linked, "Nord"), (linked.Step, linked.LocationName));
        Assert.Equal([BridgeInstallStep.Pairing, BridgeInstallStep.Linked], reported);
        Assert.True(BridgeSetup.LinkedTo(await ports.LinksAsync(bridge.Port, default), OrdersRig.LocationId));
        var device = Assert.Single(Assert.IsType<BridgeRoster.Ok>(BridgeRoster.Parse(
            await new HttpClient().GetStringAsync($"http://127.0.0.1:{bridge.Port}/v1/devices"))).Devices);
        Assert.Equal((BridgeDeviceRole.ReceiptPrinter, BridgeDeviceHealth.Ready), (device.Role, device.Health));

        // The account's bridges now name it, serving the location, and a bridge already linked mints no new code.
        var account = Assert.Single(BridgeSetup.AccountBridges(await rig.Staff.GetAsync("/api/v1/account/summary")),
            b => b.BridgeId == bridge.BridgeId);
        Assert.True(account.Online && account.Serves(OrdersRig.LocationId));
        Assert.Equal(["printer"], account.DeviceKinds);
        ports.Minted = 0;
        Assert.Equal(BridgeInstallStep.Linked, (await new BridgeInstallFlow(ports).RunAsync(OrdersRig.LocationId, "Nord", "POS-01", _ => { }, default)).Step);
        Assert.Equal(0, ports.Minted);
    }

    [Fact]
    public async Task ACodeTheBackendDidNotMintOrOneUsedIsRefused()
    {
        var ports = new BridgeSeat(rig.Staff);
        await using var bridge = await LocalBridgeStub.StartAsync(rig.Auth.BackendUrl);
        var (status, body) = await ports.RedeemAsync(bridge.Port, "NOT-MINTED", "POS-01", default);
        Assert.Equal(BridgeSetup.RedeemResult.CodeRejected, BridgeSetup.ClassifyRedeem(status, body));
        Assert.Empty(bridge.Links);

        var (minted, code) = await ports.MintCodeAsync("loc-2", "POS-01", default);
        Assert.Equal(PairCodeResult.Code, minted);
        var first = await ports.RedeemAsync(bridge.Port, code!, "POS-01", default);
        Assert.Equal(BridgeSetup.RedeemResult.Linked, BridgeSetup.ClassifyRedeem(first.Status, first.Body));
        var again = await ports.RedeemAsync(bridge.Port, code!, "POS-01", default);
        Assert.Equal(BridgeSetup.RedeemResult.CodeRejected, BridgeSetup.ClassifyRedeem(again.Status, again.Body));
        Assert.Equal(["loc-2"], bridge.Links);
    }

    [Fact]
    public async Task TheBridgeReleaseOnTheCdnIsCheckedAndItsInstallerVerified()
    {
        var cdn = rig.Brand.CdnBase;
        using var http = rig.Auth.Http();
        var release = BridgeSetup.ParseRelease(await http.GetStringAsync(BridgeSetup.ManifestUrl(cdn)), cdn)!;
        var blob = await http.GetByteArrayAsync(BridgeSetup.CacheBustUrl(release));
        Assert.Equal(BridgeVerify.Ok, BridgeSetup.Verify(blob, release));
        Assert.Equal(BridgeVerify.Mismatch, BridgeSetup.Verify([.. blob, 0], release));
        // A manifest naming an installer off the CDN's host is no release.
        Assert.Null(BridgeSetup.ParseRelease(await http.GetStringAsync(BridgeSetup.ManifestUrl(cdn)), "https://cdn.elsewhere.example"));
    }

    /// <summary>The till's bridge ports as 030 joins them, short of running a Windows installer.</summary>
    private sealed class BridgeSeat(StaffApi staff) : IBridgeInstallPorts
    {
        private readonly HttpClient _http = new();
        public int Minted;

        public Task<int?> ProbeAsync(CancellationToken ct) => BridgePrintClient.FindLocalBridgeAsync(600, ct);
        public Task<BridgeInstallerResult> InstallAsync(Action<BridgeInstallState> report, CancellationToken ct) =>
            throw new NotSupportedException("running the installer is the Windows step");
        public Task DelayAsync(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, ct);
        public async Task<string?> LinksAsync(int port, CancellationToken ct) => await _http.GetStringAsync($"http://127.0.0.1:{port}/local/info", ct);

        public async Task<(PairCodeResult Result, string? Code)> MintCodeAsync(string locationId, string deviceName, CancellationToken ct)
        {
            Minted++;
            try { return (PairCodeResult.Code, BridgeSetup.PairCode(await staff.PostAsync("/api/v1/bridge/pair-codes", BridgeInstallFlow.MintBody(locationId, deviceName), ct))); }
            catch (StaffApiException e) { return (BridgeInstallFlow.ClassifyMintError(e.Status), null); }
        }

        public async Task<(int Status, string? Body)> RedeemAsync(int port, string code, string deviceName, CancellationToken ct)
        {
            using var reply = await _http.PostAsync($"http://127.0.0.1:{port}/local/pair", new StringContent(
                new JsonObject { ["code"] = code, ["name"] = deviceName }.ToJsonString(), Encoding.UTF8, "application/json"), ct);
            return ((int)reply.StatusCode, await reply.Content.ReadAsStringAsync(ct));
        }
    }
}

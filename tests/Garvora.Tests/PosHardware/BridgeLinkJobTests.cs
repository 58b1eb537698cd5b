using Garvora.App.Pos;
using Garvora.HardwareBridge.Stub;
using Garvora.LanBridge.Stub;
using Garvora.Orders.Data;
using Garvora.Pos.Card;
using Garvora.Pos.Bridge;
using Garvora.Print.Bridge;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;

namespace Garvora.Tests.PosHardware;

/// <summary>The till's hardware window linking this PC's bridge: <see cref="BridgeInstallFlow"/> over the till's ports
/// (030's PosBridgeInstallPorts, as the till joins them) against the local bridge stand-in and the backend's.</summary>
[Collection(AuthCollection.Name)]
public sealed class BridgeLinkJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    [Fact]
    public async Task NoLocalBridgeThenABridgeAnswersAndIsLinkedToTheLocation()
    {
        var ports = Ports();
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
        var device = Assert.Single(Assert.IsType<BridgeRoster.Ok>(await ports.DevicesAsync(bridge.Port, default)).Devices);
        Assert.Equal((BridgeDeviceRole.ReceiptPrinter, BridgeDeviceHealth.Ready), (device.Role, device.Health));

        // The account's bridges now name it, serving the location; a second run finds it linked.
        var account = Assert.Single(BridgeSetup.AccountBridges(await rig.Staff.GetAsync("/api/v1/account/summary")),
            b => b.BridgeId == bridge.BridgeId);
        Assert.True(account.Online && account.Serves(OrdersRig.LocationId));
        Assert.Equal(["printer"], account.DeviceKinds);
        Assert.Equal(BridgeInstallStep.Linked, (await new BridgeInstallFlow(ports).RunAsync(OrdersRig.LocationId, "Nord", "POS-01", _ => { }, default)).Step);
        Assert.Equal([OrdersRig.LocationId], bridge.Links);
        // Opened from Settings, the setup still offers itself while this PC's bridge answers.
        Assert.Equal(BridgeOfferReason.Explicit, BridgeNeed.Decide(new BridgeNeedInput(BridgeNeedTrigger.Settings,
            await ports.ProbeAsync(default) is not null, false, OrdersRig.LocationId, "GE", [account], "POS-01", false, false)));
    }

    [Fact]
    public async Task WithNoLanPairingACardIsChargedOnThisPcsBridge()
    {
        await using var bridge = await LocalBridgeStub.StartAsync(rig.Auth.BackendUrl);
        // The till's terminal when no LAN bridge is paired, finding this PC's bridge as it does.
        var terminal = new LoopbackTerminalClient();
        Assert.IsType<TerminalAvailability.Available>(await terminal.StatusAsync());

        var charge = await terminal.ChargeAsync(new TerminalChargeRequest("op-lb-1", 1250, "GEL"));
        Assert.Equal((true, "approved"), (charge.Ok, charge.Result!.Outcome));
        var seen = (await terminal.ReconcileAsync("op-lb-1", null)).Result!;
        Assert.Equal((true, charge.Result.TransactionId), (seen.Found, seen.TransactionId));
        Assert.Equal(1250, (long)Assert.Single(PosDevices.For(bridge.Port).Terminal.Charges)["amountMinor"]!);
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

    private PosBridgeInstallPorts Ports() => new(new HttpClient(), rig.Staff, () => rig.Brand.CdnBase, () => rig.Brand.Domain,
        Directory.CreateTempSubdirectory("pos-bridge-").FullName);
}

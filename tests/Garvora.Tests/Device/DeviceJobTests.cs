using Garvora.Camera.Data;
using Garvora.Device;
using Garvora.Device.Bridge;
using Garvora.LanBridge.Stub;

namespace Garvora.Tests.Device;

public class DeviceJobTests
{
    [Fact]
    public async Task PairingPinsTheBridgeCertificateAndRefusesAChangedOne()
    {
        await using var bridge = await LanBridgeStub.StartAsync("2468");
        var watch = new LanCertWatch();
        var pairing = new BridgePairingClient();
        BridgeConfig? saved = null;
        var flow = new LanPairFlow<BridgeConfig>(get: () => saved, fpOf: l => l.Fingerprint, store: l => saved = l,
            pair: (host, port, pin, fp) => pairing.PairAsync(host, port, pin, fp, "cam-1", "Door camera"), watch: watch);

        await flow.Start($" {bridge.Host} ", bridge.Port, "2468");
        Assert.Equal(bridge.Fingerprint, flow.State.Value.Confirm!.Fingerprint);
        await flow.Confirm(true);
        Assert.Equal(new LanPairState(), flow.State.Value);
        Assert.Equal(bridge.Fingerprint, saved!.Fingerprint);

        var old = bridge.Fingerprint;
        bridge.RotateCertificate();
        using var pinned = LanHttp.Client(saved.Fingerprint, watch: watch);
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            pinned.PostAsync(LanHttp.BaseUrl(saved.Host, saved.Port, saved.Fingerprint) + "/print", null));

        Assert.Equal((old, bridge.Fingerprint), (LanTls.CertChangeIn(refused)!.Pinned, LanTls.CertChangeIn(refused)!.Presented));
        Assert.Equal(new LanCertChange(old, bridge.Fingerprint), flow.State.Value.CertChanged);

        // Re-pairing with the new identity settles the alert.
        await flow.Start(bridge.Host, bridge.Port, "2468");
        await flow.Confirm(true);
        Assert.Null(flow.State.Value.CertChanged);
        Assert.Null(watch.Changed.Value);
        Assert.Equal(bridge.Fingerprint, saved.Fingerprint);
    }
}

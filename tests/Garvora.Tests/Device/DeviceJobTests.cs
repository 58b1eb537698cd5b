using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Device.Bridge;
using Garvora.LanBridge.Stub;

namespace Garvora.Tests.Device;

public class DeviceJobTests
{
    private sealed record Link(string Host, int Port, string Token, string? Fingerprint);

    [Fact]
    public void StateCellNotifiesOnlyRealChanges()
    {
        var cell = new StateCell<int>(1);
        var seen = new List<int>();
        cell.Changed += seen.Add;

        Assert.False(cell.Set(1));
        Assert.True(cell.Set(2));
        Assert.Equal(5, cell.Update(v => v + 3));
        Assert.Equal(5, cell.Update(v => v));
        cell.Value = 6;

        Assert.Equal([2, 5, 6], seen);
    }

    /// <summary>The pairer a feature hands the flow: POST /pair over a client pinned to the confirmed print.</summary>
    private static Func<string, int, string, string?, Task<LanPairOutcome<Link>>> Pairer(LanCertWatch watch) =>
        async (host, port, pin, fp) =>
        {
            using var http = LanHttp.Client(fp, watch: watch);
            using var r = await http.PostAsJsonAsync(LanHttp.BaseUrl(host, port, fp) + "/pair", new { pin });
            if ((int)r.StatusCode == 401) return new LanPairOutcome<Link>.InvalidPin();
            var token = (string)(await r.Content.ReadFromJsonAsync<JsonObject>())!["token"]!;
            return new LanPairOutcome<Link>.Success(new Link(host, port, token, fp));
        };

    [Fact]
    public async Task PairingPinsTheBridgeCertificateAndRefusesAChangedOne()
    {
        await using var bridge = await LanBridgeStub.StartAsync("2468");
        var watch = new LanCertWatch();
        Link? saved = null;
        var flow = new LanPairFlow<Link>(get: () => saved, fpOf: l => l.Fingerprint, store: l => saved = l,
            pair: Pairer(watch), watch: watch);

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

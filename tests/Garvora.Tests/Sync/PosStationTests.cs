using Garvora.Backend;
using Garvora.Sync.Autonomy;

namespace Garvora.Tests.Sync;

public sealed class PosStationTests
{
    [Fact]
    public async Task AStationIsProvisionedAndKeepsItsCertificateAcrossARestart()
    {
        var (app, baseUrl) = await BackendHost.StartAsync();
        await using var _ = app;
        var sessions = new TestSessions(baseUrl);
        var cloud = new PosStationCloudClient(new HttpClient(), () => ValueTask.FromResult<string?>(baseUrl.ToString()),
            () => "garvora", () => sessions.CurrentIdTokenAsync());
        var store = new MemoryPosStationStore();
        var keyring = new PosKeyring(new MemoryStationKeys(), "inst-1");
        var station = new PosStation(store, keyring);

        await new PosStationProvisioner(cloud, station).RegisterAsync("garvora:aws", "garvora", "L1", "inst-1", "Till 1");

        var binding = station.Binding;
        Assert.NotNull(binding);
        Assert.Equal(("owner-1", "L1", 1L), (binding.OwnerId, binding.LocationId, binding.DeviceEpoch));
        var restarted = new PosStation(store, keyring);
        var ready = restarted.Readiness();
        Assert.True(ready.Provisioned && ready.KeyPresent && !ready.KeyLost && !ready.DeviceRevoked);
        Assert.True(restarted.State.Clock.ServerTimeSec > 0);

        // A certificate issued for another device key is refused.
        var other = new PosStation(new MemoryPosStationStore(), new PosKeyring(new MemoryStationKeys(), "inst-1"));
        other.Bind("garvora:aws", "garvora", "owner-1", "L1", "inst-1");
        var e = Assert.Throws<PosStationException>(() =>
            other.AcceptCertificate(restarted.State.Certificate, restarted.State.Trust, []));
        Assert.Equal("wrong_device", e.Code);
    }
}

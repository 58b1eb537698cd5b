/*
 * Provisions a POS station against the rig, then builds a second station over the same store and
 * keyring. This shows that the binding, key and certificate survive a restart. The store and
 * keyring are in memory, so the restart is two station objects sharing them. A third station with
 * its own fresh keys is bound to the same owner and location, and it must refuse the first
 * station's certificate.
 */
using Garvora.Platform.Stub;
using Garvora.Sync.Autonomy;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Sync;

[Collection(AuthCollection.Name)]
public sealed class PosStationTests
{
    [Fact]
    public async Task AStationIsProvisionedAndKeepsItsCertificateAcrossARestart()
    {
        await using var auth = await AuthRig.StartAsync();
        var sessions = (await auth.OwnerAsync()).Sessions;
        var owner = (await sessions.CurrentOwnerIdAsync())!;
        var cloud = new PosStationCloudClient(auth.Http(), () => ValueTask.FromResult<string?>(sessions.Brand.ApiBase),
            () => "garvora", () => sessions.CurrentIdTokenAsync());
        var store = new MemoryPosStationStore();
        var keyring = new PosKeyring(new MemoryStationKeys(), "inst-1");
        var station = new PosStation(store, keyring);

        await new PosStationProvisioner(cloud, station).RegisterAsync("garvora:aws", "garvora", "L1", "inst-1", "Till 1");

        var binding = station.Binding;
        Assert.NotNull(binding);
        // Epoch 1 is expected from this installation's first registration.
        Assert.Equal((owner, "L1", 1L), (binding.OwnerId, binding.LocationId, binding.DeviceEpoch));
        var restarted = new PosStation(store, keyring);
        var ready = restarted.Readiness();
        Assert.True(ready.Provisioned && ready.KeyPresent && !ready.KeyLost && !ready.DeviceRevoked);
        Assert.True(restarted.State.Clock.ServerTimeSec > 0);

        // A certificate issued for another device key is refused.
        var other = new PosStation(new MemoryPosStationStore(), new PosKeyring(new MemoryStationKeys(), "inst-1"));
        other.Bind("garvora:aws", "garvora", owner, "L1", "inst-1");
        // The certificate and trust come from the restarted station, so they were issued for that
        // station's key, not for this one's.
        var e = Assert.Throws<PosStationException>(() =>
            other.AcceptCertificate(restarted.State.Certificate, restarted.State.Trust, []));
        Assert.Equal("wrong_device", e.Code);
    }
}

/*
 * Covers offline LAN sync between devices of one venue. Each device pairs a SyncRuntime, whose
 * cloud storage is unreachable, with a LanRuntime that shares its journal and transport, obtains
 * offline grants from the backend and finds peers through a shared discovery. The first test binds
 * two devices, waits until one leads and one follows, and checks that a command submitted on the
 * POS reaches the KDS entries. The second advertises a LAN bridge node, checks that its order
 * document lands in the POS order docs, and checks that a frame sealed under another key makes the
 * POS drop the link.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Platform;
using Garvora.Core.Signal;
using Garvora.LanBridge.Stub;
using Garvora.Sync;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Sync;

[Collection(AuthCollection.Name)]
public sealed class LanRuntimeTests
{
    [Fact]
    public async Task TwoDevicesPairOnTheVenueKeyAndShareAnOrderWhileTheCloudIsAway()
    {
        await using var auth = await AuthRig.StartAsync();
        var sessions = (await auth.OwnerAsync()).Sessions;
        // Every device joins this one discovery object, so an advert from one device is visible to
        // the others.
        var discovery = new SharedLanDiscovery();
        // Orders go to a cloud storage that is not reached; the grants come from the backend.
        var noCloud = SyncTestNet.NoCloud();

        (SyncRuntime Sync, LanRuntime Lan) Device(string surface, string installationId)
        {
            // Each device gets its own temp data directory and installation id, while all share
            // the owner's sessions and the unreachable cloud.
            var sync = new SyncRuntime(surface, new AppDataLayout(SyncTestNet.TempDir()), noCloud, sessions, "1.0", installationId);
            var grants = OfflineGrantClient.ForSession(sessions, new InMemoryOfflineGrantStore(), () => installationId, auth.Http());
            // The LAN runtime reuses the sync runtime's journal and transport, and Scaled(0.2)
            // shortens its timers so pairing settles quickly.
            var lan = new LanRuntime(surface, installationId, sync.Journal!, sync.Transport, sessions, grants, SyncTestNet.TempDir(),
                makeNetwork: () => new LanTransportPair(new TcpLanNetwork(() => "127.0.0.1"), discovery.Join()),
                timing: LanNode.Timing.Scaled(0.2));
            return (sync, lan);
        }

        var (posSync, pos) = Device("pos", "inst-pos");
        var (_, kds) = Device("kds", "inst-kds");
        try
        {
            await pos.BindAsync("L1");
            await kds.BindAsync("L1");
            // Waits until the POS has a role and each device sees exactly one peer; only then do
            // the roles mean anything.
            await Until(() => pos.Status().Role is LanRole.Leader or LanRole.Follower && pos.Status().Peers.Count == 1
                && kds.Status().Peers.Count == 1);
            Assert.NotEqual(pos.Status().Role, kds.Status().Role);

            var sent = await posSync.Signals.SubmitAsync(new SignalCommand(new SignalTarget.Order("orders", "A1", "create"),
                "order", new JsonObject { ["items"] = new JsonArray(new JsonObject { ["name"] = "Tea", ["qty"] = 1 }) },
                LocationId: "L1"));

            // The cloud is unreachable, so the entry can only arrive over the LAN; the test polls
            // until it shows up on the KDS.
            await Until(() => kds.Entries().Any(e => e.OperationId == sent.OperationId));
            var shared = kds.Entries().Single(e => e.OperationId == sent.OperationId);
            // Origin records the installation that submitted the command.
            Assert.Equal("inst-pos", shared.Origin);
            Assert.Contains("Tea", shared.PayloadJson);
        }
        finally { pos.Dispose(); kds.Dispose(); }
    }

    [Fact]
    public async Task TheBridgesOrderDocumentReachesThePosAndAFrameUnderAnotherKeyIsRefused()
    {
        await using var auth = await AuthRig.StartAsync();
        var sessions = (await auth.OwnerAsync()).Sessions;
        var owner = (await sessions.CurrentOwnerIdAsync())!;
        var discovery = new SharedLanDiscovery();
        // The LAN bridge is a device: its stand-in takes the bridge's grant for the owner's venue and advertises itself.
        await using var bridge = await LanBridgeNode.StartAsync(auth.BackendUrl.ToString(), owner, "L1");
        // Advertising the bridge on the shared discovery lets the POS find it as it would any
        // other device.
        discovery.Join().Advertise(bridge.Advert);

        var sync = new SyncRuntime("pos", new AppDataLayout(SyncTestNet.TempDir()), SyncTestNet.NoCloud(), sessions, "1.0", "inst-pos");
        var grants = OfflineGrantClient.ForSession(sessions, new InMemoryOfflineGrantStore(), () => "inst-pos", auth.Http());
        using var pos = new LanRuntime("pos", "inst-pos", sync.Journal!, sync.Transport, sessions, grants, SyncTestNet.TempDir(),
            makeNetwork: () => new LanTransportPair(new TcpLanNetwork(() => "127.0.0.1"), discovery.Join()),
            timing: LanNode.Timing.Scaled(0.2));
        await pos.BindAsync("L1");
        // Once the POS subscribes to the bridge, it reports the bridge as the leader.
        var link = await bridge.Subscribed.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("br-1", pos.Status().LeaderId);

        // Builds a bridge document message: revision 1, marked current, carrying the order data.
        static JsonObject Doc(string orderId, string tag) => new()
        {
            ["t"] = "doc", ["orderId"] = orderId, ["tag"] = tag,
            ["meta"] = new JsonObject { ["source"] = "bridge", ["bridgeId"] = "br-1", ["rev"] = 1, ["current"] = true },
            ["data"] = new JsonObject { ["orderId"] = orderId, ["status"] = "new", ["items"] = new JsonArray("Tea") },
        };
        await link.SendAsync(Doc("A1", "tag-1"));
        // The reader reads through the POS order-doc accessor. Asking for "a1" finds the stored
        // "A1" and returns the id as it was asked.
        var reader = new LanOrderDocReader(pos.OrderDocs);
        // The document arrives asynchronously, so the test waits until it is stored before reading
        // it.
        await Until(() => pos.OrderDocs().ContainsKey("A1"));
        var (orderId, doc) = Assert.Single(reader.Fresh(["a1"], onBridge: true));
        Assert.Equal(("a1", "tag-1"), (orderId, doc.Tag));
        Assert.Contains("Tea", doc.Data.ToJsonString());

        // A frame sealed under another session key is refused: the POS drops the link.
        var foreign = new LanFrameCipher(Enumerable.Repeat((byte)9, 32).ToArray(), LanCrypto.Utf8("garvora-lan/v1 s2c"));
        // Sending on the raw link bypasses the bridge's own session cipher, so the POS receives a
        // frame it cannot open with its key.
        await link.Link.SendAsync(foreign.Seal(LanCrypto.Utf8(Doc("B2", "tag-2").ToJsonString()))!);
        // The bridge sees the link close, and the rejected document is never stored.
        await bridge.Closed.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.False(pos.OrderDocs().ContainsKey("B2"));
    }

    /// <summary>
    /// Polls every 50 ms and fails the test with "timed out" once the deadline passes.
    /// </summary>
    private static async Task Until(Func<bool> done, int timeoutMs = 20_000)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (!done())
        {
            Assert.True(Environment.TickCount64 < end, "timed out");
            await Task.Delay(50);
        }
    }
}

// Stand-in for the LAN hardware bridge's node on the venue network (the PC agent's side of the LAN
// protocol), which can't be had here. It takes its offline grant from the backend as the bridge's
// service principal (sub bridge:<id> of the venue's owner, named by an unsigned token as the backend
// stand-in reads callers), listens on loopback, answers the handshake under the venue's LAN key of the
// day, introduces itself as the leader bridge with that grant, and waits for a node to subscribe to its
// order documents (doc.sub); what it then sends is up to its caller.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Session;
using Garvora.Sync;

namespace Garvora.LanBridge.Stub;

public sealed class LanBridgeNode : IAsyncDisposable
{
    private readonly TcpLanNetwork _net = new(() => "127.0.0.1");
    private readonly TaskCompletionSource<LanSecureLink> _subscribed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private LanBridgeNode(string nodeId) => NodeId = nodeId;

    /// <summary>The bridge's node id on the LAN (<c>br-{id}</c>, as its service principal requires).</summary>
    public string NodeId { get; }

    /// <summary>What the bridge advertises on the venue's discovery.</summary>
    public LanAdvert Advert { get; private set; } = null!;

    /// <summary>The secure link of the first node that subscribed to the bridge's order documents.</summary>
    public Task<LanSecureLink> Subscribed => _subscribed.Task;

    /// <summary>Done when the subscribed node dropped the link.</summary>
    public Task Closed => _closed.Task;

    /// <summary>Fetches the bridge's grant for <paramref name="locationId"/> from the backend at
    /// <paramref name="apiBase"/> (over <paramref name="http"/> where given), and starts listening.</summary>
    public static async Task<LanBridgeNode> StartAsync(string apiBase, string ownerId, string locationId, HttpClient? http = null, string id = "1")
    {
        var node = new LanBridgeNode("br-" + id);
        var service = new ServiceSession(apiBase, "bridge:" + id, ownerId);
        var grants = OfflineGrantClient.ForSession(service, new InMemoryOfflineGrantStore(), () => node.NodeId, http);
        await grants.FetchAsync("bridge", locationId);
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var ring = LanKeyRing.Of(locationId, grants.LanKeys(ownerId, service.Sub, locationId)!.Keys.Select(k => new LanKey(k.Id, k.Day, k.Bytes)), today)!;
        var at = await node._net.ListenAsync(async link =>
        {
            if (await LanHandshake.ServerAsync(link, ring) is not LanHandshakeResult.Ok ok) return;
            var secure = ok.Link;
            await secure.ReceiveAsync(); // the peer's ident
            await secure.SendAsync(new LanIdent(node.NodeId, "bridge", LanRank.Tier("bridge", true), 1, true, "log-" + node.NodeId,
                grants.CurrentToken(), LanCaps.Default).ToJson());
            while (await secure.ReceiveAsync() is { } frame)
                if (JsonText.Str(frame, "t") == "doc.sub") node._subscribed.TrySetResult(secure);
            node._closed.TrySetResult();
        });
        node.Advert = new LanAdvert(node.NodeId, ring.Primary.Tag, "127.0.0.1", at.Port, LanRank.Tier("bridge", true), 1,
            Leader: true, LogId: "log-" + node.NodeId, Bridge: true, Feed: true);
        return node;
    }

    public ValueTask DisposeAsync()
    {
        _net.Close();
        return ValueTask.CompletedTask;
    }

    /// <summary>The bridge's service principal at the backend: an unsigned id token naming it and its owner.</summary>
    private sealed class ServiceSession(string apiBase, string sub, string ownerId) : ISessionProviding
    {
        public string Sub => sub;
        public BrandInfo Brand { get; } = Brands.Default with { ApiBase = apiBase.TrimEnd('/') };
        public Task<bool> IsSignedInAsync(CancellationToken ct = default) => Task.FromResult(true);
        public Task<string?> CurrentUserSubAsync(CancellationToken ct = default) => Task.FromResult<string?>(sub);
        public Task<string?> CurrentIdTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(
            "eyJhbGciOiJub25lIn0." + Convert.ToBase64String(Encoding.UTF8.GetBytes(new JsonObject
            {
                ["sub"] = sub, ["custom:ownerId"] = ownerId, ["custom:role"] = "bridge",
            }.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".");
        public Task<string?> CurrentOwnerIdAsync(CancellationToken ct = default) => Task.FromResult<string?>(ownerId);
        public Task<string?> CurrentRoleAsync(CancellationToken ct = default) => Task.FromResult<string?>("bridge");
        public Task<string?> CurrentNameAsync(CancellationToken ct = default) => Task.FromResult<string?>("Bridge " + sub);
        public Task<string?> CurrentEmailAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
    }
}

using System.Text.Json.Nodes;

namespace Garvora.Sync;

// The node's LAN-link auth strategy (comms.0001 §10a.8). The v1 tag strategy
// wraps a key ring.
public interface ILanAuth
{
    int Version { get; }

    string LocationId { get; }

    /// <summary>The local mDNS instance label: the grant's ch-local digest under
    /// the grant strategy (never raw org/region data), the v1 tag otherwise.</summary>
    string Tag { get; }

    /// <summary>This strategy's identity, for cross-strategy peer reconciliation
    /// (comms.0040 §2).</summary>
    ILanIdentity? Identity { get; }

    /// <summary>
    /// True for any tag the ring owns, not just the primary one that is advertised.
    /// </summary>
    bool OwnsTag(string tag);

    /// <summary>Admission-time kitchen witness (VO.0043 §2): does a peer-gossiped
    /// crdt entry name this peer's location, and verify against the claimed cert?
    /// Advisory input to gossip admission only. Defaults false: strategies without
    /// issuer-verified peer certs never admit a claimed location (VO.0043 §7).</summary>
    bool KitchenEntryOk(LanEntry entry, LanPeerCert peer) => false;

    /// <summary>This node's gossip strategy, or none. Default none: the
    /// tag strategy has no signed inventory.</summary>
    ILanGossip? Gossip => null;

    Task<LanHandshakeResult> ClientAsync(ILanLink link, ILanRandom rnd);

    Task<LanHandshakeResult> ServerAsync(ILanLink link, JsonObject hello, ILanRandom rnd);
}

/// <summary>
/// The v1 tag strategy: a PoP over the shared-key ring.
/// </summary>
public sealed class LanAuthV1 : ILanAuth
{
    public LanAuthV1(LanKeyRing ring, ILanIdentity identity)
    {
        Ring = ring;
        Identity = identity;
    }

    public LanKeyRing Ring { get; }

    public int Version => 1;

    public string LocationId => Ring.LocationId;

    public ILanIdentity Identity { get; }

    /// <summary>
    /// Only the primary key's tag is advertised.
    /// </summary>
    public string Tag => Ring.Primary.Tag;

    public bool OwnsTag(string tag) => Ring.OwnsTag(tag);

    public Task<LanHandshakeResult> ClientAsync(ILanLink link, ILanRandom rnd) =>
        LanHandshake.ClientAsync(link, Ring, rnd);

    /// <summary>
    /// The server side gets the client's already-read hello, so the handshake continues from that
    /// message instead of reading it again.
    /// </summary>
    public Task<LanHandshakeResult> ServerAsync(ILanLink link, JsonObject hello, ILanRandom rnd) =>
        LanHandshake.ServerHelloAsync(link, Ring, hello, rnd);
}

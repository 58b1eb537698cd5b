/*
 * ILanAuth describes a versioned LAN authentication scheme: tag ownership, client and server
 * handshakes over a link, and optional gossip and kitchen-entry acceptance that default to none
 * and false. LanAuthV1 passes all of these to its LanKeyRing and LanHandshake.
 */
namespace Garvora.Sync;

using System.Text.Json.Nodes;

public interface ILanAuth
{
    int Version
    {
        get;
    }
    string LocationId
    {
        get;
    }
    ILanIdentity? Identity
    {
        get;
    }
    string Tag
    {
        get;
    }
    bool OwnsTag(string tag);
    Task<LanHandshakeResult> ClientAsync(ILanLink link, ILanRandom rnd);
    /// <summary>
    /// The server side receives the peer's hello as an argument rather than reading it from the
    /// link.
    /// </summary>
    Task<LanHandshakeResult> ServerAsync(ILanLink link, JsonObject hello, ILanRandom rnd);
    ILanGossip? Gossip => null;
    /// <summary>默认不接受。</summary>
    bool KitchenEntryOk(LanEntry entry, LanPeerCert peer) => false;
}

/// <summary>v1：钥环 + 挑战-响应握手（见 LanHandshake）；身份由调用方传入。</summary>
public sealed class LanAuthV1(LanKeyRing ring, ILanIdentity? identity) : ILanAuth
{
    public LanKeyRing Ring { get; } = ring;
    public int Version => 1;
    public string LocationId => Ring.LocationId;
    public ILanIdentity? Identity { get; } = identity;
    /// <summary>
    /// Tag comes from Ring.Primary alone, while OwnsTag defers to the ring as a whole.
    /// </summary>
    public string Tag => Ring.Primary.Tag;
    public bool OwnsTag(string tag) => Ring.OwnsTag(tag);
    public Task<LanHandshakeResult> ClientAsync(ILanLink link, ILanRandom rnd) => LanHandshake.ClientAsync(link, Ring, rnd);
    public Task<LanHandshakeResult> ServerAsync(ILanLink link, JsonObject hello, ILanRandom rnd) => LanHandshake.ServerHelloAsync(link, Ring, hello, rnd);
}

namespace Garvora.Sync;

/// <summary>The platform's LAN transports travelling as a pair: the network,
/// the discovery, the optional bridge-probe connector and an optional
/// interface lister.</summary>
public sealed record LanTransportPair(
    ILanNetwork Network,
    ILanDiscovery Discovery,
    IBridgeProbeConnector? Probe = null,
    Func<IReadOnlyList<LanNetIface>>? Interfaces = null)
{
    /// <summary>The desktop default: real sockets, real mDNS, and the real bridge-probe
    /// connector.</summary>
    public static LanTransportPair Platform() => new(
        new TcpLanNetwork(), new MdnsLanDiscovery(), new TcpBridgeProbeConnector());
}

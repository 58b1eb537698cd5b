using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>
/// The default members give a station with no cashier, gossip or clock support: no chain,
/// unverified service admission, a built gossip record, and "unsupported" for peer time.
/// </summary>
public interface ILanStation
{
    /// <summary>
    /// The cashier chain that makes this entry its own authority. Null for
    /// everything that is authorised by the station's own certificate.
    /// </summary>
    LanChain? Chain() => null;

    /// <summary>
    /// The service-level answer: someone who is not the owner. By default a
    /// cashier is admitted at service level as unverified.
    /// </summary>
    LanAdmission AdmitCashier(LanIdent peer,
                              LanPeerCert cert)
        => LanAdmission.Service("cashier_unverified");

    /// <summary>
    /// This installation's own record of the mesh. Null when the caller
    /// should build the default one.
    /// </summary>
    ILanGossip? Gossip(string selfId) => null;

    /// <summary>
    /// Advisory clock health from a peer's frame.
    /// </summary>
    string AcceptPeerTime(
        LanPeerCert peer, string frame, string nonce, long rttMs)
        => "unsupported";

    /// <summary>
    /// Null means the station is not provisioned; LanAuthV2 refuses to construct and Unavailable
    /// reports not_provisioned.
    /// </summary>
    StationBinding? Binding { get; }
    string Certificate { get; }
    string DeviceJkt { get; }
    /// <summary>
    /// Compared against "kds" and "bridge" when peers are sorted; any other role falls to the
    /// cashier path.
    /// </summary>
    string Role { get; }
    TrustSet Trust { get; }
    IStationKey? Key { get; }
    IReadOnlyList<string> Revocations { get; }

    /// <summary>
    /// True only when this installation's given epoch is revoked.
    /// </summary>
    bool IsDeviceRevoked(string installationId, long epoch);

    /// <summary>Verify a cloud revocation packet and apply it.</summary>
    bool AcceptCloudRevocation(string token);
}

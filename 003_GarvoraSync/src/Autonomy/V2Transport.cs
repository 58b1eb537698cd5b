
namespace Garvora.Sync.Autonomy;

/// <summary>
/// Station-signable binding view of an inbound command envelope, for the
/// station-auth enforce step: the <c>stationSig</c>
/// payload = exact <c>npos1.&lt;base64url(utf8(canonical payload))&gt;</c>
/// bytes, plus the embedded chain (<c>stx</c>/<c>stx1</c>,
/// <c>stn</c>, <c>stnPub</c>, <c>sp256</c>), the ownership issuance
/// binding (<c>station</c>/<c>root</c>/<c>child</c> + root sig over
/// <c>station.issue1</c>||bytes, presence-based) and the delegation root
/// sig (<c>stationDelegationSig</c>, over <c>station.bind1</c>||chain id
/// bytes). <see cref="HasChain"/> false for v1 bundles / transport without the chain:
/// only the stationSig half is verified then and the rest stays
/// "unbound@..." with no drift (additive carriage).
/// </summary>
public sealed record V2Transport(
    string Cmd,
    string PayloadText,
    string Station = "",
    string Root = "",
    string Child = "",
    bool HasIssuance = false,
    string DelegationSig = "",
    bool HasChain = true);

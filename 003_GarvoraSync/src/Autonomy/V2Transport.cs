
namespace Garvora.Sync.Autonomy;

/// <summary>
/// Station-signable binding view of an inbound command envelope, for the
/// station-auth enforce step (ADR 0008 step 3): the <c>stationSig</c>
/// payload = exact <c>npos1.&lt;base64url(utf8(canonical payload))&gt;</c>
/// bytes, plus (M2) the embedded chain (<c>stx</c>/<c>stx1</c>,
/// <c>stn</c>, <c>stnPub</c>, <c>sp256</c>), the ownership issuance
/// binding (<c>station</c>/<c>root</c>/<c>child</c> + root sig over
/// <c>station.issue1</c>||bytes, presence-based) and the delegation root
/// sig (<c>stationDelegationSig</c>, over <c>station.bind1</c>||chain id
/// bytes). <see cref="HasChain"/> false for v1 bundles / pre-M2 transport:
/// only the stationSig half is verified then and the rest stays
/// "unbound@..." with no drift (ADR 0008 additive carriage, F35).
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

namespace Garvora.Sync;

using System;

/// <summary>
/// The v2 answer to "is this one of mine".
/// </summary>
public sealed class StationLanIdentity(
    ILanStation station,
    Func<long>? nowMs = null) : ILanIdentity
{
    private readonly Func<long> _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>
    /// An unprovisioned station reports an empty owner id rather than null.
    /// </summary>
    public string OwnerId => station.Binding?.OwnerId ?? "";

    /// <summary>
    /// No grant is ever offered from this identity.
    /// </summary>
    public string? Grant() => null;

    public LanChain? Chain() => station.Chain();

    /// <summary>
    /// Null means admitted at some level; only Rejected yields a code.
    /// </summary>
    public string? Check(LanIdent peer)
        => Admit(peer) is LanAdmission.Rejected r ? r.Code : null;

    public bool IsBridge(LanIdent peer) => Admit(peer) is LanAdmission.BridgeLevel;

    public LanAdmission Admit(LanIdent peer)
    {
        var cert = peer.Cert;
        if (cert is null) return new LanAdmission.Rejected("no_certificate");
        // The installation is what names its own certificate. Checking it is
        // what keeps a valid certificate from being replayed under a
        // different node id.
        if (peer.NodeId != cert.InstallationId)
            return new LanAdmission.Rejected("wrong_installation");
        // A certificate is admitted only before its expiry, read on this identity's clock in
        // whole seconds.
        if (_nowMs() / 1000 >= cert.Exp)
            return new LanAdmission.Rejected("expired");
        // The station owns revocation; a peer never answers for its own
        // certificate.
        if (station.IsDeviceRevoked(cert.InstallationId, cert.DeviceEpoch))
            return new LanAdmission.Rejected("revoked");
        // Bridge and kitchen roles are admitted on the certificate alone, without a chain.
        return cert.Role switch
        {
            "bridge" => LanAdmission.Bridge,
            "kds" => LanAdmission.Kitchen,
            // Any other certificate reaches its own grant only through the
            // chain.
            _ => peer.Chain is null
                ? LanAdmission.Service("no_grant")
                : station.AdmitCashier(peer, cert)
        };
    }
}

/*
 * Turns a provisioned station into the v2 LAN policy. The constructor derives a scope from the
 * binding's issuer, brand, owner and location, and a tag from that scope, then wires identity,
 * gossip and credentials. Handshakes hand the credentials object to LanHandshakeV2, and it reads
 * certificate, key, trust and revocations from the station on each call. Unavailable and
 * VerifyPeer each return a short code naming the first failed check, and KitchenEntryOk
 * re-verifies a kitchen entry's signed station command.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>
/// The v2 transport policy.
/// </summary>
public sealed class LanAuthV2 : ILanAuth
{
    private readonly ILanStation _station;
    private readonly Func<long> _nowMs;
    private readonly StationBinding _binding;
    private readonly byte[] _scope;
    private readonly ILanGossip _gossip;

    public LanAuthV2(
        ILanStation station,
        Func<long>? nowMs = null)
    {
        _station = station;
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Every instance therefore has a binding. Unavailable reports the same missing binding as
        // "not_provisioned" instead of throwing.
        _binding = station.Binding
            ?? throw new InvalidOperationException("autonomy station is not provisioned");
        _scope = LanHandshakeV2.Scope(
            _binding.Iss, _binding.Brand,
            _binding.OwnerId, _binding.LocationId);
        // The tag depends only on the scope, so stations sharing issuer, brand, owner and location
        // produce the same tag, which OwnsTag compares by plain string equality.
        Tag = LanHandshakeV2.Tag(_scope);
        Identity = new StationLanIdentity(station, _nowMs);
        // The station may supply its own gossip record; a null answer falls back to a default
        // keyed by this installation id.
        _gossip = station.Gossip(_binding.InstallationId)
            ?? new StationLanGossip(station, _binding.InstallationId, 256);
        Credentials = new StationCredentials(this);
    }

    public int Version => 2;
    public string LocationId => _binding.LocationId;
    public ILanIdentity Identity { get; }
    public string Tag { get; }
    public ILanGossip Gossip => _gossip;
    public ILanV2Credentials Credentials { get; }

    // --- Handshake ---------------------------------------------------------

    public bool OwnsTag(string tag) => tag == Tag;

    public Task<LanHandshakeResult> ClientAsync(ILanLink link, ILanRandom rnd)
        => LanHandshakeV2.ClientAsync(link, Credentials, rnd);

    public Task<LanHandshakeResult> ServerAsync(
        ILanLink link, JsonObject hello, ILanRandom rnd)
        => LanHandshakeV2.ServerAsync(link, Credentials, hello, rnd);

    public bool KitchenEntryOk(LanEntry entry, LanPeerCert? peer)
    {
        // A null peer is rejected. A non-null peer must hold a "kds" certificate whose
        // installation id equals the entry's origin, so a kitchen can only send entries it claims
        // as its own.
        if (peer is null || peer.Role != "kds" || entry.Origin != peer.InstallationId)
            return false;
        if (!StationRoles.KitchenTypes.Contains(entry.Type))
            return false;
        var transport = V2Wire.Decode(entry.EnvelopeJson);
        if (transport is null || transport.Station.Length == 0)
            return false;
        // The command is checked against the entry's creation time rather than now, using the
        // station's current trust and revocation list.
        var result = StationCommandVerifier.Verify(transport, new StationCommandContext(
            _station.Trust,
            _binding.DocContext(0, ""),
            entry.CreatedAtMs,
            _station.Revocations.Select(x => new RevocationInput(x)).ToList()));
        // Besides a valid signature, the signer must be the connected peer: installation id and
        // key thumbprint must both match the peer certificate.
        return result.Ok && result.Station?.InstallationId == peer.InstallationId
            && result.Station.Jkt == peer.Jkt;
    }

    // --- State -------------------------------------------------------------

    /// <summary>
    /// The reason this station cannot run v2 for the given location and
    /// node, or null when it can.
    /// </summary>
    public static string? Unavailable(
        ILanStation station, string? ownerId, string locationId, string nodeId)
    {
        var b = station.Binding;
        if (b is null) return "not_provisioned";
        // A null ownerId skips the owner comparison, but the location is always compared.
        if (((ownerId is not null) && b.OwnerId != ownerId)
            || b.LocationId != locationId) return "other_location";
        if (b.InstallationId != nodeId) return "other_installation";
        var key = station.Key;
        // This is the same key test Sign applies, so a station reported available here can also
        // sign.
        if (key is null || key.Jwk.Thumbprint() != station.DeviceJkt) return "key_lost";
        if (station.Trust.IsEmpty) return "no_trust";
        if (station.IsDeviceRevoked(b.InstallationId, b.DeviceEpoch)) return "revoked";
        return null;
    }

    /// <summary>
    /// Verify a presented certificate against whatever trust this station
    /// carries. It checks, in order, so the returned code names the first
    /// thing that is actually wrong.
    /// </summary>
    public static LanPeerCheck VerifyPeer(
        string certificate, TrustSet trust, StationBinding self, string selfJkt,
        long nowSec, Func<string, long, bool> deviceRevoked)
    {
        DeviceCert cert;
        try
        {
            cert = AutonomyDocs.VerifyDeviceCert(
                certificate, trust, self.DocContext(nowSec));
        }
        catch (AutonomyException e) { return new LanPeerCheck.Denied(e.Code); }
        // The self check runs only after the signature verifies. It rejects a certificate naming
        // this installation or carrying this station's key.
        if (cert.InstallationId == self.InstallationId || cert.Jkt == selfJkt)
            return new LanPeerCheck.Denied("self");
        if (deviceRevoked(cert.InstallationId, cert.DeviceEpoch))
            return new LanPeerCheck.Denied("revoked");
        return new LanPeerCheck.Ok(new LanPeerCert(cert.InstallationId,
            cert.DeviceEpoch, cert.Jwk, cert.Jkt, cert.Pub, cert.Exp, cert.Role));
    }

    /// <summary>
    /// The station behind the listener. Credentials are read from the station
    /// on every use, so a certificate rotated while a link is open can never
    /// be overwritten by a snapshot taken earlier.
    /// </summary>
    private sealed class StationCredentials(LanAuthV2 auth
        ) : ILanV2Credentials
    {
        private readonly LanAuthV2 _auth = auth;

        public byte[] Scope => _auth._scope;
        public string Certificate => _auth._station.Certificate;

        public byte[] Sign(byte[] data)
        {
            var key = _auth._station.Key;
            // Throwing here aborts the handshake instead of signing with a key that no longer
            // matches the certificate.
            if (key is null || key.Jwk.Thumbprint() != _auth._station.DeviceJkt)
                throw new IOException("autonomy key lost");
            return key.SignEs256(data);
        }

        public LanPeerCheck VerifyPeer(string certificate)
        {
            var self = _auth._station.Binding;
            if (self is null) return new LanPeerCheck.Denied("not_provisioned");
            // The clock is converted from milliseconds to whole seconds, for example 12999 becomes
            // 12.
            return LanAuthV2.VerifyPeer(certificate, _auth._station.Trust, self,
                _auth._station.DeviceJkt, _auth._nowMs() / 1000,
                _auth._station.IsDeviceRevoked);
        }

        public void PeerTime(LanPeerCert peer, string frame, string nonce, long rttMs)
            => _auth._station.AcceptPeerTime(peer, frame, nonce, rttMs);
    }
}

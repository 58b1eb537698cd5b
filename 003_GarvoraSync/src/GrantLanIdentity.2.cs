using System.Text.Json.Nodes;

namespace Garvora.Sync;

// The live LAN identity (comms.0001 §9, comms.0033): the peer's offline grant
// rides its location-socket hello and is verified against the enrolled org key
// set. Checks, in order: well-formed+signature-valid packet, this installation
// (a copied grant is refused, not merely tiebroken), location coverage, then
// role: the reserved bridge service (comms.0020) is grant-only and both sides
// must agree on it — a person grant can never point at the bridge's surface.
public sealed class GrantLanIdentity : ILanIdentity
{
    private readonly string _locationId;
    private readonly string _iss;
    private readonly Func<string?> _myGrant;
    private readonly Func<IReadOnlyDictionary<string, byte[]>> _keys;
    private readonly Func<long> _now;

    public GrantLanIdentity(
        string ownerId,
        string locationId,
        string iss,
        Func<string?> myGrant,
        Func<IReadOnlyDictionary<string, byte[]>> keys,
        Func<long>? nowSeconds = null)
    {
        _locationId = locationId;
        _iss = iss;
        _myGrant = myGrant;
        _keys = keys;
        _now = nowSeconds ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        OwnerId = ownerId;
    }

    public string OwnerId { get; }

    public string? Grant() => _myGrant();

    /// <summary>
    /// Null means accepted; any other value is a refusal code.
    /// </summary>
    public string? Check(LanIdent peer)
    {
        var grant = peer.Grant;
        if (grant is null)
        {
            return "no_grant"; // no identity to verify (§9: grants, not names)
        }

        var verified = OfflineGrant.Verify(
            grant,
            _keys(),
            new OfflineGrant.Expect(_iss, OwnerId, nowSeconds: _now()));
        if (verified is OfflineGrant.VerifyResult.Rejected rejected)
        {
            return rejected.Code;
        }

        // Any result that is not Rejected is treated as Valid; a third result type would make this
        // cast throw.
        var claims = ((OfflineGrant.VerifyResult.Valid)verified).Claims;
        return Classify(claims, peer.NodeId, peer.Surface, _locationId);
    }

    /// <summary>
    /// The shared per-org verdict (comms.0033/§10a.6): installation pin,
    /// location coverage, then bridge-role binding. Null means accepted;
    /// otherwise the refusal code is returned for close frames.
    /// </summary>
    public static string? Classify(OfflineGrant.Claims claims, string nodeId, string? peerSurface, string locationId)
    {
        // An empty installation id is refused outright so a grant lacking one cannot match an
        // empty node id.
        if (claims.InstallationId.Length == 0 || claims.InstallationId != nodeId)
        {
            return "wrong_installation";
        }

        if (!claims.CoversLocation(locationId))
        {
            return "out_of_scope";
        }

        if (IsServiceGrant(claims, nodeId))
        {
            // A canonical service grant is only accepted when the peer also presents the bridge
            // surface.
            return peerSurface == "bridge" ? null : "bad_claims";
        }

        // Reached only by grants that are not canonical service grants, so any bridge-like marker
        // here is malformed rather than a person grant.
        return HasServiceMarker(claims) ? "bad_claims" : null;
    }

    // A marked service grant (comms.0020 §2) must be exactly canonical (the
    // IsServiceGrant triple); ANY marker that misses it is bad_claims.
    private static bool HasServiceMarker(OfflineGrant.Claims c)
    {
        return c.Sub.Trim().StartsWith("bridge:", StringComparison.OrdinalIgnoreCase)
               || c.InstallationId.Trim().StartsWith("br-", StringComparison.OrdinalIgnoreCase)
               || string.Equals(c.Surface.Trim(), "bridge", StringComparison.OrdinalIgnoreCase)
               || string.Equals(c.RoleId.Trim(), "bridge", StringComparison.OrdinalIgnoreCase);
    }

    // Reserved-role agreement (comms.0020 §5): the remote end is this
    // island's bridge transport iff it carries a verified service grant for
    // THIS island's location, bound to its own installation AND transport
    // surface.
    public bool IsBridge(LanIdent peer)
    {
        // A missing or non-bridge surface is refused before any signature work.
        if (peer.Surface != "bridge" || peer.Grant is not { } grant)
        {
            return false;
        }

        return OfflineGrant.Verify(
                grant,
                _keys(),
                new OfflineGrant.Expect(_iss, OwnerId, nowSeconds: _now())) is
                   OfflineGrant.VerifyResult.Valid valid
               && IsServiceGrant(valid.Claims, peer.NodeId)
               && valid.Claims.CoversLocation(_locationId);
    }

    internal static bool IsServiceGrant(OfflineGrant.Claims c, string nodeId)
    {
        // Needs a non-empty island after the prefix; "bridge:" alone fails.
        if (!c.Sub.StartsWith("bridge:", StringComparison.Ordinal) || c.Sub.Length <= "bridge:".Length)
        {
            return false;
        }

        // Index 7 is the length of "bridge:"; "bridge:x1" gives island "x1" and requires
        // installation "br-x1".
        var island = c.Sub[7..];
        // Unlike HasServiceMarker, these comparisons are ordinal and untrimmed, so near-miss
        // spellings are caught there as bad_claims.
        return c.InstallationId == "br-" + island
               && nodeId == c.InstallationId
               && (c.Surface == "bridge" || c.RoleId == "bridge");
    }
}

using System.Security.Cryptography;

namespace Garvora.Sync.Autonomy;

/// <summary>The POS-side wire form of an owner-owned command (spec 04's POS_WIRE_V=2).</summary>
public static class PosWire
{
    /// <summary>Wire map of the inner command; <c>delegationSig</c> omitted when empty.</summary>
    private static Dictionary<string, object?> Inner(PosTransport t)
    {
        var m = new Dictionary<string, object?>(StringComparer.Ordinal) { ["cmd"] = t.Cmd, ["payloadText"] = t.PayloadText };
        // Omitting an empty delegationSig keeps the canonical bytes of unsigned commands free of
        // that key.
        if (t.DelegationSig.Length > 0) m["delegationSig"] = t.DelegationSig;
        return m;
    }

    /// <summary>The wire map: <c>v</c> then <c>chain</c>/<c>cmd</c>/<c>payloadText</c>
    /// (<c>delegationSig</c> omitted when empty); absent <c>chain</c> ⇒ direct owner command.</summary>
    public static Dictionary<string, object?> ToMap(PosTransport t)
    {
        var m = Inner(t);
        // Version is a long so it compares equal to the long that StrictJson yields on decode.
        m["v"] = 2L;
        if (t.Chain is { } c)
        {
            var chain = new Dictionary<string, object?>(StringComparer.Ordinal);
            // A chain carries either station or root, never both; root is written when station is
            // empty.
            if (c.Station.Length > 0) chain["station"] = c.Station; else chain["root"] = c.Root;
            if (c.Child.Length > 0) chain["child"] = c.Child;
            // The issuance is written as an inner command map without v or chain, so it cannot
            // nest a further chain.
            if (c.Issuance is { } iss) chain["issuance"] = Inner(iss);
            m["chain"] = chain;
        }
        return m;
    }

    /// <summary>Canonical Jcs envelope of the wire map.</summary>
    public static string Encode(PosTransport t) => Jcs.CanonicalString(ToMap(t));

    /// <summary>Decode (defensive); null on any malformation.</summary>
    public static PosTransport? Decode(string s)
    {
        var o = StrictJson.TryParseObject(s);
        // Only the integer 2 is accepted for v; any other version, a string or a missing v all
        // yield null.
        if (o is null || !o.TryGetValue("v", out var vv) || vv is not long vl || vl != 2L) return null;
        if (o.GetValueOrDefault("cmd") is not string cmd || o.GetValueOrDefault("payloadText") is not string payload) return null;
        // A missing or non-string delegationSig decodes as empty, matching how Inner omits it.
        var sig = o.GetValueOrDefault("delegationSig") as string ?? "";
        // An absent chain decodes as a direct owner command; a chain that is present must be an
        // object.
        if (!o.ContainsKey("chain")) return new PosTransport(cmd, payload, sig);
        if (o.GetValueOrDefault("chain") is not Dictionary<string, object?> c) return null;
        PosTransport? issuance = null;
        if (c.GetValueOrDefault("issuance") is Dictionary<string, object?> ii)
        {
            if (ii.GetValueOrDefault("cmd") is not string ic || ii.GetValueOrDefault("payloadText") is not string ip) return null;
            // A malformed issuance rejects the whole command rather than dropping the issuance.
            issuance = new PosTransport(ic, ip, ii.GetValueOrDefault("delegationSig") as string ?? "");
        }
        // Chain fields absent on the wire pass through JsonFields.Str, so the chain is rebuilt
        // whichever of station or root was sent.
        return new PosTransport(cmd, payload, sig, new PosChain(JsonFields.Str(c, "root"), issuance,
            JsonFields.Str(c, "child"), JsonFields.Str(c, "station")));
    }

}

public sealed record DocContext(string? Iss, string? Brand, string? OwnerId, string LocationId, long Now = 0, long StoredVersion = 0, string Role = "");

/// <summary>Station-cert <c>role</c> vocabulary.</summary>
public static class StationRoles
{
    public const string Pos = "pos";
    public const string Kds = "kds";
    public const string Bridge = "bridge";
    public const string ActorStation = "station";
    /// <summary>
    /// ActorStation is left out of All, so a certificate role of "station" is not in this set.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal) { Pos, Kds, Bridge };

    /// <summary>Kitchen-side transport commands; POS economic/receipt commands are not included.</summary>
    public static readonly IReadOnlySet<string> KitchenTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "order.status.set",
        "order.lines.update",
    };
}

/// <summary>A verified device certificate with its station role.</summary>
public sealed record DeviceCert(Jws Jws, string Iss, string Brand, string OwnerId, string LocationId,
    string InstallationId, long DeviceEpoch, EcJwk Jwk, ECParameters Pub, string Jkt, string Role,
    long Iat, long Nbf, long Exp, string Jti)
{
    /// <summary>B64u(SHA-256(raw)) of the signed bytes.</summary>
    public string Hash() => B64u.Sha256(Jws.Raw);
}

/// <summary>Sync-side authority shapes (spec 04 §C1/§C2).</summary>
/// <param name="Device">Bound installation id; empty = owner-wide.
/// <paramref name="LocationId"/> empty = tenant-wide.</param>
/// <param name="Raw">Exact payload bytes the owner signed.</param>
public sealed record AutonomyRevocation(string Id, long Version, string TargetKind, string TargetId,
    string Device, long Generation, string LocationId, string Raw)
{
    /// <summary>True when this revocation names the installation (in any location, or in the given
    /// one when location-scoped) and the epoch is not newer than the revoked generation.
    /// Version does not apply here; equal epochs count as revoked.</summary>
    public bool RevokesDevice(string locationId, string installationId, long epoch) =>
        Device.Length > 0 && (LocationId.Length == 0 || LocationId == locationId)
        && Device == installationId && epoch <= Generation;
}

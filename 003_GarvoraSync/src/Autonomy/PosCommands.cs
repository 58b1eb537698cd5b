/*
 * Builds and signs the POS command transport and the delegated tokens that go with it. Envelope
 * puts station, device, author and snapshot data into an ordinal-keyed map that carries only a
 * hash of the canonical payload. Sign canonicalizes that envelope and signs it with the device
 * key, and can also add a delegated staff-op signature over the same bytes. Child and DelegatedPin
 * mint a delegation leaf and a PIN package through DelegatedJws, and the leaf takes its fields
 * from the admin root and the staff-create transport. VerifyDelegatedPin checks a PIN package
 * against a delegation key and a leaf grant, and BridgePop signs a proof-of-possession with a
 * device key.
 */
using System.Linq;
using System.Text;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// LX-421 §G.4 – the POS command transport: a flat signed device envelope, a JCS payload, an
/// optional delegated staff-op signature and an appended authority chain.
/// </summary>
public static class PosCommands
{
    /// <summary>The flat signed device envelope (v=2). <c>type</c> is the closed v2 catalog name.</summary>
    public static Dictionary<string, object?> Envelope(StationBinding b, string deviceJkt,
        AuthorChain author, Snapshots snapshots, TimeAnchor? anchor, V2CommandSpec s) =>
        new(StringComparer.Ordinal)
        {
            ["v"] = 2L, ["operationId"] = s.OperationId, ["type"] = s.Type, ["aud"] = "pos-autonomy-v2",
            ["iss"] = b.Iss, ["brand"] = b.Brand, ["ownerId"] = b.OwnerId, ["locationId"] = b.LocationId,
            ["actor"] = author.Actor(),
            ["device"] = new Dictionary<string, object?>(StringComparer.Ordinal) { ["installationId"] = b.InstallationId, ["deviceEpoch"] = b.DeviceEpoch, ["jkt"] = deviceJkt },
            ["target"] = new Dictionary<string, object?>(StringComparer.Ordinal) { ["kind"] = s.TargetKind, ["id"] = s.TargetId },
            ["seq"] = s.Seq, ["deps"] = (s.Deps ?? System.Array.Empty<string>()).Select(d => (object?)d).ToList(),
            ["baseVersion"] = s.BaseVersion, ["createdAtMs"] = s.CreatedAtMs, ["anchor"] = anchor?.ToMap(),
            ["snapshots"] = snapshots.ToMap(), ["fact"] = s.Fact, ["chain"] = author.Hashes(),
            ["payloadHash"] = B64u.Sha256(Jcs.Canonical(s.Payload))
        };

    /// <summary>The device JWS over the envelope, plus the delegated staff-op JWS when a delegation key is given.</summary>
    public static PosTransport Sign(IStationKey deviceKey, StationBinding b, AuthorChain author,
        Snapshots snapshots, TimeAnchor? anchor, V2CommandSpec s, IStationKey? delegationKey = null)
    {
        // The envelope's device jkt is the thumbprint of the same key that signs it. The envelope
        // is canonicalized once, so the command JWS and any staff-op JWS sign byte-identical
        // input.
        byte[] env = Jcs.Canonical(Envelope(b, deviceKey.Jwk.Thumbprint(), author, snapshots, anchor, s));
        string cmd = StationCommands.DeviceJws(deviceKey, "garvora-pos-cmd-v2+jws", env);
        // The delegated signature covers the envelope bytes env, not the payload. With no
        // delegation key the transport carries the empty string instead of null.
        string staffop = delegationKey is null ? "" : DelegatedJws(delegationKey, "garvora-pos-staffop-v2+jws", env);
        // The payload travels as canonical JSON text. The envelope commits to it only through
        // payloadHash, which is computed from the same Jcs.Canonical(s.Payload) form, so the text
        // and the hash agree byte for byte.
        return new PosTransport(cmd, Jcs.CanonicalString(s.Payload), staffop, author.TransportChain());
    }

    /// <summary>A delegated JWS whose signing input is over the submitted payload bytes.</summary>
    public static string DelegatedJws(IStationKey key, string typ, byte[] payloadJcs)
    {
        // The protected header is canonicalized and names the signer by key thumbprint, so a given
        // key and typ always give the same header segment.
        string h = B64u.Encode(Jcs.Canonical(new Dictionary<string, object?>(StringComparer.Ordinal)
            { ["alg"] = "ES256", ["jkt"] = key.Jwk.Thumbprint(), ["typ"] = typ }));
        // The payload segment encodes the caller's bytes as given, with no re-canonicalization, so
        // callers pass bytes that are already canonical.
        string signingInput = h + "." + B64u.Encode(payloadJcs);
        // The ES256 signature is taken over the UTF-8 bytes of the ASCII signing input and
        // appended as the third compact-JWS segment.
        return signingInput + "." + B64u.Encode(key.SignEs256(Encoding.UTF8.GetBytes(signingInput)));
    }

    /// <summary>The staff record snapshot (salt/PIN-free).</summary>
    public static Dictionary<string, object?> StaffRecord(string locationId, NewStaff n) =>
        new(StringComparer.Ordinal)
        {
            ["name"] = n.Name, ["email"] = n.Email, ["roleId"] = n.Role.RoleId,
            ["roleVersion"] = n.Role.RoleVersion, ["locationId"] = locationId
        };

    /// <summary>The <c>pos.staff.create.v2</c> closed payload (LX-421 §G.5).</summary>
    public static Dictionary<string, object?> StaffCreatePayload(string locationId, NewStaff n) =>
        new(StringComparer.Ordinal)
        {
            ["localStaffId"] = n.LocalStaffId, ["personGeneration"] = n.PersonGeneration,
            ["staff"] = StaffRecord(locationId, n), ["rights"] = n.Rights,
            ["rightsHash"] = B64u.Sha256(Jcs.Canonical(n.Rights)),
            ["devices"] = n.Devices.Select(d => (object?)d.ToMap()).ToList(),
            ["exp"] = n.Exp, ["syncUntil"] = n.SyncUntil, ["pinVersion"] = n.PinVersion
        };

    /// <summary>The <c>pos.staff.revoke.v2</c> closed payload.</summary>
    public static Dictionary<string, object?> StaffRevokePayload(Person target, long targetGeneration,
        string scope, string reason, long observedFrontier = 0) =>
        new(StringComparer.Ordinal)
        {
            ["target"] = target.ToMap(), ["targetGeneration"] = targetGeneration,
            ["scope"] = scope, ["reason"] = reason, ["observedFrontier"] = observedFrontier
        };

    /// <summary>Mint the v2 delegation LEAF signed by the STATION delegation key.</summary>
    public static string Child(string adminRoot, PosTransport create, IStationKey delegationKey,
        DeviceRef device, long policyVersion, string jti)
    {
        // The leaf's brand, owner, location and parent jti are taken from the admin root, so its
        // scope follows the root. The operation id and creation time come from the create
        // command's envelope.
        var r = JwsParser.PayloadOf(adminRoot);
        var cmd = JwsParser.PayloadOf(create.Cmd);
        // The staff-create payload text is parsed again with the strict parser. Anything that is
        // not a JSON object throws "malformed".
        var doc = StrictJson.Parse(Encoding.UTF8.GetBytes(create.PayloadText)) as Dictionary<string, object?>
            ?? throw AutonomyException.Of("malformed");
        var staff = JsonFields.Obj(doc, "staff");
        // Integer division turns milliseconds into seconds, for example 1700000123456 ms becomes
        // 1700000123 s. That value is used for both iat and nbf, so the leaf's times come from
        // when the command was created, not when it was minted.
        long createdAtSec = JsonFields.Num(cmd, "createdAtMs") / 1000;
        // issuanceEventHash and parentHash hash the exact compact JWS strings, which binds the
        // leaf to those exact tokens. staffRecordHash re-canonicalizes the parsed staff object.
        // rights is read with the dictionary indexer, so a missing key throws
        // KeyNotFoundException, not an AutonomyException.
        var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["v"] = 2L, ["iss"] = "garvora:local", ["aud"] = "pos-autonomy-v2",
            ["brand"] = JsonFields.Str(r, "brand"), ["ownerId"] = JsonFields.Str(r, "ownerId"),
            ["locationId"] = JsonFields.Str(r, "locationId"),
            ["localStaffId"] = JsonFields.Str(doc, "localStaffId"),
            ["personGeneration"] = JsonFields.Num(doc, "personGeneration"),
            ["staffCreateOperationId"] = JsonFields.Str(cmd, "operationId"),
            ["issuanceEventHash"] = B64u.Sha256(create.Cmd),
            ["staffRecordHash"] = B64u.Sha256(Jcs.Canonical(staff)),
            ["parentJti"] = JsonFields.Str(r, "jti"), ["parentHash"] = B64u.Sha256(adminRoot),
            ["roleId"] = JsonFields.Str(staff, "roleId"), ["roleVersion"] = JsonFields.Num(staff, "roleVersion"),
            ["rights"] = doc["rights"], ["rightsHash"] = JsonFields.Str(doc, "rightsHash"),
            ["installationId"] = device.InstallationId, ["deviceEpoch"] = device.DeviceEpoch,
            ["cnf"] = new Dictionary<string, object?>(StringComparer.Ordinal) { ["jkt"] = device.Jkt },
            ["iat"] = createdAtSec, ["nbf"] = createdAtSec, ["exp"] = JsonFields.Num(doc, "exp"),
            ["syncUntil"] = JsonFields.Num(doc, "syncUntil"),
            ["policyVersion"] = policyVersion, ["jti"] = jti
        };
        // Each token kind signed through DelegatedJws has its own typ, and this one marks the
        // leaf.
        return DelegatedJws(delegationKey, "garvora-pos-delegated-v2+jwt", Jcs.Canonical(payload));
    }

    /// <summary>Mint the PIN package signed by the STATION delegation key.</summary>
    public static string DelegatedPin(IStationKey delegationKey, string brand, string ownerId,
        string localStaffId, long generation, long pinVersion, string staffCreateOperationId,
        byte[] salt, int iterations, byte[] verifier, long iatSec, string jti)
    {
        // The package holds the KDF parameters and the verifier, not the PIN, and salt and
        // verifier are base64url-encoded. iterations is widened to long like every other number in
        // these maps. dkLen is fixed at 32, the size of a SHA-256 output.
        var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["v"] = 2L, ["iss"] = "garvora:local", ["aud"] = "pos-autonomy-v2",
            ["brand"] = brand, ["ownerId"] = ownerId,
            ["person"] = new Person("localStaff", localStaffId).ToMap(),
            ["generation"] = generation, ["pinVersion"] = pinVersion,
            ["kdf"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["alg"] = "PBKDF2-HMAC-SHA256", ["iterations"] = (long)iterations, ["dkLen"] = 32L,
                ["salt"] = B64u.Encode(salt)
            },
            ["verifier"] = B64u.Encode(verifier),
            ["staffCreateOperationId"] = staffCreateOperationId, ["iat"] = iatSec, ["jti"] = jti
        };
        // This PIN typ is the only one VerifyDelegatedPin accepts.
        return DelegatedJws(delegationKey, "garvora-pos-pin-delegated-v2+jwt", Jcs.Canonical(payload));
    }

    /// <summary>Verify the delegated PIN package against the delegation key and the leaf grant.</summary>
    public static PinPackage VerifyDelegatedPin(string tok, Delegation delegation, Grant leaf)
    {
        // Parsing is limited to the delegated family and exactly this typ, so a leaf or staff-op
        // token is rejected here.
        var p = JwsParser.Parse(tok, JwsFamily.Delegated, new[] { "garvora-pos-pin-delegated-v2+jwt" });
        // The header jkt must equal the delegation's thumbprint and the signature must verify
        // under its public key. Either failure gives the same error.
        if (JsonFields.Str(p.Header, "jkt") != delegation.Jkt ||
            !EcKeys.VerifyEs256(delegation.Pub, p.SigningInput, p.Sig))
            throw AutonomyException.Of("bad_delegation_signature");
        var doc = p.Payload;
        if (JsonFields.Str(doc, "iss") != "garvora:local") throw AutonomyException.Of("wrong_issuer");
        if (JsonFields.Str(doc, "aud") != "pos-autonomy-v2") throw AutonomyException.Of("wrong_audience");
        // v must be a parsed long equal to 2. A missing key or any other number type fails with
        // unsupported_version.
        if (!(doc.TryGetValue("v", out var v) && v is long lv && lv == 2L))
            throw AutonomyException.Of("unsupported_version");
        // This ties the PIN package to the same staff-create operation that produced the leaf
        // grant.
        if (JsonFields.Str(doc, "staffCreateOperationId") != leaf.StaffCreateOperationId)
            throw AutonomyException.Of("issuance_mismatch");
        // staffCreateOperationId has already been checked above and is left out of the copy handed
        // to Pin.FromDoc. Brand, owner and location for the context come from the leaf.
        var pkg = Pin.FromDoc(doc.Where(kv => kv.Key != "staffCreateOperationId")
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal),
            new DocContext("", leaf.Brand, leaf.OwnerId, leaf.LocationId));
        // The person must be the localStaff entry with the leaf's id, and the generation must
        // equal the leaf's person generation.
        if (pkg.Person != new Person("localStaff", leaf.LocalStaffId) ||
            pkg.Generation != leaf.PersonGeneration)
            throw AutonomyException.Of("issuance_mismatch");
        return pkg;
    }

    /// <summary>
    /// A POS-finalize-bridge proof-of-possession signed by the device key, bound to the challenge,
    /// the grant hash and the realm, signing input over canonical bytes.
    /// </summary>
    public static string BridgePop(IStationKey key, string challenge, string grantHash, string realm, long iatSec)
    {
        // The proof binds the challenge, grant hash, realm and issue time. Canonical encoding
        // makes the signed bytes deterministic.
        var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["challenge"] = challenge, ["grantHash"] = grantHash, ["realm"] = realm, ["iat"] = iatSec
        };
        // The proof is signed as a device JWS with its own typ, so it cannot be mistaken for a
        // command envelope.
        return StationCommands.DeviceJws(key, "garvora-pos-pop-v2+jws", Jcs.Canonical(payload));
    }
}

/*
 * Builds and signs v2 station commands on the cloud side. Envelope turns a command spec and
 * station binding into a nested dictionary that commits to the payload only by hash. Sign
 * canonicalises that envelope with JCS and wraps it in a compact ES256 JWS through DeviceJws, then
 * returns a transport that carries the JWS, the canonical payload text and the certificate.
 * CloudPop reuses DeviceJws, with its own typ, to sign a proof-of-possession claim set.
 */
using System.Text;
using Garvora.Core;
using System.Linq;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// The cloud-side command spec. <c>Payload</c> travels as JSON so the executor can build its
/// attested doc, but the cryptographic commitment is over the canonical bytes
/// (<c>payloadHash</c>).
/// </summary>
public sealed record StationCommandSpec(
    string OperationId, string Type, string TargetKind, string TargetId,
    long Seq, long CreatedAtMs, IReadOnlyDictionary<string, object?> Payload,
    IReadOnlyList<string>? Deps = null, string? BaseVersion = null,
    long RevocationsVersion = 0, long PolicyVersion = 0, StationOperator? Operator = null,
    long RosterVersion = 0);

/// <summary>
/// The Garvora-cloud signing half of v2.
///
/// The envelope key order is insertion order; the JCS sort means it does not
/// reach the signed bytes.
/// </summary>
public static class StationCommands
{
    /// <summary>
    /// Holds a single "doc" entry under an ordinal comparer, so key matching is byte-exact.
    /// </summary>
    public static Dictionary<string, object?> KitchenPayload(string doc) =>
        new(StringComparer.Ordinal) { ["doc"] = doc };

    /// <summary>
    /// The actor is the station (installation plus epoch) when no operator is given, and staff (sub
    /// plus person generation) otherwise. A null Deps becomes an empty list. "v" is the long 2L,
    /// the same type V2Wire.Decode requires. The payload is not embedded: payloadHash is the
    /// SHA-256 of its JCS bytes.
    /// </summary>
    public static Dictionary<string, object?> Envelope(
        StationBinding b, string deviceJkt, string certificate, StationCommandSpec s) => new(StringComparer.Ordinal)
        {
            ["v"] = 2L,
            ["operationId"] = s.OperationId,
            ["type"] = s.Type,
            ["aud"] = "pos-autonomy-v2",
            ["iss"] = b.Iss,
            ["brand"] = b.Brand,
            ["ownerId"] = b.OwnerId,
            ["locationId"] = b.LocationId,
            ["actor"] = s.Operator is null
                ? new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["kind"] = "station",
                    ["installationId"] = b.InstallationId,
                    ["deviceEpoch"] = b.DeviceEpoch,
                }
                : new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["kind"] = "staff",
                    ["sub"] = s.Operator.Sub,
                    ["personGeneration"] = s.Operator.PersonGeneration,
                },
            ["device"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["installationId"] = b.InstallationId,
                ["deviceEpoch"] = b.DeviceEpoch,
                ["jkt"] = deviceJkt,
            },
            ["target"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["kind"] = s.TargetKind,
                ["id"] = s.TargetId,
            },
            ["seq"] = s.Seq,
            ["deps"] = (s.Deps ?? []).Select(d => (object?)d).ToList(),
            ["baseVersion"] = s.BaseVersion,
            ["createdAtMs"] = s.CreatedAtMs,
            ["anchor"] = null,
            ["snapshots"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["rosterVersion"] = s.RosterVersion,
                ["revocationsVersion"] = s.RevocationsVersion,
                ["policyVersion"] = s.PolicyVersion,
            },
            ["fact"] = false,
            ["chain"] = new List<object?> { B64u.Sha256(certificate) },
            ["payloadHash"] = B64u.Sha256(Jcs.Canonical(s.Payload)),
        };

    /// <summary>Cloud-sign a command onto the wire. Station is the v2 audience.</summary>
    public static V2Transport Sign(IStationKey key, StationBinding b, string certificate, StationCommandSpec s)
    {
        // The jkt is the thumbprint of the signing key's own JWK, which binds the envelope's
        // device entry to this key.
        var env = Envelope(b, key.Jwk.Thumbprint(), certificate, s);
        // The JWS body is the canonical envelope bytes, so dictionary insertion order cannot
        // change the signature.
        var cmd = DeviceJws(key, "garvora-pos-cmd-v2+jws", Jcs.Canonical(env));
        // The payload text is the JCS form of the same Payload hashed in payloadHash, so rehashing
        // this text reproduces that value. The empty root, child and delegationSig values are
        // dropped by V2Wire.Encode, and the false records that no issuance member is present.
        return new V2Transport(cmd, Jcs.CanonicalString(s.Payload), certificate, "", "", false, "", true);
    }

    /// <summary>Flattened {alg,jwk,typ} header; the signing input is
    /// ASCII so UTF-8 is byte-identical.</summary>
    public static string DeviceJws(IStationKey key, string typ, byte[] payloadJcs)
    {
        // The header embeds the signer's public JWK map next to alg and typ. It is
        // JCS-canonicalised below, so its key order does not matter.
        var header = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["alg"] = "ES256",
            ["jwk"] = key.Jwk.ToMap(),
            ["typ"] = typ,
        };
        // Both segments are base64url, so the signing input is pure ASCII.
        var signingInput = B64u.Encode(Jcs.Canonical(header)) + "." + B64u.Encode(payloadJcs);
        var sig = key.SignEs256(Encoding.UTF8.GetBytes(signingInput));
        // Appends the base64url signature, which yields the three-segment compact form
        // header.payload.signature.
        return signingInput + "." + B64u.Encode(sig);
    }

    /// <summary>The station-manage PoP JWS, JCS-signed.</summary>
    public static string CloudPop(IStationKey key, string challenge, string ownerId, string brand,
        string locationId, string installationId, long iatSec) =>
        DeviceJws(key, "garvora-pos-pop-v2+jws", Jcs.Canonical(new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["challenge"] = challenge,
            ["ownerId"] = ownerId,
            ["brand"] = brand,
            ["locationId"] = locationId,
            ["installationId"] = installationId,
            ["iat"] = iatSec,
        }));
}

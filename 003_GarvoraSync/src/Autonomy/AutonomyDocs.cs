/*
 * Checks issuer-signed autonomy documents and turns them into parsed payloads or typed records.
 * Every Cloud-family document first passes CloudPrefix (typ, issuer signature, iss, aud, version,
 * signer horizon). Then a per-type step checks the schema, binds brand, owner and location against
 * the DocContext, and applies range and rollback rules. VerifyDoc is the entry point that takes a
 * type name: VerifyDocBody sends each type to its verifier and adds nbf/exp checks for grants and
 * device certs, then VerifyDoc rejects a document whose header kid names a trust key whose
 * notAfter has passed. Each failure throws AutonomyException with a short code.
 */
using System.Security.Cryptography;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// Verification of issuer-signed (Cloud-family) documents into their parsed payloads.
/// </summary>
public static class AutonomyDocs
{
    /// <summary>
    /// Clock-skew allowance in seconds, applied only to the not-before side of grant and device
    /// windows, never to expiry.
    /// </summary>
    private const long SkewSec = 120;

    /// <summary>
    /// Required device-cert claims and their kinds, passed to Schema.Check together with DeviceOpt.
    /// </summary>
    private static readonly Dictionary<string, FieldKind> DeviceReq = Schema.Of(
        ("v", FieldKind.Int),
        ("iss", FieldKind.Str),
        ("aud", FieldKind.Str),
        ("brand", FieldKind.Str),
        ("ownerId", FieldKind.Str),
        ("locationId", FieldKind.Str),
        ("installationId", FieldKind.Str),
        ("deviceEpoch", FieldKind.Int),
        ("jwk", FieldKind.Obj),
        ("jkt", FieldKind.Str),
        ("iat", FieldKind.Int),
        ("nbf", FieldKind.Int),
        ("exp", FieldKind.Int),
        ("jti", FieldKind.Str));

    /// <summary>
    /// The only optional device claim; when it is absent, VerifyDeviceCert uses the role "pos".
    /// </summary>
    private static readonly Dictionary<string, FieldKind> DeviceOpt = Schema.Of(("role", FieldKind.Str));

    /// <summary>
    /// Shared Cloud-family verification prefix: typ whitelist + issuer signature +
    /// iss/aud/v equality + the signer key's issue horizon. Callers bind the scope themselves.
    /// </summary>
    public static Jws CloudPrefix(string tok, string typ, TrustSet trust, DocContext ctx)
    {
        // The typ whitelist holds exactly one value, so each caller pins the document type it
        // expects.
        Jws doc = JwsParser.Parse(tok, JwsFamily.Cloud, [typ]);
        JwsParser.VerifyCloudSig(doc, trust);
        IReadOnlyDictionary<string, object?> p = doc.Payload;
        if (JsonFields.Str(p, "iss") != ctx.Iss)
        {
            throw AutonomyException.Of("wrong_issuer");
        }
        if (JsonFields.Str(p, "aud") != "pos-autonomy-v2")
        {
            throw AutonomyException.Of("wrong_audience");
        }
        // The version must be stored as a long equal to 2; a missing claim or a value of another
        // numeric type fails here.
        if (!(p.TryGetValue("v", out object? rv) && rv is long rl && rl == 2))
        {
            throw AutonomyException.Of("unsupported_version");
        }
        // A result of zero or below turns off the horizon check below. The check also needs iat to
        // be present as a long, otherwise it is skipped.
        long docNotAfter = JwsParser.SignerNotAfter(doc, trust);
        // A document stamped at or after the signer's horizon is rejected as key_retired.
        if (docNotAfter > 0 && p.TryGetValue("iat", out object? iat) && iat is long l)
        {
            long docIat = l;
            // The horizon is exclusive: with a notAfter of 1000, an iat of 999 passes and an iat
            // of 1000 is rejected.
            if (docIat >= docNotAfter)
            {
                throw AutonomyException.Of("key_retired");
            }
        }
        return doc;
    }

    /// <summary>
    /// Compares the payload's scope claims with the context by exact string equality. withLocation
    /// is false for revocations, whose locationId may be null and is checked by the caller.
    /// </summary>
    private static void BindScope(
        IReadOnlyDictionary<string, object?> p, DocContext ctx, bool withLocation)
    {
        if (JsonFields.Str(p, "brand") != ctx.Brand)
        {
            throw AutonomyException.Of("wrong_brand");
        }
        if (JsonFields.Str(p, "ownerId") != ctx.OwnerId)
        {
            throw AutonomyException.Of("wrong_owner");
        }
        if (withLocation && JsonFields.Str(p, "locationId") != ctx.LocationId)
        {
            throw AutonomyException.Of("wrong_location");
        }
    }

    /// <summary>Verify + bind + role policy of a device cert. Does NOT check the nonce.</summary>
    public static DeviceCert VerifyDeviceCert(string tok, TrustSet trust, DocContext ctx)
    {
        Jws doc = CloudPrefix(tok, "garvora-pos-device-v2+jwt", trust, ctx);
        IReadOnlyDictionary<string, object?> p = doc.Payload;
        // The schema check runs before any indexer access below, so p["jwk"] and the Num/Str reads
        // can rely on the claims being present with the right kinds.
        Schema.Check(p, DeviceReq, DeviceOpt);
        BindScope(p, ctx, withLocation: true);
        (EcJwk j, ECParameters pub) = EcKeys.ParseJwk(p["jwk"]);
        if (j.Thumbprint() != JsonFields.Str(p, "jkt"))
        {
            throw AutonomyException.Of("bad_jkt");
        }
        if (JsonFields.Num(p, "deviceEpoch") < 1)
        {
            throw AutonomyException.Of("bad_claims");
        }
        string role;
        if (p.ContainsKey("role"))
        {
            if (p["role"] is not string r || !StationRoles.All.Contains(r))
            {
                throw AutonomyException.Of("bad_claims");
            }
            role = r;
        }
        else
        {
            role = "pos";
        }
        DeviceCert cert = new(
            doc,
            JsonFields.Str(p, "iss"),
            JsonFields.Str(p, "brand"),
            JsonFields.Str(p, "ownerId"),
            JsonFields.Str(p, "locationId"),
            JsonFields.Str(p, "installationId"),
            JsonFields.Num(p, "deviceEpoch"),
            j,
            pub,
            j.Thumbprint(),
            role,
            JsonFields.Num(p, "iat"),
            JsonFields.Num(p, "nbf"),
            JsonFields.Num(p, "exp"),
            JsonFields.Str(p, "jti"));
        // Requires iat <= nbf < exp. For example, iat 100, nbf 100, exp 200 passes, while nbf 200,
        // exp 200 fails.
        if (cert.Iat > cert.Nbf || cert.Nbf >= cert.Exp)
        {
            throw AutonomyException.Of("bad_window");
        }
        // An empty context role turns off the role check; otherwise the certificate's role, or its
        // default "pos", must match exactly.
        if (ctx.Role.Length > 0 && cert.Role != ctx.Role)
        {
            throw AutonomyException.Of("device_role");
        }
        return cert;
    }

    /// <summary>
    /// Verifies the body by type, then rejects the document if its header kid is a trust key whose
    /// notAfter is at or before ctx.Now. A kid that is not in trust.Keys skips this check.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> VerifyDoc(
        string docType, string tok, TrustSet trust, DocContext ctx)
    {
        IReadOnlyDictionary<string, object?> result = VerifyDocBody(docType, tok, trust, ctx);
        long headKeyNotAfter = 0;
        if (trust.Keys.TryGetValue(CashierDocs.HeadField(tok, "kid")!, out TrustKey? tkey))
        {
            headKeyNotAfter = tkey.NotAfter;
        }
        // Unlike CloudPrefix, which compares the document's iat with the horizon, this compares
        // the current time. With a notAfter of 1000, a Now of 1000 is already key_retired.
        if (headKeyNotAfter > 0 && ctx.Now >= headKeyNotAfter)
        {
            throw AutonomyException.Of("key_retired");
        }
        return result;
    }

    private static IReadOnlyDictionary<string, object?> VerifyDocBody(
        string docType, string tok, TrustSet trust, DocContext ctx)
    {
        switch (docType)
        {
            case "grant":
                Grant g = CashierDocs.VerifyRootGrant(tok, trust, ctx);
                // With Nbf = 5000, a Now of 4880 passes and 4879 fails. Exp is exclusive, so a Now
                // equal to Exp counts as expired.
                if (ctx.Now < g.Nbf - SkewSec)
                {
                    throw AutonomyException.Of("not_yet_valid");
                }
                if (ctx.Now >= g.Exp)
                {
                    throw AutonomyException.Of("expired");
                }
                return g.Jws.Payload;
            case "roster":
                return CashierDocs.VerifyRoster(tok, trust, ctx).Jws.Payload;
            case "kitchenRoster":
                return AutonomyKitchenRoster.VerifyDoc(tok, trust, ctx);
            case "pin":
                Jws pinDoc = CloudPrefix(tok, "garvora-pos-pin-v2+jwt", trust, ctx);
                // Called only for its validation against the context; the raw payload is what gets
                // returned.
                Pin.FromDoc(pinDoc.Payload, ctx);
                return pinDoc.Payload;
        }
        // Device certs are time-bound like grants: skew-future and expired are rejected.
        if (docType == "device")
        {
            DeviceCert dev = VerifyDeviceCert(tok, trust, ctx);
            if (ctx.Now < dev.Nbf - SkewSec)
            {
                throw AutonomyException.Of("not_yet_valid");
            }
            if (ctx.Now >= dev.Exp)
            {
                throw AutonomyException.Of("expired");
            }
            return dev.Jws.Payload;
        }

        // Any type name not handled above ends here with bad_typ, before the token is parsed.
        string typ = docType switch
        {
            "policy" => "garvora-pos-policy-v2+jwt",
            "trust" => "garvora-pos-trust-v2+jwt",
            "revocation" => "garvora-pos-revocation-v2+jwt",
            _ => throw AutonomyException.Of("bad_typ")
        };
        Jws doc = AutonomyDocs.CloudPrefix(tok, typ, trust, ctx);
        IReadOnlyDictionary<string, object?> p = doc.Payload;
        switch (docType)
        {
            case "policy":
                Policy(p, ctx);
                break;
            case "trust":
                Schema.Check(p, Schema.Of(
                    ("v", FieldKind.Int),
                    ("iss", FieldKind.Str),
                    ("aud", FieldKind.Str),
                    ("bundleVersion", FieldKind.Int),
                    ("keys", FieldKind.Arr),
                    ("iat", FieldKind.Int),
                    ("jti", FieldKind.Str)));
                // Called for its key-entry checks; a malformed or duplicate key throws bad_claims.
                AutonomyDocs.ParseTrustKeys(JsonFields.Arr(p, "keys"));
                // A bundle version equal to the stored one is accepted; only a strictly lower one
                // counts as rollback.
                if (JsonFields.Num(p, "bundleVersion") < ctx.StoredVersion)
                {
                    throw AutonomyException.Of("rollback");
                }
                break;
            case "revocation":
                AutonomyDocs.RevocationFromDoc(p, ctx, tok);
                break;
        }
        return p;
    }

    /// <summary>
    /// Policy checks: exact schema, full scope binding, day ranges, and rollback against
    /// ctx.StoredVersion.
    /// </summary>
    private static void Policy(IReadOnlyDictionary<string, object?> p, DocContext ctx)
    {
        Schema.Check(p, Schema.Of(
            ("v", FieldKind.Int),
            ("iss", FieldKind.Str),
            ("aud", FieldKind.Str),
            ("brand", FieldKind.Str),
            ("ownerId", FieldKind.Str),
            ("locationId", FieldKind.Str),
            ("policyVersion", FieldKind.Int),
            ("autonomyDays", FieldKind.Int),
            ("lateSyncDays", FieldKind.Int),
            ("iat", FieldKind.Int),
            ("jti", FieldKind.Str)));
        BindScope(p, ctx, withLocation: true);
        long ad = JsonFields.Num(p, "autonomyDays");
        long ls = JsonFields.Num(p, "lateSyncDays");
        // autonomyDays must be in 1..365 and lateSyncDays in autonomyDays..365. For example, 30/45
        // passes, 30/20 fails, and 0/10 fails.
        if (ad is < 1 or > 365
            || ls < ad || ls > 365)
        {
            throw AutonomyException.Of("bad_policy");
        }
        if (JsonFields.Num(p, "policyVersion") < ctx.StoredVersion)
        {
            throw AutonomyException.Of("rollback");
        }
    }

    /// <summary>
    /// Builds a TrustSet from raw key entries. An empty list, a non-object entry, a schema
    /// mismatch, a curve other than Ed25519, a notAfter below 1, an x that does not decode to 32
    /// bytes, or a repeated kid each throw bad_claims.
    /// </summary>
    public static TrustSet ParseTrustKeys(IReadOnlyList<object?> a)
    {
        if (a.Count == 0)
        {
            throw AutonomyException.Of("bad_claims");
        }
        // The ordinal comparer makes kid lookups case-sensitive, so "A" and "a" are two different
        // keys.
        Dictionary<string, TrustKey> keys = new(StringComparer.Ordinal);
        foreach (object? v in a)
        {
            if (v is not Dictionary<string, object?> m)
            {
                throw AutonomyException.Of("bad_claims");
            }
            if (Schema.Code(m, Schema.Of(
                        ("kid", FieldKind.Str),
                        ("iss", FieldKind.Str),
                        ("crv", FieldKind.Str),
                        ("x", FieldKind.Str),
                        ("notAfter", FieldKind.Int))) is not null
                || JsonFields.Str(m, "crv") != "Ed25519"
                || JsonFields.Num(m, "notAfter") < 1)
            {
                throw AutonomyException.Of("bad_claims");
            }
            byte[]? xb = B64u.TryDecode(JsonFields.Str(m, "x"));
            if (xb is null || xb.Length != 32)
            {
                throw AutonomyException.Of("bad_claims");
            }
            if (keys.ContainsKey(JsonFields.Str(m, "kid")))
            {
                throw AutonomyException.Of("bad_claims");
            }
            keys[JsonFields.Str(m, "kid")] = new TrustKey(
                JsonFields.Str(m, "kid"),
                JsonFields.Str(m, "iss"),
                xb,
                JsonFields.Num(m, "notAfter"));
        }
        return new TrustSet(keys);
    }

    /// <summary>
    /// Turns a revocation payload into an AutonomyRevocation. raw keeps the original token
    /// alongside the parsed fields.
    /// </summary>
    public static AutonomyRevocation RevocationFromDoc(
        IReadOnlyDictionary<string, object?> p, DocContext ctx, string raw)
    {
        Schema.Check(p, Schema.Of(
            ("v", FieldKind.Int),
            ("iss", FieldKind.Str),
            ("aud", FieldKind.Str),
            ("brand", FieldKind.Str),
            ("ownerId", FieldKind.Str),
            ("locationId", FieldKind.StrOrNull),
            ("revId", FieldKind.Str),
            ("revocationsVersion", FieldKind.Int),
            ("target", FieldKind.Obj),
            ("generation", FieldKind.Int),
            ("reason", FieldKind.StrAny),
            ("iat", FieldKind.Int),
            ("jti", FieldKind.Str)));
        BindScope(p, ctx, withLocation: false);
        string locationId = JsonFields.Str(p, "locationId");
        // A null locationId means the revocation covers the whole brand and owner scope; only a
        // non-null value must match the context location.
        if (p["locationId"] is not null && locationId != ctx.LocationId)
        {
            throw AutonomyException.Of("wrong_location");
        }
        IReadOnlyDictionary<string, object?> t = JsonFields.Obj(p, "target");
        string kind;
        string id;
        // Only device targets fill this in, and then it equals id; staff and localStaff targets
        // keep it empty.
        string install = "";
        switch (JsonFields.Str(t, "kind"))
        {
            case "device":
                // Each target kind must pass Schema.Code against kind plus its one identifier
                // field; any other shape, or an unknown kind, throws bad_claims.
                if (Schema.Code(t,
                        Schema.Of(("kind", FieldKind.Str), ("installationId", FieldKind.Str))) is null)
                {
                    kind = "device";
                    id = install = JsonFields.Str(t, "installationId");
                    break;
                }
                throw AutonomyException.Of("bad_claims");
            case "staff":
                if (Schema.Code(t,
                        Schema.Of(("kind", FieldKind.Str), ("sub", FieldKind.Str))) is null)
                {
                    kind = "staff";
                    id = JsonFields.Str(t, "sub");
                    break;
                }
                throw AutonomyException.Of("bad_claims");
            case "localStaff":
                if (Schema.Code(t,
                        Schema.Of(("kind", FieldKind.Str), ("localStaffId", FieldKind.Str))) is null)
                {
                    kind = "localStaff";
                    id = JsonFields.Str(t, "localStaffId");
                    break;
                }
                throw AutonomyException.Of("bad_claims");
            default:
                throw AutonomyException.Of("bad_claims");
        }
        // The generation must be at least 1, so 0 and negative values are rejected.
        if (JsonFields.Num(p, "generation") < 1)
        {
            throw AutonomyException.Of("bad_claims");
        }
        return new AutonomyRevocation(
            JsonFields.Str(p, "revId"),
            JsonFields.Num(p, "revocationsVersion"),
            kind,
            id,
            install,
            JsonFields.Num(p, "generation"),
            locationId,
            raw);
    }

    /// <summary>
    /// Revocation verification: full Cloud-family prefix, then the revocation schema and target checks.
    /// </summary>
    public static AutonomyRevocation VerifyRevocation(string tok, TrustSet trust, DocContext ctx)
    {
        Jws doc = CloudPrefix(tok, "garvora-pos-revocation-v2+jwt", trust, ctx);
        return RevocationFromDoc(doc.Payload, ctx, raw: tok);
    }
}

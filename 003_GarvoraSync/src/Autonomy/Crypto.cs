using System.Security.Cryptography;
using System.Text;

namespace Garvora.Sync.Autonomy;

using Jobj = Dictionary<string, Object>;

/// <summary>A parsed compact JWS.</summary>
public sealed record Jws(
    string Raw,
    IReadOnlyDictionary<string, object?> Header,
    IReadOnlyDictionary<string, object?> Payload,
    string PayloadB64,
    byte[] SigningInput,
    byte[] Sig);

/// <summary>An offline trusted signing key (an issuer's public key).</summary>
public sealed record TrustKey(string Kid, string Iss, byte[] Pub, long NotAfter = 0);

/// <summary>The issuer public keys an artifact verifies against, indexed by kid.</summary>
public sealed class TrustSet
{
    /// <summary>
    /// A shared instance with no keys, so any kid lookup against it fails.
    /// </summary>
    public static readonly TrustSet Empty = new(new Dictionary<string, TrustKey>());
    public TrustSet(IReadOnlyDictionary<string, TrustKey> keys) => Keys = keys;
    public IReadOnlyDictionary<string, TrustKey> Keys { get; }
    public bool IsEmpty => Keys.Count == 0;
}

/// <summary>Compact JWS parsing: each family is paired strictly with its alg and
/// key header field.</summary>
public static class JwsParser
{
    public static Jws Parse(string tok, JwsFamily fam, params string[] typs)
    {
        // The size cap is counted in UTF-8 bytes, not characters, and applies before any splitting
        // or decoding; an empty token fails here too.
        int byteLen = Encoding.UTF8.GetByteCount(tok);
        if (byteLen == 0 || byteLen > 65536)
            throw AutonomyException.Of("malformed");
        string[] parts = tok.Split('.');
        // An empty signature segment is rejected before decoding, so an unsigned token never
        // reaches verification.
        if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0
            || parts[2].Length == 0)
            throw AutonomyException.Of("malformed");
        byte[] headerRaw = B64u.Decode(parts[0]);
        byte[] payloadRaw = B64u.Decode(parts[1]);
        byte[] sig = B64u.Decode(parts[2]);

        object headerObj = StrictJson.Parse(headerRaw);
        object payloadObj = StrictJson.Parse(payloadRaw);
        // Header and payload must both be JSON objects; an array, string or number at the top
        // level is malformed rather than an empty claim set.
        if (headerObj is not Jobj h || payloadObj is not Jobj pl)
            throw AutonomyException.Of("malformed");
        // Re-serializing canonically and comparing bytes rejects any token whose JSON differs in
        // key order, whitespace or escaping, so one claim set has exactly one signed encoding.
        if (!Jcs.Canonical(h).SequenceEqual(headerRaw)
            || !Jcs.Canonical(pl).SequenceEqual(payloadRaw))
            throw AutonomyException.Of("noncanonical_json");

        string wantAlg = fam switch
        {
            JwsFamily.Cloud => "EdDSA",
            JwsFamily.Delegated => "ES256",
            _ => "ES256",
        };
        string keyField = fam switch
        {
            JwsFamily.Cloud => "kid",
            JwsFamily.Delegated => "jkt",
            _ => "jwk",
        };
        // The second test rejects an absent alg, which the string lookup alone would not
        // distinguish.
        if (JsonFields.Str(h, "alg") != wantAlg
            || h.GetValueOrDefault("alg") is not string)
            throw AutonomyException.Of("bad_alg");
        string typ = JsonFields.Str(h, "typ");
        if (!typs.Contains(typ)) throw AutonomyException.Of("bad_typ");
        // The header may carry only alg, typ and the family's own key field, so a cloud token with
        // a `jwk` or `jkt` is rejected here.
        foreach (string k in h.Keys)
            if (k != "alg" && k != "typ"
                && k != keyField)
                throw AutonomyException.Of("unknown_field");
        // Per-family key-field presence: a cloud JWS carries `kid`, a
        // delegated carries `jkt`, any other carries an embedded `jwk`.
        if (!h.ContainsKey(keyField))
            throw AutonomyException.Of("malformed");
        // The signing input is rebuilt from the encoded segments as received, not from the parsed
        // JSON, so the signature covers the exact bytes that were sent.
        return new Jws(tok, h, pl,
            parts[1],
            Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]), sig);
    }

    /// <summary>
    /// Verify a cloud JWS against a trust set: `kid` must resolve in `trust` AND
    /// the Ed25519 signature over the raw signing input must verify AND the
    /// payload's `iss` must equal the trusted issuer.
    /// </summary>
    public static void VerifyCloudSig(Jws j, TrustSet trust)
    {
        string kid = JsonFields.Str(j.Header, "kid");
        if (!trust.Keys.TryGetValue(kid, out TrustKey? key))
            throw AutonomyException.Of("unknown_kid");
        // The signature is checked before the issuer, so a forged payload fails as bad_signature
        // whatever iss it claims.
        if (!EcKeys.VerifyEd25519(key.Pub, j.SigningInput, j.Sig))
            throw AutonomyException.Of("bad_signature");
        // The key resolved by kid also pins the issuer: a valid signature from one issuer's key
        // cannot vouch for a payload naming another issuer.
        if (JsonFields.Str(j.Payload, "iss") != key.Iss)
            throw AutonomyException.Of("wrong_issuer");
    }

    /// <summary>The trusted signer's notAfter for this JWS's kid, or 0 when the
    /// kid is unknown.</summary>
    public static long SignerNotAfter(Jws j, TrustSet trust) =>
        trust.Keys.TryGetValue(JsonFields.Str(j.Header, "kid"), out TrustKey? k)
            ? k.NotAfter : 0L;

    /// <summary>
    /// Decode a compact token's payload WITHOUT header checks or a signature —
    /// for inspection only, NOT to trust anything.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> PayloadOf(string tok)
    {
        // Only the segment count is checked; an empty or unsigned signature part still yields a
        // payload.
        string[] parts = tok.Split('.');
        if (parts.Length != 3) throw AutonomyException.Of("malformed");
        return StrictJson.Parse(B64u.Decode(parts[1])) as Jobj
            ?? throw AutonomyException.Of("malformed");
    }
}

/// <summary>
/// Payload field checks: an artifact payload's required/optional field sets are
/// modeled as a dictionary of field name -> expected JSON kind.
/// </summary>
public static class Schema
{
    private static bool KindOk(object? v, FieldKind k) => k switch
    {
        FieldKind.Str => v is string s && s.Length > 0,
        FieldKind.StrAny => v is string,
        FieldKind.Int => v is long n && n >= 0,
        FieldKind.IntAny => v is long,
        FieldKind.Bool => v is bool,
        FieldKind.Obj => v is Jobj,
        FieldKind.Arr => v is List<object?>,
        FieldKind.StrOrNull => v is null or string,
        FieldKind.ObjOrNull => v is null or Jobj,
        _ => false,
    };

    internal static Dictionary<string, FieldKind> Of(params (string name, FieldKind kind)[] fields)
    {
        Dictionary<string, FieldKind> d = new(StringComparer.Ordinal);
        // A repeated name keeps the last kind given.
        foreach ((string name, FieldKind kind) in fields) d[name] = kind;
        return d;
    }

    /// <summary>Returns null (success) or a specific reason code. Rejects any
    /// field NOT listed in <paramref name="req"/> or <paramref name="opt"/> with
    /// "unknown_field".
    /// </summary>
    public static string? Code(
        IReadOnlyDictionary<string, object?> m,
        IReadOnlyDictionary<string, FieldKind> req,
        IReadOnlyDictionary<string, FieldKind>? opt = null)
    {
        // Unknown fields are checked first, so a payload with both an extra field and a bad value
        // reports unknown_field.
        foreach (string k in m.Keys)
            if (!req.ContainsKey(k) && (opt is null || !opt.ContainsKey(k)))
                return "unknown_field";
        foreach ((string k, FieldKind kind) in req)
            if (!m.TryGetValue(k, out object? v) || !KindOk(v, kind))
                return "bad_claims";
        // An optional field may be absent, but when present it must still match its kind.
        if (opt is not null)
            foreach ((string k, FieldKind kind) in opt)
                if (m.TryGetValue(k, out object? v) && !KindOk(v, kind))
                    return "bad_claims";
        return null;
    }

    public static void Check(IReadOnlyDictionary<string, object?> m,
        IReadOnlyDictionary<string, FieldKind> req,
        IReadOnlyDictionary<string, FieldKind>? opt = null)
    {
        string? c = Code(m, req, opt);
        if (c is not null) throw AutonomyException.Of(c);
    }

    /// <summary>
    /// True only when the string decodes as base64url to exactly 32 bytes.
    /// </summary>
    public static bool IsB64Hash(string s)
    {
        byte[]? d = B64u.TryDecode(s);
        return d is { Length: 32 };
    }
}

/// <summary>One staff member listed on a kitchen roster.</summary>
public sealed record KitchenPerson(string Sub, long Generation, string Name, long PinVersion);

/// <summary>A verified kitchen roster.</summary>
public sealed record KitchenRoster(long Version, IReadOnlyList<KitchenPerson> People)
{
    /// <summary>
    /// Subs are unique in a verified roster, so the first match is the only one; null when absent.
    /// </summary>
    public KitchenPerson? Person(string sub) => People.FirstOrDefault(p => p.Sub == sub);
}

/// <summary>
/// The kitchen roster (a `garvora-pos-kitchen-roster-v2+jwt` cloud JWT). Staff-only:
/// a member's person reference is exactly `{kind:"staff", sub}`.
/// </summary>
public static class AutonomyKitchenRoster
{
    public const string Typ = "garvora-pos-kitchen-roster-v2+jwt";

    private static readonly Dictionary<string, FieldKind> Req = Schema.Of(
        ("v", FieldKind.Int), ("iss", FieldKind.Str), ("aud", FieldKind.Str),
        ("brand", FieldKind.Str), ("ownerId", FieldKind.Str),
        ("locationId", FieldKind.Str), ("rosterVersion", FieldKind.Int),
        ("people", FieldKind.Arr), ("iat", FieldKind.Int), ("jti", FieldKind.Str));

    private static readonly Dictionary<string, FieldKind> PersonReq = Schema.Of(
        ("person", FieldKind.Obj), ("generation", FieldKind.Int),
        ("name", FieldKind.Str), ("pinVersion", FieldKind.Int));

    private static readonly Dictionary<string, FieldKind> StaffRef =
        Schema.Of(("kind", FieldKind.Str), ("sub", FieldKind.Str));

    private const string BadRoster = "bad_roster";

    public static KitchenRoster Verify(string tok, TrustSet trust, DocContext ctx) =>
        Parse(tok, trust, ctx).Item1;

    public static IReadOnlyDictionary<string, object?> VerifyDoc(string tok, TrustSet trust, DocContext ctx) =>
        Parse(tok, trust, ctx).Item2;

    private static (KitchenRoster, IReadOnlyDictionary<string, object?>) Parse(string tok, TrustSet trust, DocContext ctx)
    {
        Jws j = AutonomyDocs.CloudPrefix(tok, Typ, trust, ctx);
        IReadOnlyDictionary<string, object?> pl = j.Payload;
        // Every root claim is required; the roster allows no optional fields.
        Schema.Check(pl, Req);
        if (JsonFields.Str(pl, "brand") != ctx.Brand) throw AutonomyException.Of("wrong_brand");
        if (JsonFields.Str(pl, "ownerId") != ctx.OwnerId) throw AutonomyException.Of("wrong_owner");
        if (JsonFields.Str(pl, "locationId") != ctx.LocationId) throw AutonomyException.Of("wrong_location");
        long v = JsonFields.Num(pl, "rosterVersion");
        // Version 0 is rejected, so the first accepted roster has version 1 or higher.
        if (v < 1) throw AutonomyException.Of(BadRoster);
        List<KitchenPerson> people = new();
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (object? item in JsonFields.Arr(pl, "people"))
        {
            // Each entry allows exactly person, generation, name and pinVersion, and nothing else.
            if (item is not Jobj e || Schema.Code(e, PersonReq) is not null)
                throw AutonomyException.Of(BadRoster);
            IReadOnlyDictionary<string, object?> prof = JsonFields.Obj(e, "person");
            // Only staff references are accepted; the person object must hold exactly kind and
            // sub.
            if (JsonFields.Str(prof, "kind") != "staff"
                || Schema.Code(prof, StaffRef) is not null)
                throw AutonomyException.Of(BadRoster);
            string sub = JsonFields.Str(prof, "sub");
            // Duplicate subs are rejected with ordinal comparison, so subs that differ only in
            // case count as distinct staff.
            if (!seen.Add(sub) || JsonFields.Num(e, "generation") < 1
                || JsonFields.Num(e, "pinVersion") < 0)
                throw AutonomyException.Of(BadRoster);
            people.Add(new KitchenPerson(sub, JsonFields.Num(e, "generation"),
                JsonFields.Str(e, "name"), JsonFields.Num(e, "pinVersion")));
        }
        // The rollback check runs after full validation, so a malformed older roster reports
        // bad_roster rather than rollback. An equal version passes.
        if (v < ctx.StoredVersion) throw AutonomyException.Of("rollback");
        // An empty people array is accepted and gives a roster with no staff.
        return (new KitchenRoster(v, people), pl);
    }
}

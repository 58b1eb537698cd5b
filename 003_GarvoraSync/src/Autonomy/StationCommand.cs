/*
 * Authenticates a command signed by a station device, then applies station policy to it. Verify
 * runs Core first: the JWS signature, the exact envelope schema, the transport shape, the device
 * certificate, and the matching of key thumbprint, scope, actor, device, chain and payload hash. A
 * failure there returns a result that is not Authentic and carries only the error code. Policy
 * then checks role, time windows, revocations and the allowed command types, so a policy failure
 * still returns the envelope, certificate and operator. Checks signal failure by throwing
 * AutonomyException codes, and Verify catches them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// Station-issued command authentication. The command is checked against the station device
/// certificate, the trusted doc keys and the supplied revocations. A station command is a request,
/// and this verdict only says the command is genuine, in scope, and current.
/// </summary>
public static class StationCommandVerifier
{
    /// <summary>
    /// Core returns this code when the transport has a chain but no station certificate and the
    /// actor is not the station; the other unsupported shapes get malformed instead.
    /// </summary>
    public const string HumanActor = "human_actor_unsupported";

    public static StationCommandResult Verify(V2Transport t, StationCommandContext ctx)
    {
        DeviceCert station;
        IReadOnlyDictionary<string, object?> env;
        StationOperator? op;
        try
        {
            (station, env, op) = Core(t, ctx);
        }
        catch (AutonomyException e)
        {
            // Core failed, so nothing about the command was proven; Authentic stays false and no
            // envelope, certificate or operator is exposed.
            return new StationCommandResult(false, e.Code);
        }

        // Portable assertions below run over the FULLY authenticated, byte-faithful envelope.
        try
        {
            Policy(station, env, ctx);
        }
        catch (AutonomyException e)
        {
            // Core already proved the command genuine, so callers get the parsed envelope and
            // certificate even though policy refused it.
            return new StationCommandResult(false, e.Code, Authentic: true, env, station, op);
        }

        return new StationCommandResult(true, "", Authentic: true, env, station, op);
    }

    // --- outer envelope: exact field sets ---

    private static readonly Dictionary<string, FieldKind> EnvReq = Schema.Of(
        ("v", FieldKind.Int), ("operationId", FieldKind.Str), ("type", FieldKind.Str),
        ("aud", FieldKind.Str), ("iss", FieldKind.Str), ("brand", FieldKind.Str),
        ("ownerId", FieldKind.Str), ("locationId", FieldKind.Str),
        ("actor", FieldKind.Obj), ("device", FieldKind.Obj), ("target", FieldKind.Obj),
        ("seq", FieldKind.Int), ("deps", FieldKind.Arr), ("baseVersion", FieldKind.StrOrNull),
        ("createdAtMs", FieldKind.Int), ("anchor", FieldKind.ObjOrNull), ("snapshots", FieldKind.Obj),
        ("fact", FieldKind.Bool), ("chain", FieldKind.Arr), ("payloadHash", FieldKind.Str));

    /// <summary>
    /// Order matters for the reported code: version is checked first, then audience, then the exact
    /// field set. For example, v = 3 yields unsupported_version rather than a schema error.
    /// </summary>
    internal static void CheckEnvelope(IReadOnlyDictionary<string, object?> e)
    {
        if (e.TryGetValue("v", out var v) && v is long vl && vl == 2) { }
        else throw AutonomyException.Of("unsupported_version");
        if (JsonFields.Str(e, "aud") != "pos-autonomy-v2") throw AutonomyException.Of("wrong_audience");
        Schema.Check(e, EnvReq);
        var type = JsonFields.Str(e, "type");
        // This accepts any known type, staff actions included; Policy later narrows station
        // commands to the kitchen set.
        if (!PosOps.Contains(type) && !StaffActions.Contains(type)) throw AutonomyException.Of("unknown_type");
        if (!Uuid7.IsMatch(JsonFields.Str(e, "operationId"))) throw AutonomyException.Of("bad_claims");
        var actor = JsonFields.Obj(e, "actor");
        // Each actor kind has its own exact field set, and any other kind is rejected as
        // bad_claims.
        switch (JsonFields.Str(actor, "kind"))
        {
            case "staff":
                Schema.Check(actor, Schema.Of(("kind", FieldKind.Str), ("sub", FieldKind.Str), ("personGeneration", FieldKind.Int)));
                break;
            case "localStaff":
                Schema.Check(actor, Schema.Of(("kind", FieldKind.Str), ("localStaffId", FieldKind.Str),
                    ("personGeneration", FieldKind.Int), ("staffCreateOperationId", FieldKind.Str)));
                break;
            case "station":
                Schema.Check(actor, Schema.Of(("kind", FieldKind.Str), ("installationId", FieldKind.Str),
                    ("deviceEpoch", FieldKind.Int)));
                break;
            default:
                throw AutonomyException.Of("bad_claims");
        }
        Schema.Check(JsonFields.Obj(e, "device"), Schema.Of(("installationId", FieldKind.Str), ("deviceEpoch", FieldKind.Int), ("jkt", FieldKind.Str)));
        Schema.Check(JsonFields.Obj(e, "target"), Schema.Of(("kind", FieldKind.Str), ("id", FieldKind.Str)));
        Schema.Check(JsonFields.Obj(e, "snapshots"), Schema.Of(("rosterVersion", FieldKind.Int), ("revocationsVersion", FieldKind.Int), ("policyVersion", FieldKind.Int)));
        // Anchor may be null, so its fields are only checked when it is an object.
        if (e["anchor"] is Dictionary<string, object?> anchor)
            Schema.Check(anchor, Schema.Of(("serverTimeSec", FieldKind.Int), ("bootId", FieldKind.Str), ("monoMs", FieldKind.Int)));
        // An empty deps array passes; each entry that is present must be a lowercase UUIDv7
        // string.
        foreach (var d in JsonFields.Arr(e, "deps"))
            if (d is not string ds || !Uuid7.IsMatch(ds)) throw AutonomyException.Of("bad_claims");
        var chain = JsonFields.Arr(e, "chain");
        // One or three entries pass here; the station path in Core further requires exactly one.
        if (chain.Count != 1 && chain.Count != 3) throw AutonomyException.Of("bad_claims");
        foreach (var c in chain)
            if (c is not string cs || !Schema.IsB64Hash(cs)) throw AutonomyException.Of("bad_claims");
        if (!Schema.IsB64Hash(JsonFields.Str(e, "payloadHash"))) throw AutonomyException.Of("bad_claims");
    }

    /// <summary>
    /// Only lowercase hex matches, with version nibble 7 and variant 8, 9, a or b, so an uppercase
    /// id fails as bad_claims.
    /// </summary>
    private static readonly Regex Uuid7 =
        new("^[0-9a-f]{8}-[0-9a-f]{4}-7[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", RegexOptions.CultureInvariant);
    public static readonly IReadOnlySet<string> PosOps = new HashSet<string>(StringComparer.Ordinal)
    {
        "order.create", "order.lines.add", "order.lines.update", "order.lines.remove",
        "order.status.set", "order.payment.add", "order.refund.add", "order.refund.noreceipt",
        "order.void", "order.discount.set", "shift.open", "shift.close", "cash.in", "cash.out",
        "clock.in", "clock.out",
    };
    public static readonly IReadOnlySet<string> StaffActions = new HashSet<string>(StringComparer.Ordinal) { "staff.create", "staff.revoke" };

    // --- cryptographic core ---

    private static (DeviceCert, IReadOnlyDictionary<string, object?>, StationOperator?) Core(V2Transport t, StationCommandContext ctx)
    {
        var jws = JwsParser.Parse(t.Cmd, JwsFamily.Device, ["garvora-pos-cmd-v2+jws"]);
        var (jwk, ecp) = EcKeys.ParseJwk(jws.Header["jwk"]);
        if (!EcKeys.VerifyEs256(ecp, jws.SigningInput, jws.Sig)) throw AutonomyException.Of("bad_signature");
        var env = jws.Payload;
        CheckEnvelope(env);
        var kind = JsonFields.Str(JsonFields.Obj(env, "actor"), "kind");
        // Station actors and staff actors with a chain and a station certificate go on. Any other
        // actor kind, and staff without a chain or without a station certificate, end up here.
        if (kind != "station" && (kind != "staff" || !t.HasChain || t.Station.Length == 0))
        {
            if (!t.HasChain || t.Station.Length > 0) throw AutonomyException.Of("malformed");
            throw AutonomyException.Of(HumanActor);
        }

        // path.staffMembership.device: staff/staffDelegation fields must be ABSENT
        if (!t.HasChain || t.Station.Length == 0 || t.Root.Length > 0 || t.Child.Length > 0 || t.HasIssuance || t.DelegationSig.Length > 0)
            throw AutonomyException.Of("malformed");

        // Role is cleared so certificate verification does not filter on role; Policy enforces the
        // kds role afterwards.
        var cert = AutonomyDocs.VerifyDeviceCert(t.Station, ctx.Trust, ctx.Doc with { Role = "" });
        // The signing key's thumbprint must equal the certified jkt, otherwise any key could sign
        // a command under this certificate.
        if (jwk.Thumbprint() != cert.Jkt) throw AutonomyException.Of("wrong_device_key");
        if (JsonFields.Str(env, "iss") != cert.Iss || JsonFields.Str(env, "brand") != cert.Brand
            || JsonFields.Str(env, "ownerId") != cert.OwnerId || JsonFields.Str(env, "locationId") != cert.LocationId)
            throw AutonomyException.Of("scope_mismatch");

        var actor = JsonFields.Obj(env, "actor");
        StationOperator? op = null;
        if (kind == "station")
        {
            // A station actor must name exactly the certified installation and epoch.
            if (JsonFields.Str(actor, "installationId") != cert.InstallationId || JsonFields.Num(actor, "deviceEpoch") != cert.DeviceEpoch)
                throw AutonomyException.Of("actor_mismatch");
        }
        else
        {
            // A staff actor needs a non-empty sub and a generation of at least 1; these become the
            // operator reported in the result.
            if (JsonFields.Str(actor, "sub").Length == 0 || JsonFields.Num(actor, "personGeneration") < 1)
                throw AutonomyException.Of("bad_claims");
            op = new StationOperator(JsonFields.Str(actor, "sub"), JsonFields.Num(actor, "personGeneration"));
        }

        var dev = JsonFields.Obj(env, "device");
        if (JsonFields.Str(dev, "installationId") != cert.InstallationId
            || JsonFields.Num(dev, "deviceEpoch") != cert.DeviceEpoch
            || JsonFields.Str(dev, "jkt") != cert.Jkt)
            throw AutonomyException.Of("device_mismatch");

        var chain = JsonFields.Arr(env, "chain");
        // The chain must hold only this certificate's own hash, binding the envelope to the
        // certificate actually presented.
        if (chain.Count != 1 || chain[0] as string != cert.Hash()) throw AutonomyException.Of("chain_mismatch");

        // The payload text is parsed strictly, JCS-canonicalised and SHA-256 hashed, so key order
        // and whitespace differences do not change the hash that the signed envelope commits to.
        var gp = StrictJson.Parse(Encoding.UTF8.GetBytes(t.PayloadText)) as Dictionary<string, object?>;
        if (gp is null) throw AutonomyException.Of("bad_claims");
        if (B64u.Sha256(Jcs.Canonical(gp)) != JsonFields.Str(env, "payloadHash"))
            throw AutonomyException.Of("payload_mismatch");
        // Fact is a required boolean, and a station command may not claim to be a fact.
        if (env.TryGetValue("fact", out var factObj) && factObj is true) throw AutonomyException.Of("bad_claims");
        return (cert, env, op);
    }

    private static void Policy(DeviceCert c, IReadOnlyDictionary<string, object?> env, StationCommandContext ctx)
    {
        if (c.Role != "kds") throw AutonomyException.Of("device_role");
        var created = JsonFields.Num(env, "createdAtMs");
        // Allows up to 120 000 ms of clock skew: received at 1 000 000 ms permits createdAtMs up
        // to 1 120 000.
        if (created > ctx.ReceivedAtMs + 120_000) throw AutonomyException.Of("created_in_future");
        // Nbf and Exp are in seconds, so createdAtMs must lie in [Nbf·1000, Exp·1000).
        if (created < c.Nbf * 1000) throw AutonomyException.Of("not_yet_valid");
        if (created >= c.Exp * 1000) throw AutonomyException.Of("created_after_exp");
        // Commands may still sync until 365 days after expiry; with Exp = 1 000 000 s, the cut-off
        // is 32 536 000 000 ms.
        if (ctx.ReceivedAtMs > (c.Exp + 365L * 86_400) * 1000) throw AutonomyException.Of("sync_window_closed");
        CheckRevocations(env, ctx);
        // Fail closed: only the STATION role set may use a device credential; any other known op is no right.
        if (!StationRoles.KitchenTypes.Contains(JsonFields.Str(env, "type"))) throw AutonomyException.Of("no_right");
    }

    /// <summary>
    /// Every supplied revocation is examined before deciding, so the verdict does not depend on
    /// their order.
    /// </summary>
    private static void CheckRevocations(IReadOnlyDictionary<string, object?> env, StationCommandContext ctx)
    {
        // only independently valid revocations that target this device of THIS location count
        var dev = JsonFields.Obj(env, "device");
        var inst = JsonFields.Str(dev, "installationId");
        var epoch = JsonFields.Num(dev, "deviceEpoch");
        var headVersion = JsonFields.Num(JsonFields.Obj(env, "snapshots"), "revocationsVersion");
        bool fatal = false, unknown = false;
        // Null revocations are treated as none.
        foreach (var rinput in ctx.Revocations ?? Array.Empty<RevocationInput>())
        {
            AutonomyRevocation r;
            try { r = AutonomyDocs.VerifyRevocation(rinput.Token, ctx.Trust, ctx.Doc); }
            catch (AutonomyException) { continue; }   // not independently valid: sees nothing
            if (!r.RevokesDevice(JsonFields.Str(env, "locationId"), inst, epoch)) continue;
            // Once both the bridge position and a non-negative durable position are known,
            // position decides: bridge 10 with durable 12 is ignored, and 12 with 12 is fatal.
            if (ctx.BridgePos is { } bp && rinput.DurablePos is { } dp && dp >= 0)
            {
                if (bp < dp) continue;                // command is durably BEFORE this cut
                fatal = true;
                continue;
            }
            // Without positions, the envelope's revocationsVersion decides: head 5 with revocation
            // version 5 is fatal, while head 4 is unknown.
            if (headVersion >= r.Version) fatal = true;
            else unknown = true;                      // position not YET PROVEN by downloaded history
        }
        // Revoked takes precedence over unknown when both occur.
        if (fatal) throw AutonomyException.Of("revoked");
        if (unknown) throw AutonomyException.Of("revocation_order_unknown");
    }
}

/// <summary>Outcome of <see cref="StationCommandVerifier.Verify"/>; <c>Authentic</c> is set once the
/// signature, certificate and envelope checked out, even if a policy check then failed.</summary>
public sealed record StationCommandResult(
    bool Ok, string Code, bool Authentic = false,
    IReadOnlyDictionary<string, object?>? Envelope = null,
    DeviceCert? Station = null, StationOperator? Operator = null);

/// <summary>
/// The staff member a station command acts for; it is null when the station itself is the actor.
/// </summary>
public sealed record StationOperator(string Sub, long PersonGeneration);

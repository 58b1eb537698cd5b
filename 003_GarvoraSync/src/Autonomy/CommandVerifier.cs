/*
 * Verifies signed point-of-sale commands together with the grant chains that authorize them.
 * Verify sends each command either to the station verifier or to Core. Core checks the cloud root
 * grant, then either a delegated leaf grant or a delegation co-signature, and binds the envelope's
 * scope, actor, device, chain hashes and payload hash to those grants. VerifyCommand then runs the
 * known-station, time, revocation and rights checks in that order. Issuance proofs and staff
 * revoke operations are commands themselves, so they are re-verified by recursive VerifyCommand
 * calls with revocations and bridge position cleared.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Sync.Autonomy;

/// <summary>Verifies cashier-edge commands and their offline authority chains.</summary>
public static class CommandVerifier
{
    /// <summary>
    /// Accepts only lowercase hyphenated UUIDs whose version digit is 1 to 8 and whose variant
    /// digit is 8, 9, a or b; CheckStaffCreate applies it to localStaffId.
    /// </summary>
    static readonly Regex Uuid = new("^[0-9a-f]{8}-[0-9a-f]{4}-[1-8][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Core passes this to the post-checks; Actor is the same object as Root unless a leaf grant
    /// was verified.
    /// </summary>
    sealed record Verified(Jws Cmd, IReadOnlyDictionary<string, object> Env, IReadOnlyDictionary<string, object> Payload, Grant Root, Grant Actor);

    /// <summary>
    /// Exceptions that escape VerifyCommand become a failed result with Authentic false and no
    /// envelope. These come from parsing, signature, envelope, Core and unauthenticated station
    /// failures. Failures in the later checks come back from VerifyCommand as Authentic true
    /// instead.
    /// </summary>
    public static CommandResult Verify(PosTransport t, CommandContext ctx)
    {
        try { return VerifyCommand(t, ctx, true); }
        catch (AutonomyException e) { return new CommandResult(false, e.Code, Array.Empty<string>(), null, null, false); }
    }

    /// <summary>Verifies a station.v0 cloud Grant root followed by its opaque staff leaf branch.</summary>
    public static Grant VerifyLeaf(PosChain chain, CommandContext ctx)
    {
        // LeafPath needs a child token and later an issuance proof, so a chain without a child
        // cannot take this path.
        if (chain.Child.Length == 0) throw AutonomyException.Of("malformed");
        // The root is verified first because VerifyChild checks the leaf against the root's
        // delegation key and time bounds.
        var root = CashierDocs.VerifyRootGrant(chain.Root, ctx.Trust, ctx.Doc);
        return LeafPath(chain, root, ctx);
    }

    /// <summary>
    /// The identity half of command authority: verifies the station chain and the leaf branch — signatures, scope,
    /// epoch, lifetime and revocations — for the fail-closed rejoin command stop (docs/adr/0045, 0046, 0029).
    /// It deliberately proves no payload JWS, delegation, issuance proof or command-only window: after an offline
    /// period a command is re-evaluated only by recency and a live parent (ADR 0037, 0046).
    /// </summary>
    public static ActorChain VerifyActorChain(PosChain ch, CommandContext ctx, long nowMs)
    {
        // The clock is pinned into the context so the nested issuance-proof verification inside
        // LeafPath judges its sync window against the same nowMs.
        ctx = ctx with { ReceivedAtMs = nowMs };
        var station = CashierDocs.VerifyRootGrant(ch.Root, ctx.Trust, ctx.Doc);
        var actor = station;
        // Without a child the station grant is itself the actor, and a dangling issuance proof
        // with no child is treated as malformed.
        if (ch.Child.Length > 0) actor = LeafPath(ch, station, ctx);
        else if (ch.Issuance is not null) throw AutonomyException.Of("malformed");
        // Reference equality decides whether one or two grants go through the time checks.
        var grants = actor == station ? new[] { station } : new[] { station, actor };
        foreach (var g in grants)
            if (nowMs < g.Nbf * 1000 - 120000) throw AutonomyException.Of("not_yet_valid");
        foreach (var g in grants)
            if (nowMs >= g.Exp * 1000) throw AutonomyException.Of("expired");
        foreach (var rv in ctx.Revocations ?? Array.Empty<PosRevocationInput>())
        {
            // Inputs that fail to verify come back null and are skipped. Unlike CheckRevocations,
            // there is no ordering test here, so any applicable revocation rejects. The location,
            // installation and epoch come from the actor grant, not from an envelope.
            var revocation = LoadRevocation(rv, ctx);
            if (revocation is not null && revocation.Applies(station, actor, actor.LocationId, actor.InstallationId, actor.DeviceEpoch))
                throw AutonomyException.Of("revoked");
        }
        return new ActorChain(station, actor);
    }

    /// <summary>Verifies a v2 Device-signed replenishment PoP; the actor is its session binding.</summary>
    public static DevicePop VerifySessionPoP(string tok) => VerifyPop(tok, Schema.Of(
        ("challenge", FieldKind.Str), ("grantHash", FieldKind.Str), ("realm", FieldKind.Str), ("iat", FieldKind.Int)));

    /// <summary>
    /// The token carries its own public JWK, so the result binds the payload to that key's
    /// thumbprint rather than to any grant. The schema is checked only after the signature
    /// verifies.
    /// </summary>
    internal static DevicePop VerifyPop(string tok, IReadOnlyDictionary<string, FieldKind> req)
    {
        var ws = JwsParser.Parse(tok, JwsFamily.Device, new[] { "garvora-pos-pop-v2+jws" });
        var (jwk, ec) = EcKeys.ParseJwk(ws.Header["jwk"]);
        // ES256 in JWS uses the raw 64-byte r||s form, so a signature of any other length is
        // rejected with its own code before verification.
        if (ws.Sig.Length != 64) throw AutonomyException.Of("bad_signature_encoding");
        if (!EcKeys.VerifyEs256(ec, ws.SigningInput, ws.Sig)) throw AutonomyException.Of("bad_signature");
        Schema.Check(ws.Payload, req);
        return new DevicePop(jwk, jwk.Thumbprint(), ws.Payload);
    }

    // v2 single-grant command path. Revocations are the station command stop (ADR 0045); the delegation's
    // issuance proof is not recency-tested (ADR 0046).
    static CommandResult VerifyCommand(PosTransport t, CommandContext ctx, bool withRevocations)
    {
        // The command is signed by a key named in its own header. Core later ties that key to a
        // grant by comparing its thumbprint with actor.Jkt.
        var cmd = JwsParser.Parse(t.Cmd, JwsFamily.Device, new[] { "garvora-pos-cmd-v2+jws" });
        var (jwk, ec) = EcKeys.ParseJwk(cmd.Header["jwk"]);
        if (!EcKeys.VerifyEs256(ec, cmd.SigningInput, cmd.Sig)) throw AutonomyException.Of("bad_signature");
        var env = cmd.Payload;
        StationCommandVerifier.CheckEnvelope(env);
        // Either signal selects the station path. When Chain is null, the lifted comparison is
        // false, so only the envelope's actor kind can select it.
        var isStation = JsonFields.Str(JsonFields.Obj(env, "actor"), "kind") == "station" || t.Chain?.Station.Length > 0;
        if (isStation) return StationPath(t, ctx);
        // Core failures are not caught here, so Verify reports them as unauthenticated.
        var ver = Core(t, ctx, cmd, jwk, env);
        var facts = new List<string>();
        try
        {
            // The checks run in a fixed order and the first throw wins. Facts are kept only when
            // every check passes, and they come only from the revocation and rights checks.
            CheckKnownStations(ver, ctx);
            CheckTime(ver, ctx);
            // Nested proof verifications pass false so that loading a revocation never recurses
            // into revocation loading.
            if (withRevocations) facts.AddRange(CheckRevocations(ver, ctx));
            facts.AddRange(CheckRights(ver, ctx));
        }
        catch (AutonomyException e)
        {
            // The envelope and actor are returned with Authentic true so callers can see who sent
            // the rejected command.
            return new CommandResult(false, e.Code, Array.Empty<string>(), ver.Env, ver.Actor, true);
        }
        return new CommandResult(true, "", facts, ver.Env, ver.Actor, true);
    }

    static CommandResult StationPath(PosTransport t, CommandContext ctx)
    {
        var ch = t.Chain;
        // A missing chain becomes empty strings, the issuance proof shrinks to a presence flag,
        // and the last argument records whether any chain was sent.
        var tt = new V2Transport(t.Cmd, t.PayloadText, ch?.Station ?? "", ch?.Root ?? "", ch?.Child ?? "",
            ch?.Issuance is not null, t.DelegationSig, ch is not null);
        // Only token-based revocations are forwarded; staff-operation revocations, which have no
        // token, play no part in station commands.
        var revs = (ctx.Revocations ?? Array.Empty<PosRevocationInput>())
            .Where(r => r.Token.Length > 0)
            .Select(r => new RevocationInput(r.Token, r.DurablePos))
            .ToList();
        var sc = StationCommandVerifier.Verify(tt, new StationCommandContext(ctx.Trust, ctx.Doc, ctx.ReceivedAtMs,
            revs, ctx.BridgePos));
        // A rejection that is also not authentic is thrown so Verify reports it with Authentic
        // false; authentic rejections are returned as results.
        if (!sc.Authentic && !sc.Ok) throw AutonomyException.Of(sc.Code);
        // The station path has no actor grant and produces no facts.
        return new CommandResult(sc.Ok, sc.Code, Array.Empty<string>(), sc.Envelope, null, sc.Authentic, sc.Station);
    }

    static Verified Core(PosTransport t, CommandContext ctx, Jws cmd, EcJwk jwk, IReadOnlyDictionary<string, object> env)
    {
        // Staff commands need a chain with a root and must not carry a station token.
        var ch = t.Chain ?? throw AutonomyException.Of("malformed");
        if (ch.Station.Length > 0) throw AutonomyException.Of("malformed");
        var root = CashierDocs.VerifyRootGrant(ch.Root, ctx.Trust, ctx.Doc);
        var type = JsonFields.Str(env, "type");
        Grant actor = root;
        // Expected envelope chain: [root hash] when the root acts, or [root hash, SHA-256 of the
        // issuance command token, leaf hash] when a leaf acts.
        var chainHashes = new List<string> { root.Hash() };
        // Types in Rights.StaffActions act directly under the root with a delegation co-signature
        // and may not use a leaf grant.
        if (Rights.StaffActions.Contains(type)) {
            if (ch.Child.Length > 0) throw AutonomyException.Of("depth_exceeded");
            var d = root.Delegation;
            if (d is null || !d.Actions.Contains(type)) throw AutonomyException.Of("delegation_not_granted");
            VerifyDelegationSig(t.DelegationSig, cmd, d);
        } else if (ch.Child.Length > 0) {
            // Other types with a child act under the leaf; without a child the root acts.
            actor = LeafPath(ch, root, ctx);
            // Issuance is non-null here because LeafPath throws bad_issuance_proof when it is
            // missing.
            chainHashes.Add(B64u.Sha256(ch.Issuance!.Cmd));
            chainHashes.Add(actor.Hash());
        }

        // Binds the self-declared signing key to the acting grant.
        if (jwk.Thumbprint() != actor.Jkt) throw AutonomyException.Of("wrong_device_key");
        // iss is compared with the root, the rest with the actor; VerifyChild already forced the
        // leaf's brand, owner and location to equal the root's.
        if (JsonFields.Str(env, "iss") != root.Iss || JsonFields.Str(env, "brand") != actor.Brand ||
            JsonFields.Str(env, "ownerId") != actor.OwnerId || JsonFields.Str(env, "locationId") != actor.LocationId)
            throw AutonomyException.Of("scope_mismatch");
        var envActor = JsonFields.Obj(env, "actor");
        if (JsonFields.Num(envActor, "personGeneration") != actor.PersonGeneration) throw AutonomyException.Of("actor_mismatch");
        // Delegated leaf grants identify local staff by id and creating operation; other grants
        // must name kind staff and the matching sub.
        if (actor.Delegated) {
            if (JsonFields.Str(envActor, "kind") != "localStaff" || JsonFields.Str(envActor, "localStaffId") != actor.LocalStaffId ||
                JsonFields.Str(envActor, "staffCreateOperationId") != actor.StaffCreateOperationId)
                throw AutonomyException.Of("actor_mismatch");
        } else {
            if (JsonFields.Str(envActor, "kind") != "staff" || JsonFields.Str(envActor, "sub") != actor.Sub)
                throw AutonomyException.Of("actor_mismatch");
        }
        var envDev = JsonFields.Obj(env, "device");
        if (JsonFields.Str(envDev, "installationId") != actor.InstallationId || JsonFields.Num(envDev, "deviceEpoch") != actor.DeviceEpoch
            || JsonFields.Str(envDev, "jkt") != actor.Jkt)
            throw AutonomyException.Of("device_mismatch");
        var chain = JsonFields.Arr(env, "chain");
        if (chain.Count != chainHashes.Count) throw AutonomyException.Of("chain_mismatch");
        // Compared element by element in order; non-string entries are treated as empty strings.
        for (var i = 0; i < chain.Count; i++) if ((chain[i] as string ?? "") != chainHashes[i]) throw AutonomyException.Of("chain_mismatch");

        // The payload travels as separate text and must be a JSON object. Its JCS canonical form
        // is hashed, so reformatting the text keeps payloadHash valid but any change of value
        // breaks it.
        var p = StrictJson.Parse(Encoding.UTF8.GetBytes(t.PayloadText)) as Dictionary<string, object>;
        if (p is null) throw AutonomyException.Of("bad_claims");
        if (B64u.Sha256(Jcs.Canonical(p)) != JsonFields.Str(env, "payloadHash"))
            throw AutonomyException.Of("payload_mismatch");
        return new Verified(cmd, env, p, root, actor);
    }

    // The delegation's Staff/Device signature must cover this exact command payload integer-for-integer — no offline
    // grace (ADR 0046). The grant's issuance time is no signature-time proxy.
    static void VerifyDelegationSig(string tok, Jws cmd, Delegation d)
    {
        // An empty token fails before parsing, and any parse failure collapses into the same code.
        if (tok.Length == 0) throw AutonomyException.Of("bad_delegation_signature");
        Jws ds;
        try { ds = JwsParser.Parse(tok, JwsFamily.Delegated, new[] { "garvora-pos-staffop-v2+jws" }); }
        catch (AutonomyException) { throw AutonomyException.Of("bad_delegation_signature"); }
        // The co-signature must be over the identical payload bytes as the command, signed by the
        // delegation key that its header jkt names.
        if (JsonFields.Str(ds.Header, "jkt") != d.Jkt || ds.PayloadB64 != cmd.PayloadB64 ||
            !EcKeys.VerifyEs256(d.Pub, ds.SigningInput, ds.Sig))
            throw AutonomyException.Of("bad_delegation_signature");
    }

    /// <summary>
    /// The caller has already checked that the root has a delegation, whose key must have signed
    /// the child.
    /// </summary>
    static Grant VerifyChild(string tok, Grant root)
    {
        var ws = JwsParser.Parse(tok, JwsFamily.Delegated, new[] { "garvora-pos-delegated-v2+jwt" });
        var d = root.Delegation!;
        if (JsonFields.Str(ws.Header, "jkt") != d.Jkt || !EcKeys.VerifyEs256(d.Pub, ws.SigningInput, ws.Sig))
            throw AutonomyException.Of("bad_delegation_signature");
        var p = ws.Payload;
        // A child that carries its own delegation could delegate further, so it is refused as too
        // deep.
        if (p.ContainsKey("delegation")) throw AutonomyException.Of("depth_exceeded");
        if (JsonFields.Str(p, "iss") != "garvora:local") throw AutonomyException.Of("wrong_issuer");
        if (JsonFields.Str(p, "aud") != "pos-autonomy-v2") throw AutonomyException.Of("wrong_audience");
        // v must be stored as the integer 2; any other stored type fails.
        if (!p.TryGetValue("v", out var v) || v is not long lv || lv != 2) throw AutonomyException.Of("unsupported_version");
        Schema.Check(p, CashierDocs.ChildReq);
        if (JsonFields.Str(p, "brand") != root.Brand || JsonFields.Str(p, "ownerId") != root.OwnerId ||
            JsonFields.Str(p, "locationId") != root.LocationId)
            throw AutonomyException.Of("scope_mismatch");
        var child = CashierDocs.GrantFields(p, true);
        child.Jws = ws;
        // Rights must stay inside the delegation ceiling, and the role and device triples must be
        // listed in the delegation.
        if (!child.Rights.Within(d.Ceiling)) throw AutonomyException.Of("rights_widened");
        if (!d.Roles.Contains(new RoleRef(child.RoleId, child.RoleVersion, child.RightsHash)))
            throw AutonomyException.Of("role_version_unknown");
        if (!d.Devices.Contains(new DeviceRef(child.InstallationId, child.Jkt, child.DeviceEpoch)))
            throw AutonomyException.Of("device_not_allowed");
        // The child's iat must fall in [root.Nbf, root.Exp).
        if (child.Iat < root.Nbf || child.Iat >= root.Exp) throw AutonomyException.Of("child_after_parent_exp");
        // Also caps the sync tail. With root Exp 1000 and SyncUntil 1600 the tail is 600; a child
        // with Exp 900 and SyncUntil 1600 has a tail of 700 and is rejected, though each bound
        // alone fits.
        if (child.Nbf < root.Nbf || child.Exp > root.Exp || child.SyncUntil > root.SyncUntil || child.SyncUntil - child.Exp > root.SyncUntil - root.Exp)
            throw AutonomyException.Of("child_outlives_parent");
        // Pins the child to this exact root by jti and hash.
        if (child.ParentJti != root.Jti || child.ParentHash != root.Hash()) throw AutonomyException.Of("parent_mismatch");
        return child;
    }

    /// <summary>
    /// Requires a root delegation allowing staff.create, verifies the child, then verifies the
    /// staff.create command it claims to come from and cross-checks the child against that command.
    /// </summary>
    static Grant LeafPath(PosChain chain, Grant root, CommandContext ctx)
    {
        var d = root.Delegation;
        if (d is null || !d.Actions.Contains("staff.create")) throw AutonomyException.Of("delegation_not_granted");
        var leaf = VerifyChild(chain.Child, root);
        // ADR 0046: the cloud-issuance proof is exactly the parent open's JWS pair. The wire names no full command
        // token (its payload may carry a session token), so the bridge and offline proofs are bit-identical — both
        // verified as a stand-alone CashierOpen by the same method.
        var prior = chain.Issuance ?? throw AutonomyException.Of("bad_issuance_proof");
        // The proof gets a root-only chain, so it is verified as a root-actor command and cannot
        // itself lean on a leaf.
        var proof = prior with { Chain = new PosChain(chain.Root, null, "", "") };
        // The nested run clears revocations and the bridge position but keeps ReceivedAtMs, so the
        // proof's own sync window still applies. Any failure maps to bad_issuance_proof.
        CommandResult res;
        // A structurally broken issuance proof is a chain defect, not an offline-readiness fact.
        try { res = VerifyCommand(proof, ctx with { Revocations = Array.Empty<PosRevocationInput>(), BridgePos = null }, false); }
        catch (AutonomyException) { throw AutonomyException.Of("bad_issuance_proof"); }
        if (!res.Ok || JsonFields.Str(res.Envelope, "type") != "staff.create") throw AutonomyException.Of("bad_issuance_proof");
        IReadOnlyDictionary<string, object> p;
        // Core has already parsed this payload for the proof, and the empty fallback would only
        // make the checks below report issuance_mismatch.
        try { p = StrictJson.Parse(Encoding.UTF8.GetBytes(prior.PayloadText)) as Dictionary<string, object> ?? JsonFields.Empty; }
        catch (AutonomyException) { p = JsonFields.Empty; }
        var staff = JsonFields.Obj(p, "staff");
        var devices = CashierDocs.ParseDeviceRefs(JsonFields.Arr(p, "devices")) ?? new List<DeviceRef>();
        // Each leaf field must equal its source in the staff.create envelope or payload. The
        // leaf's Exp and SyncUntil may be shorter than the payload's but not longer.
        // IssuanceEventHash matches the middle chain hash Core expects.
        if (leaf.StaffCreateOperationId != JsonFields.Str(res.Envelope, "operationId") ||
            leaf.IssuanceEventHash != B64u.Sha256(prior.Cmd) || leaf.LocalStaffId != JsonFields.Str(p, "localStaffId") ||
            leaf.PersonGeneration != JsonFields.Num(p, "personGeneration") || leaf.RoleId != JsonFields.Str(staff, "roleId") ||
            leaf.RoleVersion != JsonFields.Num(staff, "roleVersion") || leaf.RightsHash != JsonFields.Str(p, "rightsHash") ||
            leaf.StaffRecordHash != B64u.Sha256(Jcs.Canonical(staff)) ||
            !devices.Contains(new DeviceRef(leaf.InstallationId, leaf.Jkt, leaf.DeviceEpoch)) ||
            leaf.Exp > JsonFields.Num(p, "exp") || leaf.SyncUntil > JsonFields.Num(p, "syncUntil"))
            throw AutonomyException.Of("issuance_mismatch");
        return leaf;
    }

    static void CheckTime(Verified v, CommandContext ctx)
    {
        // createdAtMs is claimed by the sender and may run up to 120000 ms ahead of receipt.
        var created = JsonFields.Num(v.Env, "createdAtMs");
        if (created > ctx.ReceivedAtMs + 120000) throw AutonomyException.Of("created_in_future");
        var grants = v.Actor != v.Root ? new[] { v.Root, v.Actor } : new[] { v.Root };
        // Creation must fall in [Nbf*1000, Exp*1000) of every grant, with no skew.
        foreach (var g in grants) if (created < g.Nbf * 1000) throw AutonomyException.Of("not_yet_valid");
        foreach (var g in grants) if (created >= g.Exp * 1000) throw AutonomyException.Of("created_after_exp");
        // Uses receipt time: with SyncUntil 5000, receipt at 5,000,000 ms passes and 5,000,001
        // fails.
        foreach (var g in grants) if (ctx.ReceivedAtMs > g.SyncUntil * 1000) throw AutonomyException.Of("sync_window_closed");
    }

    static void CheckKnownStations(Verified v, CommandContext ctx)
    {
        var stations = ctx.Stations;
        // Without a station list this check is skipped.
        if (stations is null || stations.Count == 0) return;
        // Certificates are verified with the role cleared so every role is accepted. Certificates
        // that fail are skipped, and those with a role other than pos are recorded.
        var dc = ctx.Doc with { Role = "" };
        var other = new List<DeviceRef>();
        // A device matches on the same installation with either the same epoch or the same key, so
        // rotating only one of the two does not escape the match.
        bool OnStation(string inst, string jkt, long epoch) => other.Any(o => o.InstallationId == inst && (o.DeviceEpoch == epoch || o.Jkt == jkt));
        foreach (var st in stations) {
            DeviceCert c;
            try { c = AutonomyDocs.VerifyDeviceCert(st, ctx.Trust, dc); } catch (AutonomyException) { continue; }
            if (c.Role != "pos") other.Add(new DeviceRef(c.InstallationId, c.Jkt, c.DeviceEpoch));
        }
        // Both grants and every device listed in their delegations must be off those devices; when
        // the actor is the root it is simply checked twice.
        foreach (var g in new[] { v.Root, v.Actor }) {
            if (OnStation(g.InstallationId, g.Jkt, g.DeviceEpoch)) throw AutonomyException.Of("device_role");
            var d = g.Delegation;
            if (d is not null) foreach (var dv in d.Devices)
                if (OnStation(dv.InstallationId, dv.Jkt, dv.DeviceEpoch)) throw AutonomyException.Of("device_role");
        }
    }

    /// <summary>
    /// Sorts each applicable revocation into one ordered before the command (known) or one of
    /// unknown order.
    /// </summary>
    static List<string> CheckRevocations(Verified v, CommandContext ctx)
    {
        var env = v.Env;
        var dev = JsonFields.Obj(env, "device");
        var instId = JsonFields.Str(dev, "installationId");
        var epoch = JsonFields.Num(dev, "deviceEpoch");
        var seq = JsonFields.Num(env, "seq");
        var snaps = JsonFields.Obj(env, "snapshots");
        var localFrontier = JsonFields.Num(snaps, "revocationsVersion");
        var pendingKnown = false;
        var pendingUnknown = false;
        foreach (var input in ctx.Revocations ?? Array.Empty<PosRevocationInput>()) {
            var f = LoadRevocation(input, ctx);
            if (f is null || !f.Applies(v.Root, v.Actor, JsonFields.Str(env, "locationId"), instId, epoch)) continue;
            // With both positions known, a revocation made durable after the bridge position is
            // ignored. With bridge 10, a revocation at 12 is skipped, while one at 10 rejects.
            if (ctx.BridgePos is { } pos && f.DurablePos >= 0) {
                if (pos < f.DurablePos) continue;
                pendingKnown = true;
                continue;
            }
            // Otherwise a cloud revocation is known when the command's snapshot frontier has
            // reached its version. A staff-op revocation is known when it came from the same
            // installation and epoch at a lower seq: revoke seq 7 with command seq 8 is known,
            // command seq 7 is unknown.
            if (f.Cloud && localFrontier >= f.Version) pendingKnown = true;
            else if (!f.Cloud && f.IssuerInst == instId && f.IssuerEpoch == epoch && seq > f.IssuerSeq) pendingKnown = true;
            else pendingUnknown = true;
        }
        if (pendingKnown) throw AutonomyException.Of("revoked");
        // Known order always rejects. Unknown order becomes a fact only when the envelope sets
        // fact to true.
        if (pendingUnknown && v.Env.GetValueOrDefault("fact") is true) return new List<string> { "revocation_order_unknown" };
        if (pendingUnknown) throw AutonomyException.Of("revocation_order_unknown");
        return new List<string>();
    }

    internal static RevocationFact? LoadRevocation(PosRevocationInput input, CommandContext ctx)
    {
        // A missing durable position is stored as -1, which CheckRevocations treats as absent.
        long durablePos = input.DurablePos ?? -1;
        if (input.Token.Length > 0) {
            try {
                var r = AutonomyDocs.VerifyRevocation(input.Token, ctx.Trust, ctx.Doc);
                // A device-targeted cloud revocation carries no person subject.
                var subject = r.TargetKind == "device" ? Person.None : new Person(r.TargetKind, r.TargetId);
                return new RevocationFact(r.Id, true, r.Version, subject, r.Device, r.Generation, r.LocationId, "", 0, 0, durablePos);
            } catch (AutonomyException) { return null; }
        }
        var op = input.StaffOp;
        if (op is null) return null;
        CommandResult res;
        // A staff revoke operation is a full command, verified without revocations to avoid
        // recursion; anything that fails or is not an accepted staff.revoke is ignored.
        try { res = VerifyCommand(op, ctx with { Revocations = Array.Empty<PosRevocationInput>(), BridgePos = null }, false); }
        catch (AutonomyException) { return null; }
        if (!res.Ok || JsonFields.Str(res.Envelope, "type") != "staff.revoke") return null;
        var env = res.Envelope;
        IReadOnlyDictionary<string, object> p;
        try { p = StrictJson.Parse(Encoding.UTF8.GetBytes(op.PayloadText)) as Dictionary<string, object> ?? JsonFields.Empty; }
        catch (AutonomyException) { p = JsonFields.Empty; }
        var target = CashierDocs.ParsePerson(p.GetValueOrDefault("target")) ?? Person.None;
        var dev = JsonFields.Obj(env, "device");
        // Location scope limits the revocation to the issuing envelope's location, while account
        // scope leaves it empty. The issuer's installation, epoch and seq are kept for ordering.
        return new RevocationFact(JsonFields.Str(env, "operationId"), false, 0, target, "", JsonFields.Num(p, "targetGeneration"),
            JsonFields.Str(p, "scope") == "location" ? JsonFields.Str(env, "locationId") : "",
            JsonFields.Str(dev, "installationId"), JsonFields.Num(dev, "deviceEpoch"), JsonFields.Num(env, "seq"), durablePos);
    }

    static List<string> CheckRights(Verified v, CommandContext ctx)
    {
        var env = v.Env;
        var p = v.Payload;
        // Requires a non-negative integer; a missing, negative or non-integer value is bad_claims.
        long Need(string k) => p.GetValueOrDefault(k) is long lv && lv >= 0 ? lv : throw AutonomyException.Of("bad_claims");
        var type = JsonFields.Str(env, "type");
        switch (type) {
            // These two types are validated structurally and never consult the actor's rights.
            case "staff.create": CheckStaffCreate(v); return new List<string>();
            case "staff.revoke": CheckStaffRevoke(v, ctx); return new List<string>();
        }
        var r = v.Actor.Rights;
        // The non-short-circuit | evaluates every clause, but each Need sits behind its own type
        // test via &&, so only the matching amount is required. A refund of 5000 against
        // maxRefundMinor 3000 is over.
        var over = !r.Ops.Contains(type)
            | (type == "order.refund.add" && (Need("amountMinor") > r.Limit("maxRefundMinor") || (p.GetValueOrDefault("noReceipt") is true && !r.Ops.Contains("order.refund.noreceipt"))))
            | (type == "order.discount.set" && Need("discountBp") > r.Limit("maxDiscountBp"))
            | (type == "cash.out" && Need("amountMinor") > r.Limit("maxCashOutMinor"));
        if (!over) return new List<string>();
        // An over-limit command with fact true is kept as a fact instead of being refused.
        if (env.GetValueOrDefault("fact") is true) return new List<string> { "rights_exceeded_fact" };
        throw AutonomyException.Of("no_right");
    }

    static void CheckStaffCreate(Verified v)
    {
        var p = v.Payload;
        var root = v.Root;
        // The root is expected to carry a delegation here.
        var d = root.Delegation!;
        Schema.Check(p, Schema.Of(("localStaffId", FieldKind.Str), ("personGeneration", FieldKind.Int), ("staff", FieldKind.Obj), ("rights", FieldKind.Obj), ("rightsHash", FieldKind.Str), ("devices", FieldKind.Arr), ("exp", FieldKind.Int), ("syncUntil", FieldKind.Int), ("pinVersion", FieldKind.Int)));
        var staff = JsonFields.Obj(p, "staff");
        Schema.Check(staff, Schema.Of(("name", FieldKind.Str), ("email", FieldKind.Str), ("roleId", FieldKind.Str), ("roleVersion", FieldKind.Int), ("locationId", FieldKind.Str)));
        // localStaffId must match the UUID pattern, and personGeneration and pinVersion start at
        // 1.
        if (!Uuid.IsMatch(JsonFields.Str(p, "localStaffId")) || JsonFields.Num(p, "personGeneration") < 1 || JsonFields.Num(p, "pinVersion") < 1)
            throw AutonomyException.Of("bad_claims");
        var devices = CashierDocs.ParseDeviceRefs(JsonFields.Arr(p, "devices")) ?? throw AutonomyException.Of("bad_claims");
        var rights = Rights.Parse(p["rights"]);
        // The declared rightsHash must equal the recomputed hash, because the role lookup below
        // and later leaf checks rely on it.
        if (rights.Hash() != JsonFields.Str(p, "rightsHash")) throw AutonomyException.Of("bad_rights_hash");
        if (JsonFields.Str(staff, "locationId") != root.LocationId) throw AutonomyException.Of("scope_mismatch");
        if (!rights.Within(d.Ceiling)) throw AutonomyException.Of("rights_widened");
        if (!d.Roles.Contains(new RoleRef(JsonFields.Str(staff, "roleId"), JsonFields.Num(staff, "roleVersion"), JsonFields.Str(p, "rightsHash"))))
            throw AutonomyException.Of("role_version_unknown");
        foreach (var r in devices) if (!d.Devices.Contains(r)) throw AutonomyException.Of("device_not_allowed");
        var exp = JsonFields.Num(p, "exp");
        var child = JsonFields.Num(p, "syncUntil");
        // With root Exp 1000 and SyncUntil 1600: exp 1200 fails, and exp 900 with syncUntil 1400
        // passes (tail 500 ≤ 600). exp*1000 must also lie after createdAtMs.
        if (exp > root.Exp || child > root.SyncUntil || exp > child || child - exp > root.SyncUntil - root.Exp || exp * 1000 <= JsonFields.Num(v.Env, "createdAtMs"))
            throw AutonomyException.Of("child_outlives_parent");
    }

    static void CheckStaffRevoke(Verified v, CommandContext ctx)
    {
        var p = v.Payload;
        var d = v.Root.Delegation!;
        Schema.Check(p, Schema.Of(("target", FieldKind.Obj), ("targetGeneration", FieldKind.Int), ("scope", FieldKind.Str), ("reason", FieldKind.StrAny), ("observedFrontier", FieldKind.Int)));
        var target = CashierDocs.ParsePerson(p["target"]);
        // The target must parse and targetGeneration starts at 1.
        if (target is null || JsonFields.Num(p, "targetGeneration") < 1) throw AutonomyException.Of("bad_claims");
        var scope = JsonFields.Str(p, "scope");
        if (scope != "location" && scope != "account") throw AutonomyException.Of("bad_claims");
        // The root's owner cannot be revoked as staff.
        if (target.Kind == "staff" && target.Id == v.Root.OwnerId) throw AutonomyException.Of("cannot_revoke_owner");
        // Account-wide revocation needs the delegation's AccountScope.
        if (scope == "account" && !d.AccountScope) throw AutonomyException.Of("scope_exceeded");
        // Checked only when a roster is supplied and the target is staff. Roster entries whose
        // role is missing from the role map are not tested against the ceiling.
        if (ctx.Roster.Length > 0 && target.Kind == "staff") {
            Roster r;
            try { r = CashierDocs.VerifyRoster(ctx.Roster, ctx.Trust, ctx.Doc); }
            catch (AutonomyException) { throw AutonomyException.Of("bad_roster"); }
            foreach (var rp in r.People)
                if (rp.Person == target && r.Roles.TryGetValue(Roster.RoleKey(rp.RoleId, rp.RoleVersion), out var rr)
                    && !rr.Within(d.Ceiling)) throw AutonomyException.Of("target_above_ceiling");
        }
    }
}

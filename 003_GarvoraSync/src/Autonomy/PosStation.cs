/*
 * Keeps a point-of-sale station's persisted state and gates operator sign-in and command signing
 * on it. That state covers the scope binding, certificate and trust, bundle documents,
 * revocations, staff kits, PIN throttle and clock. Every change builds a new immutable
 * PosStationState with `with` and hands it to Save, which swaps State and writes JSON through the
 * store. The usual order is Bind, then AcceptCertificate (which makes Binding non-null), then
 * InstallBundle, then Unlock to open a Session, and then SignCommand. Documents are verified
 * against a context built from the current state and the wall clock, and AutonomyException codes
 * become PosStationException or refusal results.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Garvora.Sync.Autonomy;

/// <summary>Local POS state.</summary>
public sealed record PosStationState
{
    public int V { get; init; } = 1;
    public string Iss { get; init; } = "";
    public string Brand { get; init; } = "";
    public string OwnerId { get; init; } = "";
    public string LocationId { get; init; } = "";
    public string InstallationId { get; init; } = "";
    public string DeviceJkt { get; init; } = "";
    public long DeviceEpoch { get; init; }
    public string KeyLevel { get; init; } = "";
    public string Certificate { get; init; } = "";
    public string Trust { get; init; } = "";
    /// <summary>
    /// Each stored version is passed as StoredVersion when the next document of that kind is
    /// verified.
    /// </summary>
    public long TrustVersion { get; init; }
    public string Policy { get; init; } = "";
    public long PolicyVersion { get; init; }
    public string Roster { get; init; } = "";
    public long RosterVersion { get; init; }
    /// <summary>
    /// Holds cloud revocation tokens, which are replaced wholesale from StationRevocations.Tokens.
    /// LocalRevocations holds raw peer strings capped at MaxLocalRevocations.
    /// </summary>
    public IReadOnlyList<string> Revocations { get; init; } = Array.Empty<string>();
    public long RevocationsVersion { get; init; }
    public long BundleVersion { get; init; }
    public long BundleExp { get; init; }
    public long BundleSyncUntil { get; init; }
    /// <summary>
    /// Has one entry per verified root grant from the last installed bundle. Its Pin is the matched
    /// package, or "" when the bundle had none.
    /// </summary>
    public IReadOnlyList<PosPersonGrant> People { get; init; } = Array.Empty<PosPersonGrant>();
    public IReadOnlyList<LocalStaffKit> LocalStaff { get; init; } = Array.Empty<LocalStaffKit>();
    public IReadOnlyList<LocalStaffKit> OutgoingKits { get; init; } = Array.Empty<LocalStaffKit>();
    public IReadOnlyList<string> LocalRevocations { get; init; } = Array.Empty<string>();
    /// <summary>
    /// A throttle snapshot that Unlock restores each time and saves after every checked attempt, so
    /// delays and lockouts survive a restart.
    /// </summary>
    public PinCounterState PinCounter { get; init; } = new();
    public PosClockState Clock { get; init; } = new();
}

public sealed class PosStationException(string code) : Exception(code)
{
    /// <summary>
    /// Holds the same text as the exception message, so callers can switch on it.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>
/// The POS station: its device key, its binding to one location, the cloud documents it was
/// given (certificate, trust, revocations, catalog bundle) and the clock it trusts. Every change
/// is written through the store at once, so a restart resumes where the station stood.
/// </summary>
public sealed class PosStation
{
    /// <summary>The most local revocations kept; beyond it the oldest is dropped.</summary>
    private const int MaxLocalRevocations = 1024;

    private readonly IPosStationStore _store;
    private readonly IPosClock _clock;
    /// <summary>
    /// Guards the swap in Save and the read-check-save steps of the locked methods. C# locks are
    /// reentrant, so those methods may call Save while holding it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// A fresh station starts with no Session; only State is restored. A null or empty store value,
    /// or a null deserialization result, gives a default state.
    /// </summary>
    public PosStation(IPosStationStore store, IPosKeyring keyring, IPosClock? clock = null)
    {
        _store = store;
        Keyring = keyring;
        _clock = clock ?? SystemPosClock.Instance;
        var json = _store.Load();
        State = string.IsNullOrEmpty(json) ? new PosStationState()
            : JsonSerializer.Deserialize<PosStationState>(json, PosStateJson.Options) ?? new PosStationState();
    }

    public IPosKeyring Keyring { get; }

    public PosStationState State { get; private set; }

    /// <summary>The signed-in operator; null while the station is locked.</summary>
    public PosOperatorSession? Session { get; private set; }

    /// <summary>The scope the device certificate binds; null until a certificate is accepted.</summary>
    public StationBinding? Binding
    {
        get
        {
            var s = State;
            // Binding is derived from whether a certificate is held. Bind clears the certificate
            // on a scope change, so Binding stays null until AcceptCertificate runs again.
            return s.Certificate.Length == 0 ? null
                : new StationBinding(s.Iss, s.Brand, s.OwnerId, s.LocationId, s.InstallationId, s.DeviceEpoch);
        }
    }

    public IStationKey? DeviceKey() => Keyring.DeviceKey();

    /// <summary>Binds the station to a scope and creates its device key if it has none. A new scope
    /// drops the certificate of the old one.</summary>
    public StationBinding Bind(string iss, string brand, string ownerId, string locationId, string installationId)
    {
        var key = Keyring.DeviceKeyOrCreate();
        var s = State;
        // Comparing the key thumbprint means a device key replaced in the keyring also counts as a
        // changed scope, even with identical ids.
        bool same = s.Iss == iss && s.Brand == brand && s.OwnerId == ownerId && s.LocationId == locationId
            && s.InstallationId == installationId && s.DeviceJkt == key.Jwk.Thumbprint();
        // The old certificate and epoch are kept only when nothing changed. Otherwise both are
        // reset to "" and 0.
        Save(s with
        {
            Iss = iss, Brand = brand, OwnerId = ownerId, LocationId = locationId, InstallationId = installationId,
            DeviceJkt = key.Jwk.Thumbprint(), KeyLevel = key.Level,
            Certificate = same ? s.Certificate : "",
            DeviceEpoch = same ? s.DeviceEpoch : 0,
        });
        // The epoch is read back from the saved state, so it is 0 after any scope change.
        return new StationBinding(iss, brand, ownerId, locationId, installationId, State.DeviceEpoch);
    }

    /// <summary>Accepts the cloud's answer to registration. The trust bundle must verify under its own
    /// keys; the certificate must verify under that bundle and name this installation and device key.</summary>
    public void AcceptCertificate(string certificate, string trust, IReadOnlyList<string> revocations)
    {
        var s = State;
        // DeviceJkt is set only by Bind, so Bind must precede this call.
        if (s.DeviceJkt.Length == 0) throw new PosStationException("not_bound");
        try
        {
            var set = TrustOf(trust);
            var trustDoc = AutonomyDocs.VerifyDoc("trust", trust, set, Ctx(s) with { StoredVersion = s.TrustVersion });
            // The certificate is checked twice: as a device certificate for the POS role, and as a
            // generic "device" document.
            var cert = AutonomyDocs.VerifyDeviceCert(certificate, set, Ctx(s) with { Role = StationRoles.Pos });
            AutonomyDocs.VerifyDoc("device", certificate, set, Ctx(s));
            // The certificate must name the installation and key thumbprint that Bind stored.
            if (cert.InstallationId != s.InstallationId || cert.Jkt != s.DeviceJkt)
                throw new PosStationException("wrong_device");
            // Revocations are checked under the new trust set. Their tokens and highest version
            // replace the stored ones in the same save as the certificate.
            var revs = new StationRevocations(revocations, set, Ctx(s));
            Save(s with
            {
                Certificate = certificate, Trust = trust, TrustVersion = JsonFields.Num(trustDoc, "bundleVersion"),
                DeviceEpoch = cert.DeviceEpoch, Revocations = revs.Tokens, RevocationsVersion = revs.MaxVersion,
            });
        }
        catch (AutonomyException e) { throw new PosStationException(e.Code); }
    }

    /// <summary>Re-anchors the trusted clock to the cloud's time.</summary>
    public void ResyncClock(long serverTimeSec)
    {
        var c = State.Clock;
        // The cloud reference is in milliseconds, so 1700000000 seconds becomes 1700000000000.
        // When Apply denies the reference, nothing is saved and the call returns quietly.
        var (guard, deny) = ClockGuard.Apply(c.Guard(), Observe(), new ClockReference("cloud", serverTimeSec * 1000));
        if (deny.Length > 0) return;
        // A successful re-anchor clears the stored Uncertain status.
        Save(State with { Clock = c.With(guard) with { ServerTimeSec = serverTimeSec, Uncertain = "" } });
    }

    /// <summary>Records the cloud's time without re-anchoring the clock.</summary>
    public void ObserveServerTime(long serverTimeSec) =>
        Save(State with { Clock = State.Clock with { ServerTimeSec = serverTimeSec } });

    /// <summary>Installs a catalog bundle: each page must match the hash the manifest lists for it, and
    /// every document on a page must verify under the station's trust; each person's PIN package is kept with their
    /// grant. An older bundle is refused.</summary>
    public PosInstallResult InstallBundle(string manifestJson, IReadOnlyList<byte[]> pages)
    {
        var s = State;
        // Nothing is read or verified until a certificate binds the station.
        if (Binding is null) return new PosInstallResult(false, "not_provisioned");
        try
        {
            var manifest = StrictJson.TryParseObject(manifestJson) ?? throw AutonomyException.Of("bad_manifest");
            long version = JsonFields.Num(manifest, "bundleVersion");
            // An equal version is accepted, so a reinstall of the same bundle goes through. A
            // lower one is refused and reports the current version.
            if (version < s.BundleVersion) return new PosInstallResult(false, "rollback", s.BundleVersion);
            var hashes = JsonFields.Arr(manifest, "pages");
            // The manifest must list exactly one hash per page.
            if (hashes.Count != pages.Count) return new PosInstallResult(false, "bad_pages");
            var set = TrustOf(s.Trust);
            // Changes build up in `next` and are saved only after every page passes. Any early
            // return or exception leaves State untouched.
            var next = s with
            {
                BundleVersion = version, BundleExp = JsonFields.Num(manifest, "exp"),
                BundleSyncUntil = JsonFields.Num(manifest, "syncUntil"),
            };
            var people = new List<PosPersonGrant>();
            // Keyed by person key, so a later page's package for the same person replaces an
            // earlier one.
            var pins = new Dictionary<string, string>(StringComparer.Ordinal);
            // Starts from the stored tokens, so new revocations merge with the old ones.
            var revs = new StationRevocations(s.Revocations, set, Ctx(s));
            for (int i = 0; i < pages.Count; i++)
            {
                // A manifest entry may be an object with a sha256 field or a bare string. Any
                // other shape gives null, which can never equal a page hash.
                var want = hashes[i] is Dictionary<string, object?> h ? JsonFields.Str(h, "sha256") : hashes[i] as string;
                if (want != B64u.Sha256(pages[i])) return new PosInstallResult(false, "bad_page_hash");
                var page = StrictJson.Parse(pages[i]) as Dictionary<string, object?> ?? throw AutonomyException.Of("bad_page");
                // Policy and roster are optional on each page. If several pages carry one, the
                // last wins, but each is checked against the stored version, not against an
                // earlier page's.
                if (page.GetValueOrDefault("policy") is string policy)
                {
                    var p = AutonomyDocs.VerifyDoc("policy", policy, set, Ctx(s) with { StoredVersion = s.PolicyVersion });
                    next = next with { Policy = policy, PolicyVersion = JsonFields.Num(p, "policyVersion") };
                }
                if (page.GetValueOrDefault("roster") is string roster)
                {
                    var r = CashierDocs.VerifyRoster(roster, set, Ctx(s) with { StoredVersion = s.RosterVersion });
                    next = next with { Roster = roster, RosterVersion = r.Version };
                }
                // Non-string array entries are skipped by OfType.
                foreach (var g in (page.GetValueOrDefault("grants") as IReadOnlyList<object?> ?? []).OfType<string>())
                {
                    var grant = CashierDocs.VerifyRootGrant(g, set, Ctx(s));
                    // The raw grant token is kept so Unlock can verify it again later.
                    people.Add(new PosPersonGrant(grant.Person.Kind, grant.Person.Id, g));
                }
                foreach (var r in (page.GetValueOrDefault("revocations") as IReadOnlyList<object?> ?? []).OfType<string>())
                    revs.Accept(r, set, Ctx(s));
                foreach (var pin in (page.GetValueOrDefault("pins") as IReadOnlyList<object?> ?? []).OfType<string>())
                    pins[Pin.VerifyPackage(pin, set, Ctx(s)).Person.Key] = pin;
            }
            // People is rebuilt from this bundle alone, so grant holders missing from it drop out.
            // Each person gets the package matched by key, or "".
            people = [.. people.Select(g => g with { Pin = pins.GetValueOrDefault(new Person(g.Kind, g.Id).Key, "") })];
            Save(next with { People = people, Revocations = revs.Tokens, RevocationsVersion = revs.MaxVersion });
            return new PosInstallResult(true, "", version);
        }
        catch (AutonomyException e) { return new PosInstallResult(false, e.Code); }
    }

    /// <summary>Verifies and keeps a cloud revocation; true only when it is new and trusted.</summary>
    public bool AcceptCloudRevocation(string token)
    {
        lock (_lock)
        {
            var s = State;
            // Without trust the token cannot be checked, so it is refused without throwing.
            if (s.Trust.Length == 0) return false;
            TrustSet set;
            try { set = TrustOf(s.Trust); } catch (AutonomyException) { return false; }
            var revs = new StationRevocations(s.Revocations, set, Ctx(s));
            // Accept returns false for a token that is a duplicate or fails verification, and
            // nothing is saved then.
            if (!revs.Accept(token, set, Ctx(s))) return false;
            // Math.Max keeps the stored version from going down.
            Save(s with { Revocations = revs.Tokens, RevocationsVersion = Math.Max(s.RevocationsVersion, revs.MaxVersion) });
            return true;
        }
    }

    /// <summary>Keeps a staff-signed local revocation heard from a peer, so it travels on; it is
    /// verified where a command is checked against it. True when it was new.</summary>
    public bool AcceptRevocation(string revocation)
    {
        lock (_lock)
        {
            var s = State;
            // Empty strings and exact duplicates are ignored.
            if (revocation.Length == 0 || s.LocalRevocations.Contains(revocation)) return false;
            // TakeLast caps the list. With 1024 already held, appending a 1025th drops the oldest.
            Save(s with { LocalRevocations = [.. s.LocalRevocations.Append(revocation).TakeLast(MaxLocalRevocations)] });
            return true;
        }
    }

    /// <summary>Keeps a local staff kit issued for this installation.</summary>
    public void AcceptKit(LocalStaffKit kit)
    {
        lock (_lock)
        {
            var s = State;
            // Kits for another installation are silently ignored. For a given LocalStaffId, the
            // first kit kept wins.
            if (kit.InstallationId != s.InstallationId || s.LocalStaff.Any(k => k.LocalStaffId == kit.LocalStaffId)) return;
            Save(s with { LocalStaff = [.. s.LocalStaff, kit] });
        }
    }

    /// <summary>Signs an operator in with their PIN: their PIN package (a grant holder's, verified under the trust;
    /// a local staff member's, under the delegation that issued it), the throttle kept in the state, then the PIN.
    /// A right PIN opens <see cref="Session"/>.</summary>
    public PosUnlockResult Unlock(Person person, string pin)
    {
        lock (_lock)
        {
            var s = State;
            if (Binding is null) return new PosUnlockResult.Refused("not_provisioned");
            PinPackage pkg;
            PosOperatorSession session;
            // Milliseconds are kept for the session start, and seconds drive the throttle and
            // expiry. For example, 1700000123456 ms gives now = 1700000123.
            long nowMs = _clock.WallMs(), now = nowMs / 1000;
            try
            {
                var set = TrustOf(s.Trust);
                var ctx = Ctx(s);
                // Grant holders are looked up first, so a localStaff person who also appears in
                // People takes this branch.
                if (s.People.FirstOrDefault(g => g.Kind == person.Kind && g.Id == person.Id) is { } held)
                {
                    if (held.Pin.Length == 0) return new PosUnlockResult.Refused("pin_not_set");
                    AutonomyDocs.VerifyDoc("grant", held.Grant, set, ctx);
                    var grant = CashierDocs.VerifyRootGrant(held.Grant, set, ctx);
                    pkg = Pin.VerifyPackage(held.Pin, set, ctx);
                    // The package must name this person and carry the grant's person generation. A
                    // generation-3 package against a grant at 4 is refused.
                    if (pkg.Person != person || pkg.Generation != grant.PersonGeneration)
                        return new PosUnlockResult.Refused("pin_generation");
                    // Operators lists every People entry, so this finds the name and role from the
                    // roster, or the fallbacks.
                    var op = Operators().First(o => o.Person == person);
                    // For a grant holder, the one grant serves as both the session's Grant and its
                    // Root.
                    session = new PosOperatorSession(person, op.Name, op.RoleId, new AuthorChain(held.Grant), grant, grant, nowMs);
                }
                else if (person.Kind == "localStaff" && s.LocalStaff.FirstOrDefault(k => k.LocalStaffId == person.Id) is { } kit)
                {
                    var root = CashierDocs.VerifyRootGrant(kit.AdminRoot, set, ctx);
                    // The child token is parsed as a delegated JWS of the one type listed. Its
                    // payload becomes the leaf grant, with the parsed token attached.
                    var child = JwsParser.Parse(kit.Child, JwsFamily.Delegated, ["garvora-pos-delegated-v2+jwt"]);
                    var leaf = CashierDocs.GrantFields(child.Payload, true);
                    leaf.Jws = child;
                    // Only an admin root that carries a delegation can stand behind a local staff
                    // kit.
                    if (root.Delegation is null) return new PosUnlockResult.Refused("delegation_not_granted");
                    pkg = PosCommands.VerifyDelegatedPin(kit.Pin, root.Delegation, leaf);
                    // Expiry is inclusive. With Exp 1000 and now 1000, the result is already
                    // expired.
                    if (now >= leaf.Exp) return new PosUnlockResult.Refused("expired");
                    // A local session signs with a three-part author chain. Its Grant is the leaf
                    // and its Root is the admin grant.
                    session = new PosOperatorSession(person, kit.Name, kit.RoleId,
                        new AuthorChain(kit.AdminRoot, PosWire.Decode(kit.Issuance), kit.Child), leaf, root, nowMs);
                }
                else return new PosUnlockResult.Refused("pin_not_set");
            }
            catch (AutonomyException e) { return new PosUnlockResult.Refused(e.Code); }
            var counter = new PinCounter();
            counter.Restore(s.PinCounter);
            // Blocking is checked before the PIN format and the PIN itself. A blocked person gets
            // Locked or Delayed, and no attempt is counted.
            if (counter.Blocked(now, person.Key) is { } blocked)
                return blocked.Result == PinCounter.ResLocked
                    ? new PosUnlockResult.Locked(blocked.Until) : new PosUnlockResult.Delayed(blocked.Until);
            // A malformed PIN is refused without counting an attempt or saving.
            if (!Pin.IsFormat(pin)) return new PosUnlockResult.Refused("pin_format");
            bool ok;
            try { Pin.Check(pkg, pin); ok = true; }
            catch (AutonomyException) { ok = false; }
            // Right and wrong attempts are both recorded and saved before the result is returned.
            counter.Attempt(new PinAttempt(now, person.Key, ok));
            Save(State with { PinCounter = counter.Snapshot() });
            if (!ok) return new PosUnlockResult.Wrong(counter.NextAllowedOf(person.Key), counter.LockedUntilOf(person.Key));
            // Session changes only on success. A failed unlock leaves any earlier session in
            // place.
            Session = session;
            return new PosUnlockResult.Ok(session);
        }
    }

    /// <summary>Signs the operator out: the station is locked until the next PIN.</summary>
    public void Lock() => Session = null;

    /// <summary>Signs a v2 command as the signed-in operator, on the trusted clock. A command
    /// that is not a fact is refused while the clock is untrusted. A staff create intent is signed as
    /// <c>staff.create</c> with the operator's delegation key; its committed effect keeps the new person's kit.</summary>
    public PosSignedCommand SignCommand(PosV2Request request, long seq, string operationId)
    {
        // The checks run in this order: provisioning, then signed-in operator, then device key.
        var b = Binding ?? throw new PosStationException("not_provisioned");
        var session = Session ?? throw new PosStationException("locked");
        var device = DeviceKey() ?? throw new PosStationException("key_lost");
        var create = request.Staff as PosStaffIntent.Create;
        // Create is the only staff intent kind signed. Any other kind is rejected.
        if (request.Staff is not null && create is null) throw new PosStationException("staff_intent_unsupported");
        var here = new DeviceRef(b.InstallationId, device.Jwk.Thumbprint(), b.DeviceEpoch);
        // The staff intent is validated before the clock is assessed, so a bad intent never
        // touches the clock state.
        var staff = create is null ? null : NewStaffOf(create, session, here);
        // The key is looked up only when the session has a delegation, which local-author sessions
        // never do.
        var delegationKey = session.Delegation is null ? null : Keyring.DelegationKey(session.PersonKey);
        if (staff is not null && delegationKey is null) throw new PosStationException("delegation_key_missing");
        var obs = Observe();
        var guard = State.Clock.Guard();
        var verdict = ClockGuard.Assess(guard, obs);
        // Admit weighs the clock verdict against whether the request is a fact. A refusal throws
        // the status code.
        var (apply, status) = ClockGuard.Admit(verdict, request.Fact);
        if (!apply) throw new PosStationException(status);
        // The advanced high-water mark and the uncertainty status are saved before signing. They
        // stay saved even if signing later throws.
        Save(State with { Clock = State.Clock.With(guard with { HwmMs = verdict.HwmMs }) with { Uncertain = ClockStatuses.Uncertain(verdict.Status) } });
        var s = State;
        // A staff create replaces the request's type and target with staff.create and the new
        // localStaff id. A null body is signed as an empty V2Body.
        var spec = staff is null
            ? new V2CommandSpec(operationId, request.Type, request.TargetKind, request.TargetId, seq,
                verdict.StampMs, (request.Body ?? new V2Body("")).ToMap(), request.Deps, request.BaseVersion, request.Fact)
            : new V2CommandSpec(operationId, "staff.create", "localStaff", staff.LocalStaffId, seq, verdict.StampMs,
                PosCommands.StaffCreatePayload(b.LocationId, staff), request.Deps, request.BaseVersion, request.Fact);
        // A time anchor is attached only once a cloud time has been seen (ServerTimeSec > 0).
        var anchor = s.Clock.ServerTimeSec > 0 ? new TimeAnchor(s.Clock.ServerTimeSec, obs.BootId, obs.MonoMs) : null;
        var transport = PosCommands.Sign(device, b, session.Author,
            new Snapshots(s.RosterVersion, s.RevocationsVersion, s.PolicyVersion), anchor, spec, delegationKey);
        Action? effect = null;
        if (staff is not null)
        {
            // The new PIN verifier uses 16 random salt bytes and 100000 iterations. Both are
            // recorded in the delegated PIN package.
            var salt = RandomNumberGenerator.GetBytes(16);
            const int iterations = 100_000;
            var kit = new LocalStaffKit(staff.LocalStaffId, staff.Name, staff.Email, staff.Role.RoleId, staff.Role.RoleVersion,
                staff.PersonGeneration, session.Author.Root, PosWire.Encode(transport),
                PosCommands.Child(session.Author.Root, transport, delegationKey!, here, s.PolicyVersion, Guid.NewGuid().ToString()),
                PosCommands.DelegatedPin(delegationKey!, b.Brand, b.OwnerId, staff.LocalStaffId, staff.PersonGeneration,
                    staff.PinVersion, operationId, salt, iterations, Pin.Verifier(create!.Pin, salt, iterations),
                    verdict.StampMs / 1000, Guid.NewGuid().ToString()),
                b.InstallationId, verdict.StampMs);
            // The kit is stored only when the caller runs the effect. Its installation id matches
            // the station's, so AcceptKit keeps it unless the id already exists.
            effect = () => AcceptKit(kit);
        }
        return new PosSignedCommand(transport, PosWire.Encode(transport), verdict.StampMs, [], effect, session,
            verdict.Status);
    }

    /// <summary>The person a staff create intent adds: a position the operator's delegation may assign, at the
    /// rights the roster gives it, on this till, for as long as the operator's own grant runs.</summary>
    private NewStaff NewStaffOf(PosStaffIntent.Create c, PosOperatorSession session, DeviceRef here)
    {
        // The operator's delegation must list staff.create among its actions.
        if (session.Delegation is not { } d || !d.Actions.Contains("staff.create"))
            throw new PosStationException("delegation_not_granted");
        if (!Pin.IsFormat(c.Pin)) throw new PosStationException("pin_format");
        var s = State;
        Roster roster;
        // The roster is verified afresh here. Its failure codes surface as PosStationException.
        try { roster = CashierDocs.VerifyRoster(s.Roster, TrustOf(s.Trust), Ctx(s)); }
        catch (AutonomyException e) { throw new PosStationException(e.Code); }
        // The role must be one the delegation may assign and must exist in the roster at that
        // exact id and version.
        if (!d.Roles.Contains(c.Role) || !roster.Roles.TryGetValue(Roster.RoleKey(c.Role.RoleId, c.Role.RoleVersion), out var rights))
            throw new PosStationException("role_version_unknown");
        // The roster rights for that role must fit inside the delegation's ceiling.
        if (!rights.Within(d.Ceiling)) throw new PosStationException("rights_widened");
        // Name and email are trimmed, and the new person gets a fresh GUID. Devices default to
        // this till alone. Exp and SyncUntil copy the operator's root grant.
        return new NewStaff(Guid.NewGuid().ToString(), c.Name.Trim(), c.Email.Trim(), c.Role, rights.Raw,
            c.Devices ?? [here], session.Root.Exp, session.Root.SyncUntil);
    }

    /// <summary>Can the station open, operate and close: provisioning, key, bundle, clock and device
    /// revocation in one answer.</summary>
    public PosStationReadiness Readiness()
    {
        var s = State;
        var key = DeviceKey();
        bool provisioned = Binding is not null;
        long autonomyDays = 0;
        // autonomyDays is read from the stored policy payload without verifying it here. It stays
        // 0 when no policy is held.
        if (s.Policy.Length > 0) autonomyDays = JsonFields.Num(JwsParser.PayloadOf(s.Policy), "autonomyDays");
        var ops = Operators();
        bool revoked = false;
        // Revocation is checked only once provisioned. If trust parsing or verification fails,
        // revoked stays false.
        if (provisioned)
        {
            try
            {
                revoked = new StationRevocations(s.Revocations, TrustOf(s.Trust), Ctx(s))
                    .IsDeviceRevoked(s.LocationId, s.InstallationId, s.DeviceEpoch);
            }
            catch (AutonomyException) { }
        }
        // The key-mismatch flag is true when provisioned and the current key's thumbprint differs
        // from DeviceJkt, including when the key is missing.
        return new PosStationReadiness(
            provisioned, key is not null, provisioned && key?.Jwk.Thumbprint() != s.DeviceJkt, s.KeyLevel,
            s.BundleVersion, s.BundleExp, s.BundleSyncUntil, autonomyDays, ops.Count,
            [.. ops.Where(o => !o.PinReady).Select(o => o.Person.Key)],
            [.. ops.Where(o => o.CanDelegate).Select(o => o.Person.Key)],
            [.. ops.Where(o => o.CanDelegate && Keyring.DelegationKey(o.Person.Key) is null).Select(o => o.Person.Key)],
            s.Clock.Uncertain, revoked);
    }

    /// <summary>The people who may operate this station: the bundle's grant holders, named from the
    /// roster, and the local staff issued here.</summary>
    public IReadOnlyList<PosOperator> Operators()
    {
        var s = State;
        var names = new Dictionary<string, RosterPerson>(StringComparer.Ordinal);
        // The roster only supplies names. If it is missing or fails verification, the fallbacks
        // below are used.
        if (s.Roster.Length > 0)
        {
            try
            {
                foreach (var p in CashierDocs.VerifyRoster(s.Roster, TrustOf(s.Trust), Ctx(s)).People) names[p.Person.Key] = p;
            }
            catch (AutonomyException) { }
        }
        var list = new List<PosOperator>();
        foreach (var g in s.People)
        {
            var person = new Person(g.Kind, g.Id);
            names.TryGetValue(person.Key, out var rp);
            var claims = JwsParser.PayloadOf(g.Grant);
            // The name falls back to the id, and the role to the grant's roleId claim. CanDelegate
            // is true when the grant payload has a delegation claim, read without verification
            // here.
            list.Add(new PosOperator(person, rp?.Name ?? g.Id, rp?.RoleId ?? JsonFields.Str(claims, "roleId"),
                g.Pin.Length > 0, false, claims.ContainsKey("delegation")));
        }
        foreach (var k in s.LocalStaff)
            list.Add(new PosOperator(new Person("localStaff", k.LocalStaffId), k.Name, k.RoleId, k.Pin.Length > 0, true, false));
        return list;
    }

    private ClockObs Observe() => new(_clock.WallMs(), _clock.MonoMs(), _clock.BootId());

    /// <summary>
    /// Documents are checked at the raw wall-clock second, not at the guarded clock's stamp.
    /// </summary>
    private DocContext Ctx(PosStationState s) =>
        new(s.Iss, s.Brand, s.OwnerId, s.LocationId, _clock.WallMs() / 1000);

    /// <summary>The issuer keys a trust bundle carries.</summary>
    private static TrustSet TrustOf(string trust) =>
        AutonomyDocs.ParseTrustKeys(JsonFields.Arr(JwsParser.PayloadOf(trust), "keys"));

    /// <summary>
    /// State is swapped before the store write, and both happen under _lock, so no other Save
    /// interleaves between them.
    /// </summary>
    private void Save(PosStationState s)
    {
        lock (_lock)
        {
            State = s;
            _store.Save(JsonSerializer.Serialize(s, PosStateJson.Options));
        }
    }
}

/*
 * Verifies cloud-signed root grant and roster tokens for one brand, owner and location, and turns
 * their payloads into Grant and Roster values. Any failure is thrown as an AutonomyException code.
 * Both public verify methods follow the same order: AutonomyDocs.CloudPrefix checks the typed JWS,
 * Schema.Check checks the payload fields, BindScope ties the payload to the DocContext, and then
 * the nested parts are parsed. The internal helpers GrantFields, ParseDeviceRefs and BindScope
 * hold the shared field, scope and time-window rules.
 */
using System.Security.Cryptography;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// Overlay grant/root documents plus evidence-roster verification, over the JWS base.
/// </summary>
public static class CashierDocs
{
	/// <summary>
	/// Claims that both grant schemas need. Root grants add sub, and child grants add the
	/// staff-creation fields and a link to their parent.
	/// </summary>
	static readonly (string, FieldKind)[] GrantCommon =
	{
		("v", FieldKind.Int), ("iss", FieldKind.Str), ("aud", FieldKind.Str), ("brand", FieldKind.Str),
		("ownerId", FieldKind.Str), ("locationId", FieldKind.Str), ("personGeneration", FieldKind.Int),
		("roleId", FieldKind.Str), ("roleVersion", FieldKind.Int), ("rights", FieldKind.Obj),
		("rightsHash", FieldKind.Str), ("installationId", FieldKind.Str), ("deviceEpoch", FieldKind.Int),
		("cnf", FieldKind.Obj), ("iat", FieldKind.Int), ("nbf", FieldKind.Int), ("exp", FieldKind.Int),
		("syncUntil", FieldKind.Int), ("policyVersion", FieldKind.Int), ("jti", FieldKind.Str),
	};

	/// <summary>
	/// The optional delegation claim is kept apart in RootOpt and passed as the optional schema in
	/// VerifyRootGrant.
	/// </summary>
	static readonly Dictionary<string, FieldKind> RootReq = Schema.Of(GrantCommon
		.Concat([("sub", FieldKind.Str)]).ToArray());
	/// <summary>
	/// Child grants name a local staff record and point to their parent through parentJti and
	/// parentHash, instead of carrying sub.
	/// </summary>
	internal static readonly Dictionary<string, FieldKind> ChildReq = Schema.Of(GrantCommon
		.Concat([
			("localStaffId", FieldKind.Str), ("staffCreateOperationId", FieldKind.Str), ("issuanceEventHash", FieldKind.Str),
			("staffRecordHash", FieldKind.Str), ("parentJti", FieldKind.Str), ("parentHash", FieldKind.Str),
		]).ToArray());
	static readonly Dictionary<string, FieldKind> RootOpt = Schema.Of([("delegation", FieldKind.Obj)]);

	internal static List<DeviceRef>? ParseDeviceRefs(IReadOnlyList<object?> a)
	{
		// Null means failure to callers. An empty array is treated the same as a bad entry, and
		// ParseDelegation turns either one into bad_claims.
		if (a.Count == 0) return null;
		var list = new List<DeviceRef>(a.Count);
		foreach (var v in a)
		{
			// Each entry must match exactly the three-field schema, carry a jkt shaped like a
			// base64 hash, and have an epoch of at least 1. One bad entry rejects the whole list;
			// it is not skipped.
			if (v is not Dictionary<string, object?> m ||
				Schema.Code(m, Schema.Of([
					("installationId", FieldKind.Str), ("jkt", FieldKind.Str), ("deviceEpoch", FieldKind.Int),
				])) != null ||
				!Schema.IsB64Hash(JsonFields.Str(m, "jkt")) || JsonFields.Num(m, "deviceEpoch") < 1) return null;
			list.Add(new(JsonFields.Str(m, "installationId"), JsonFields.Str(m, "jkt"), JsonFields.Num(m, "deviceEpoch")));
		}
		return list;
	}

	static Delegation ParseDelegation(IReadOnlyDictionary<string, object?> m)
	{
		Schema.Check(m, Schema.Of([
			("jwk", FieldKind.Obj), ("jkt", FieldKind.Str), ("actions", FieldKind.Arr),
			("roles", FieldKind.Arr), ("ceiling", FieldKind.Obj), ("devices", FieldKind.Arr),
			("maxDepth", FieldKind.Int), ("accountScope", FieldKind.Bool),
		]));
		// Only a depth of 1 is accepted, so 0 or 2 fails. This matches VerifyRootGrant, which
		// refuses a delegated token with depth_exceeded.
		if (JsonFields.Num(m, "maxDepth") != 1)
			throw AutonomyException.Of("bad_claims");  // depth semantic
		var (jwk, parameters) = EcKeys.ParseJwk(m["jwk"]);
		// The stated jkt must equal the thumbprint computed from the embedded key, so it cannot
		// name a different key.
		if (jwk.Thumbprint() != JsonFields.Str(m, "jkt")) throw AutonomyException.Of("bad_jkt");
		var actions = Rights.SortedUniqueStrings(JsonFields.Arr(m, "actions"));
		// Both a null result and an empty action list are refused.
		if (actions == null || actions.Count == 0) throw AutonomyException.Of("bad_claims");
		var aset = new HashSet<string>(StringComparer.Ordinal);
		foreach (var a in actions)
		{
			// An unknown action fails the whole delegation; it is not dropped.
			if (!Rights.StaffActions.Contains(a)) throw AutonomyException.Of("unknown_op");
			aset.Add(a);
		}
		var ceiling = Rights.Parse(m["ceiling"]);
		var specs = JsonFields.Arr(m, "roles");
		if (specs.Count == 0) throw AutonomyException.Of("bad_claims");
		var roles = new List<RoleRef>();
		foreach (var r in specs)
		{
			// Role entries follow the same pattern as device entries: an exact schema, a
			// hash-shaped rightsHash and a version of at least 1.
			if (r is not Dictionary<string, object?> o ||
				Schema.Code(o, Schema.Of([("roleId", FieldKind.Str), ("roleVersion", FieldKind.Int), ("rightsHash", FieldKind.Str)])) != null ||
				!Schema.IsB64Hash(JsonFields.Str(o, "rightsHash")) || JsonFields.Num(o, "roleVersion") < 1)
				throw AutonomyException.Of("bad_claims");
			roles.Add(new(JsonFields.Str(o, "roleId"), JsonFields.Num(o, "roleVersion"), JsonFields.Str(o, "rightsHash")));
		}
		var devices = ParseDeviceRefs(JsonFields.Arr(m, "devices")) ?? throw AutonomyException.Of("bad_claims");
		// accountScope counts as set only when the value is the boolean true.
		return new Delegation(jwk, parameters, jwk.Thumbprint(), aset, roles, ceiling, devices,
			m.GetValueOrDefault("accountScope") is true);
	}

	internal static Grant GrantFields(IReadOnlyDictionary<string, object?> p, bool delegated)
	{
		var cnf = JsonFields.Obj(p, "cnf");
		// The payload schema has already been checked by the caller, so these lines only enforce
		// the value rules: the cnf shape, a hash-shaped jkt, and generation, role version and
		// epoch of at least 1.
		if (Schema.Code(cnf, Schema.Of([("jkt", FieldKind.Str)])) != null || !Schema.IsB64Hash(JsonFields.Str(cnf, "jkt")) ||
			JsonFields.Num(p, "personGeneration") < 1 || JsonFields.Num(p, "roleVersion") < 1 ||
			JsonFields.Num(p, "deviceEpoch") < 1)
			throw AutonomyException.Of("bad_claims");
		var rights = Rights.Parse(p["rights"]);
		// The declared rightsHash must equal the hash recomputed from the parsed rights.
		if (rights.Hash() != JsonFields.Str(p, "rightsHash")) throw AutonomyException.Of("bad_rights_hash");
		var g = new Grant
		{
			Delegated = delegated,
			Iss = JsonFields.Str(p, "iss"), Brand = JsonFields.Str(p, "brand"), OwnerId = JsonFields.Str(p, "ownerId"),
			LocationId = JsonFields.Str(p, "locationId"), Sub = JsonFields.Str(p, "sub"),
			LocalStaffId = JsonFields.Str(p, "localStaffId"),
			PersonGeneration = JsonFields.Num(p, "personGeneration"), RoleId = JsonFields.Str(p, "roleId"),
			RoleVersion = JsonFields.Num(p, "roleVersion"), Rights = rights, RightsHash = JsonFields.Str(p, "rightsHash"),
			InstallationId = JsonFields.Str(p, "installationId"), DeviceEpoch = JsonFields.Num(p, "deviceEpoch"),
			Jkt = JsonFields.Str(cnf, "jkt"), Iat = JsonFields.Num(p, "iat"), Nbf = JsonFields.Num(p, "nbf"),
			Exp = JsonFields.Num(p, "exp"), SyncUntil = JsonFields.Num(p, "syncUntil"), Jti = JsonFields.Str(p, "jti"),
			StaffCreateOperationId = JsonFields.Str(p, "staffCreateOperationId"),
			IssuanceEventHash = JsonFields.Str(p, "issuanceEventHash"), StaffRecordHash = JsonFields.Str(p, "staffRecordHash"),
			ParentJti = JsonFields.Str(p, "parentJti"), ParentHash = JsonFields.Str(p, "parentHash"),
		};
		// Rule: iat ≤ nbf < exp ≤ syncUntil, with a lifetime and a sync tail of at most 365 days
		// (31,536,000 s) each. Example: iat 0, nbf 0, exp 86400 and syncUntil 172800 pass, while
		// nbf 86400 would fail because nbf must be below exp.
		if (g.Iat > g.Nbf || g.Nbf >= g.Exp || g.Exp > g.SyncUntil ||
			g.Exp - g.Iat > 365L * 86400 || g.SyncUntil - g.Exp > 365L * 86400)
			throw AutonomyException.Of("bad_window");
		// Root grants also need a sync tail at least as long as their lifetime. With iat 0 and exp
		// 86400, a syncUntil of 172800 passes and 100000 fails.
		if (!delegated && g.SyncUntil - g.Exp < g.Exp - g.Iat) throw AutonomyException.Of("bad_window");
		return g;
	}

	static string HeadTyp(string tok) => HeadField(tok, "typ");

	/// <summary>
	/// Decodes only the part before the first dot, or the whole token if there is no dot, as a JSON
	/// header. It returns an empty string when the header is not an object or when decoding throws
	/// an AutonomyException.
	/// </summary>
	internal static string HeadField(string tok, string name)
	{
		try
		{
			var i = tok.IndexOf('.');
			var h = StrictJson.Parse(B64u.Decode(i < 0 ? tok : tok[..i])) as Dictionary<string, object?>;
			return h != null ? JsonFields.Str(h, name) : "";
		}
		catch (AutonomyException) { return ""; }
	}

	internal static void BindScope(IReadOnlyDictionary<string, object?> p, DocContext ctx, bool withLocation)
	{
		if (JsonFields.Str(p, "brand") != ctx.Brand) throw AutonomyException.Of("wrong_brand");
		if (JsonFields.Str(p, "ownerId") != ctx.OwnerId) throw AutonomyException.Of("wrong_owner");
		if (withLocation && JsonFields.Str(p, "locationId") != ctx.LocationId) throw AutonomyException.Of("wrong_location");
	}

	/// <summary>Root overlay grant (garvora-pos-grant-v2+jwt).</summary>
	public static Grant VerifyRootGrant(string tok, TrustSet trust, DocContext ctx)
	{
		// A delegated token sent down the root path is refused before any signature work.
		if (HeadTyp(tok) == "garvora-pos-delegated-v2+jwt") throw AutonomyException.Of("depth_exceeded");
		var jws = AutonomyDocs.CloudPrefix(tok, "garvora-pos-grant-v2+jwt", trust, ctx);
		var p = jws.Payload;
		Schema.Check(p, RootReq, RootOpt);
		BindScope(p, ctx, true);
		var g = GrantFields(p, false);
		// Retired key: the grant must expire before the key's not-after (0 = no retirement bound).
		var notAfter = JwsParser.SignerNotAfter(jws, trust);
		// Example: with notAfter 1000 and syncUntil 1001, the grant is refused as key_retired.
		if (notAfter > 0 && g.SyncUntil > notAfter) throw AutonomyException.Of("key_retired");
		g.Jws = jws;
		// Delegation is parsed only when the claim is present as an object.
		if (p.GetValueOrDefault("delegation") is Dictionary<string, object?> dm) g.Delegation = ParseDelegation(dm);
		return g;
	}

	internal static Person? ParsePerson(object? v)
	{
		// Returns null for a value that is not an object, an unknown kind, or fields that do not
		// match that kind's schema. VerifyRoster maps null to bad_roster.
		if (v is not Dictionary<string, object?> m) return null;
		switch (JsonFields.Str(m, "kind"))
		{
			case "staff":
				if (Schema.Code(m, Schema.Of([("kind", FieldKind.Str), ("sub", FieldKind.Str)])) == null)
					return new Person("staff", JsonFields.Str(m, "sub"));
				break;
			case "localStaff":
				if (Schema.Code(m, Schema.Of([("kind", FieldKind.Str), ("localStaffId", FieldKind.Str)])) == null)
					return new Person("localStaff", JsonFields.Str(m, "localStaffId"));
				break;
		}
		return null;
	}

	/// <summary>Evidence/roster checkpoint (garvora-pos-roster-v2+jwt).</summary>
	public static Roster VerifyRoster(string tok, TrustSet trust, DocContext ctx)
	{
		var jws = AutonomyDocs.CloudPrefix(tok, "garvora-pos-roster-v2+jwt", trust, ctx);
		var p = jws.Payload;
		Schema.Check(p, Schema.Of([
			("v", FieldKind.Int), ("iss", FieldKind.Str), ("aud", FieldKind.Str), ("brand", FieldKind.Str),
			("ownerId", FieldKind.Str), ("locationId", FieldKind.Str), ("rosterVersion", FieldKind.Int),
			("roles", FieldKind.Arr), ("people", FieldKind.Arr), ("iat", FieldKind.Int), ("jti", FieldKind.Str),
		]));
		BindScope(p, ctx, true);
		var roles = new Dictionary<string, Rights>(StringComparer.Ordinal);
		foreach (var e in JsonFields.Arr(p, "roles"))
		{
			if (e is not Dictionary<string, object?> o ||
				Schema.Code(o, Schema.Of([
					("roleId", FieldKind.Str), ("roleVersion", FieldKind.Int), ("rights", FieldKind.Obj),
					("rightsHash", FieldKind.Str),
				])) != null) throw AutonomyException.Of("bad_roster");
			Rights rights;
			// Rights parse failures are folded into bad_roster, so every roster error reports one
			// code.
			try { rights = Rights.Parse(o["rights"]); }
			catch (AutonomyException) { throw AutonomyException.Of("bad_roster"); }
			if (rights.Hash() != JsonFields.Str(o, "rightsHash")) throw AutonomyException.Of("bad_roster");
			// Keys combine id and version, for example "cashier" version 3 gives "cashier#3". A
			// duplicate key fails TryAdd and rejects the roster.
			var key = Roster.RoleKey(JsonFields.Str(o, "roleId"), JsonFields.Num(o, "roleVersion"));
			if (!roles.TryAdd(key, rights)) throw AutonomyException.Of("bad_roster");
		}
		var people = new List<RosterPerson>();
		foreach (var e in JsonFields.Arr(p, "people"))
		{
			if (e is not Dictionary<string, object?> o ||
				Schema.Code(o, Schema.Of([
					("person", FieldKind.Obj), ("generation", FieldKind.Int), ("name", FieldKind.Str),
					("roleId", FieldKind.Str), ("roleVersion", FieldKind.Int), ("pinVersion", FieldKind.Int),
					("active", FieldKind.Bool),
				])) != null) throw AutonomyException.Of("bad_roster");
			var person = ParsePerson(o["person"]);
			// Every person must name a role defined in the same roster. This works only because
			// the roles loop runs first.
			if (person == null || !roles.ContainsKey(Roster.RoleKey(JsonFields.Str(o, "roleId"), JsonFields.Num(o, "roleVersion"))))
				throw AutonomyException.Of("bad_roster");
			people.Add(new RosterPerson(person, JsonFields.Num(o, "generation"), JsonFields.Str(o, "name"),
				JsonFields.Str(o, "roleId"), JsonFields.Num(o, "roleVersion"), JsonFields.Num(o, "pinVersion"),
				o.GetValueOrDefault("active") is true));
		}
		var rv = new Roster(JsonFields.Num(p, "rosterVersion"), roles, people, jws);
		// A version lower than the stored one is refused. An equal version is accepted.
		if (rv.Version < ctx.StoredVersion) throw AutonomyException.Of("rollback");
		return rv;
	}
}

namespace Garvora.Sync;

using System.Text.Json.Nodes;
using Garvora.Sync.Autonomy;

/// <summary>wire strings shared by the store, transport, and responder.</summary>
public static class CommandStates
{
	/// <summary>
	/// Throws on a value outside the six named states, for example a cast integer, so an undefined
	/// state is never written as a wire string. Wire and FromWire must stay exact inverses, and a
	/// new state needs an arm in both.
	/// </summary>
	public static string Wire(this CommandState s) => s switch
	{
		CommandState.Pending => "pending",
		CommandState.Submitted => "submitted",
		CommandState.Applied => "applied",
		CommandState.Rejected => "rejected",
		CommandState.Conflict => "conflict",
		CommandState.Uncertain => "uncertain",
		_ => throw new ArgumentOutOfRangeException(nameof(s)),
	};

	/// <summary>
	/// Returns null for any string that is not one of the six wire values, including case variants
	/// and an empty string, so the caller decides how to treat an unknown state instead of getting
	/// an exception.
	/// </summary>
	public static CommandState? FromWire(string s) => s switch
	{
		"pending" => CommandState.Pending,
		"submitted" => CommandState.Submitted,
		"applied" => CommandState.Applied,
		"rejected" => CommandState.Rejected,
		"conflict" => CommandState.Conflict,
		"uncertain" => CommandState.Uncertain,
		_ => null,
	};
}

/// <summary>
/// the authenticated principal a queued command is submitted UNDER: the account
/// plus the device's own user/sub and, when present, the granted role and
/// grant. recorded with every command because a person's session and role can
/// change while they are offline — a queued command replays under the identity
/// and access it was made under, never a later one. the device binds user and
/// sub to its own identity: they are who the grant and audit are for, and what
/// <see cref="SamePerson"/> compares.
/// </summary>
public sealed record CommandActor(string Cloud, string Brand, string OwnerId, string Sub, string? RoleId = null, string? Grant = null)
{
	/// <summary>
	/// Identity as a person means the same account and the same sub. Role and grant are left out,
	/// so a change of role while offline still counts as the same person.
	/// </summary>
	public bool SamePerson(CommandActor other) => SameAccount(other) && Sub == other.Sub;

	/// <summary>
	/// Account identity is the triple Cloud, Brand and OwnerId, and all three must match exactly
	/// with ordinal comparison.
	/// </summary>
	public bool SameAccount(CommandActor other)
		=> Cloud == other.Cloud && Brand == other.Brand && OwnerId == other.OwnerId;

	/// <summary>
	/// Returns null rather than an actor when any of cloud, brand, ownerId or sub is null or empty,
	/// because a row without the full identity cannot be replayed under it. Role and grant are
	/// optional.
	/// </summary>
	public static CommandActor? Of(string? cloud, string? brand, string? ownerId, string? sub,
		string? roleId = null, string? grant = null)
	{
		if (string.IsNullOrEmpty(cloud) || string.IsNullOrEmpty(brand) ||
			string.IsNullOrEmpty(ownerId) || string.IsNullOrEmpty(sub)) return null;
		// an absent grant/role is "none", never an empty string.
		return new(cloud, brand, ownerId, sub, string.IsNullOrEmpty(roleId) ? null : roleId, string.IsNullOrEmpty(grant) ? null : grant);
	}
}

/// <summary>one queued command, as the UI submits it.</summary>
public sealed record CommandRequest
{
	/// <summary>
	/// Type and Route are required, so a request cannot be built without them.
	/// </summary>
	public required string Type { get; init; }
	public required string Route { get; init; }

	/// <summary>
	/// the target place — the record a `delete` or `update` applies to. the
	/// device carries it as data, never in the route: `delpref@1`'s caveat is
	/// that no route may be delete-shaped, and every deletion is one instead.
	/// </summary>
	public string? Entity { get; init; }

	/// <summary>
	/// a financial mutation is the one class the device never decides, whatever
	/// it claims. defaulting it to false while deciding money locally is the
	/// failure shape; defaulting it to true puts a quiet money change on the
	/// confirm-first path, a slowdown. defaulting to false and TRUSTING the claim
	/// decides money locally for any caller that does not set it.
	/// </summary>
	public bool Financial { get; init; } = true;

	/// <summary>the scope the request was rendered under — user/division/department.</summary>
	public IReadOnlyDictionary<string, string> Scope { get; init; } = new Dictionary<string, string>();

	/// <summary>
	/// Kept as raw JSON text so the payload is stored and sent unchanged.
	/// </summary>
	public required string PayloadJson { get; init; }

	/// <summary>the entity commit version the change was rendered from; null on a create.</summary>
	public string? BaseVersion { get; init; }

	/// <summary>operation ids this command depends on — a create before its update.</summary>
	public IReadOnlyList<string> Deps { get; init; } = [];

	/// <summary>
	/// an `@2` command's typed Fact — the change itself, which the sender
	/// authors (Autonomy/FactCopy.cs). null for `@1`. an opaque blob here: the
	/// device keeps it whole and does not decide money from it; CommandFact
	/// decodes it at dispatch.
	/// </summary>
	public JsonObject? Fact { get; init; }

	/// <summary>
	/// the caller-supplied idempotency key, preserved so an `@2` command built
	/// from this request reuses it. empty means "generate one" — every CURRENT
	/// caller leaves it empty and gets a fresh uuid. only a durable retry caller
	/// that already owns a key passes it, so the same retried call deduplicates
	/// at the sync peer.
	/// </summary>
	public string OperationId { get; init; } = "";

	/// <summary>
	/// an `@2` command's canonical client intent, when the SENDING peer is
	/// already cutover and composes the envelope in code
	/// (Autonomy/V2Envelope.Compose). null on the code path: the device keeps the
	/// pre-cutover wire shape and dispatches from Type + Fact as before. dispatch
	/// REFUSES an `@2` command this is null on (V2Cutover.Dispatch) — VERIFIED
	/// ABSENCE, never an inference from Type + Fact.
	/// </summary>
	public V2Intent? V2 { get; init; }
}

/// <summary>
/// one queued command, durably recorded before the UI is told "submitted" — so
/// an offline mutation survives a closed window, an embedding-window crash, a
/// failed sync POST, and a reopen with no network. "queued" is a durable,
/// idempotent intent, NEVER an API guarantee a transporter cannot keep.
///
/// the row is the core's OWN: the store writes it BEFORE the responder's queue
/// row (Autonomy/DOER.md device flow), so within one queue there is exactly one
/// intent row and one responder row per command, linked by the stable
/// <see cref="OperationId"/>. a peer's own command table may hold further rows
/// that link to this one through ITS operation id becoming ours — that elevation
/// is what links what two cenalys did TOGETHER.
/// </summary>
public sealed record CommandRecord
{
	/// <summary>the claim id the device returned — the stable idempotency and audit api's operation id.</summary>
	public required string OperationId { get; init; }

	/// <summary>monotonic local ordering; a device's commands replay in this order.</summary>
	public required long Seq { get; init; }

	public required string Type { get; init; }
	public required string Route { get; init; }
	public string? Entity { get; init; }
	public bool Financial { get; init; }

	/// <summary>the full Claim envelope, ready to POST after the consent effect — persisted so a queued command survives without redoing the claim.</summary>
	public required string EnvelopeJson { get; init; }

	public required string PayloadJson { get; init; }

	/// <summary>operation ids this one depends on; an upload that carries any of them goes only after each is Applied.</summary>
	public IReadOnlyList<string> Deps { get; init; } = [];

	/// <summary>
	/// the account, device identity, role, and grant this row was submitted
	/// under. null is an unknown legacy row (the store cannot verify who it
	/// acts under) and the responder quarantines it rather than guessing an
	/// answer — a durable offline command survives a session change, so it
	/// carries the identity it was made under and replays under it, never a
	/// later one.
	/// </summary>
	public CommandActor? Actor { get; init; }

	/// <summary>
	/// Together with Code and ReceiptJson, this holds the outcome the row is tracked to: Applied,
	/// Rejected or Conflict.
	/// </summary>
	public required CommandState State { get; init; }
	/// <summary>
	/// Counts upload attempts and feeds the backoff that sets NextAttemptAtMs.
	/// </summary>
	public int Attempts { get; init; }

	/// <summary>Unix-ms after which the next upload attempt may run; capped exponential backoff on Submitted, persisted.</summary>
	public long NextAttemptAtMs { get; init; }

	/// <summary>terminal code from Applied/Rejected/Conflict supersession, after upload.</summary>
	public string? Code { get; init; }

	public string? LastError { get; init; }

	/// <summary>the Applied/Rejected/Conflict receipt json, carried back through the api's operation status.</summary>
	public string? ReceiptJson { get; init; }

	public required long CreatedAtMs { get; init; }
	public required long UpdatedAtMs { get; init; }

	/// <summary>the reason the responder refused to CONTINUE this row — missing device identity, no key, a closed queue; null means healthy (see Recover).</summary>
	public string? Quarantine { get; init; }

	/// <summary>
	/// Quarantine is an explicit null check, so an empty reason string still counts as quarantined.
	/// </summary>
	public bool IsQuarantined => Quarantine != null;

	/// <summary>
	/// Compares Deps element by element, since a record's generated equality would compare the list
	/// by reference and treat two reloads of the same row as different. Any new property must be
	/// added here and kept in step with GetHashCode.
	/// </summary>
	public bool Equals(CommandRecord? other)
		=> other != null && OperationId == other.OperationId && Seq == other.Seq
		&& Type == other.Type && Route == other.Route && Entity == other.Entity
		&& Financial == other.Financial && EnvelopeJson == other.EnvelopeJson
		&& PayloadJson == other.PayloadJson && Deps.SequenceEqual(other.Deps)
		&& Equals(Actor, other.Actor) && State == other.State && Attempts == other.Attempts
		&& NextAttemptAtMs == other.NextAttemptAtMs && Code == other.Code
		&& LastError == other.LastError && ReceiptJson == other.ReceiptJson
		&& CreatedAtMs == other.CreatedAtMs && UpdatedAtMs == other.UpdatedAtMs
		&& Quarantine == other.Quarantine;

	/// <summary>
	/// Hashes only a subset of the fields Equals compares, so records that are equal always hash
	/// alike. Changing another field, such as Attempts or LastError, without touching UpdatedAtMs
	/// leaves the hash unchanged.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(OperationId, Seq, State, UpdatedAtMs);
}

/*
 * A command replicated over the LAN is held as an immutable record that converts to and from a
 * compact JSON wire object and to and from a local CommandRecord. Of builds an entry from a local
 * record, ToJson and FromJson carry it between devices, and Merge folds two copies of one
 * operation. In a merge the state only rises in rank, and a relay or redaction is never dropped.
 * FromJson rejects an entry whose envelope names a different operation id than the entry itself.
 * Equality compares every field, while the hash uses only the operation id and state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>
/// One command as replicated between devices on the LAN: the command itself, the device
/// it came from, its replication state and whether its payload was redacted.
/// </summary>
public sealed record LanEntry
{
    /// <summary>
    /// BridgeOnly is true only when Relay holds exactly this text.
    /// </summary>
    public const string RelayBridgeOnly = "bridge-only";

    public required string OperationId { get; init; }
    public required string Origin { get; init; }
    public required long Seq { get; init; }
    public required long CreatedAtMs { get; init; }
    public required string Type { get; init; }
    public required string Route { get; init; }
    public string? Entity { get; init; }
    public bool Financial { get; init; }
    public required string EnvelopeJson { get; init; }
    public required string PayloadJson { get; init; }
    /// <summary>
    /// Defaults to an empty list, so ToJson's count check and Equals's SequenceEqual have a list to
    /// work on when no deps are set.
    /// </summary>
    public IReadOnlyList<string> Deps { get; init; } = Array.Empty<string>();
    public CommandActor? Actor { get; init; }
    public required string LocationId { get; init; }
    /// <summary>
    /// Merge orders states by LanEntryStates.Rank, not by the enum values.
    /// </summary>
    public LanEntryState State { get; init; }
    public string? Relay { get; init; }
    public bool Redacted { get; init; }

    public bool IsOpen => State == LanEntryState.Open;

    public bool BridgeOnly => Relay == RelayBridgeOnly;

    /// <summary>
    /// Combines two copies of the same entry: the higher-ranked state wins, a relay and a
    /// redaction stick once seen, and a redacted copy brings its payload and envelope.
    /// </summary>
    public LanEntry Merge(LanEntry other)
    {
        // When both copies carry a relay, this copy's relay wins; the other's relay only fills a
        // gap.
        var relay = Relay ?? other.Relay;
        var redacted = Redacted || other.Redacted;
        // On equal rank this copy's state is kept; for example, if other ranks 2 and this ranks 1,
        // other's state is taken.
        var state = LanEntryStates.Rank(other.State) > LanEntryStates.Rank(State) ? other.State : State;
        // The payload and envelope are taken from other only when other is redacted and this copy
        // is not; if both or neither are redacted, this copy's text stays.
        var takeOther = !Redacted && other.Redacted;
        var payload = takeOther ? other.PayloadJson : PayloadJson;
        var envelope = takeOther ? other.EnvelopeJson : EnvelopeJson;
        // When no merged field differs, the same instance is returned without a copy, and
        // LanLog.TryUpsertAll then finds it equal and skips it.
        if (state != State || relay != Relay || redacted != Redacted || payload != PayloadJson || envelope != EnvelopeJson)
            return this with { State = state, Relay = relay, Redacted = redacted, PayloadJson = payload, EnvelopeJson = envelope };
        return this;
    }

    /// <summary>
    /// The location must match, and an actor's owner must match when there is one; an entry without
    /// an actor passes for any owner.
    /// </summary>
    public bool AcceptedBy(string locationId, string ownerId) =>
        LocationId == locationId && (Actor is null || Actor.OwnerId == ownerId);

    /// <summary>
    /// A sender other than the origin is admitted only while the entry is Open; the origin itself
    /// may send it in any state.
    /// </summary>
    public bool AdmittedFrom(string sender) => Origin == sender || IsOpen;

    /// <summary>
    /// The local record always starts Pending, whatever the LAN state, with UpdatedAtMs equal to
    /// creation time; origin, location, relay and redaction are not carried over.
    /// </summary>
    public CommandRecord ToRecord() => new()
    {
        OperationId = OperationId,
        Seq = Seq,
        Type = Type,
        Route = Route,
        Entity = Entity,
        Financial = Financial,
        EnvelopeJson = EnvelopeJson,
        PayloadJson = PayloadJson,
        Deps = Deps,
        Actor = Actor,
        State = CommandState.Pending,
        CreatedAtMs = CreatedAtMs,
        UpdatedAtMs = CreatedAtMs,
    };

    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["op"] = OperationId,
            ["origin"] = Origin,
            ["seq"] = Seq,
            ["at"] = CreatedAtMs,
            ["type"] = Type,
            ["route"] = Route,
            ["env"] = EnvelopeJson,
            ["body"] = PayloadJson,
            ["loc"] = LocationId,
            ["state"] = LanEntryStates.Wire(State),
        };
        // Optional fields are left out when null or false, and FromJson reads their absence back
        // as null or false, so a round trip keeps equality.
        if (Entity != null) o["entity"] = Entity;
        if (Financial) o["fin"] = true;
        if (Relay != null) o["relay"] = Relay;
        if (Redacted) o["redacted"] = true;
        // Empty deps are omitted; FromJson turns a missing array into an empty list.
        if (Deps.Count > 0)
        {
            var deps = new JsonArray();
            foreach (var dep in Deps) deps.Add(dep);
            o["deps"] = deps;
        }
        if (Actor is { } actor)
        {
            var a = new JsonObject
            {
                ["cloud"] = actor.Cloud,
                ["brand"] = actor.Brand,
                ["ownerId"] = actor.OwnerId,
                ["sub"] = actor.Sub,
            };
            // roleId and grant are written only when set.
            if (actor.RoleId != null) a["roleId"] = actor.RoleId;
            if (actor.Grant != null) a["grant"] = actor.Grant;
            o["actor"] = a;
        }
        return o;
    }

    /// <summary>
    /// Parses the wire form; null when a required field is missing, the envelope's
    /// operation id differs from the entry's, or the body is not JSON.
    /// </summary>
    public static LanEntry? FromJson(JsonObject o)
    {
        // These three are checked first because the envelope check needs op and env.
        if (JsonText.Str(o, "op") is not { } op
            || JsonText.Str(o, "env") is not { } env
            || JsonText.Str(o, "body") is not { } body)
            return null;

        // A V2-format envelope is read through V2Wire; any other envelope must parse as JSON
        // carrying an operationId string, and an unparseable one rejects the entry.
        var envelopeOp = V2Wire.LooksLike(env)
            ? V2Wire.OperationId(env)
            : LanJson.Parse(env) is { } parsed ? JsonText.Str(parsed, "operationId") : null;
        if (envelopeOp is null || envelopeOp != op) return null;
        // The body is only checked to parse; the original string is kept as PayloadJson.
        if (LanJson.Parse(body) is null) return null;

        // A missing or non-numeric seq or at, or a state that FromWire does not recognise, rejects
        // the whole entry.
        if (JsonText.Str(o, "origin") is not { } origin
            || LanJson.LanLong(o, "seq") is not { } seq
            || LanJson.LanLong(o, "at") is not { } at
            || JsonText.Str(o, "type") is not { } type
            || JsonText.Str(o, "route") is not { } route
            || JsonText.Str(o, "loc") is not { } loc
            || LanEntryStates.FromWire(JsonText.Str(o, "state")) is not { } state)
            return null;

        // An actor value that is not a JSON object is treated as absent.
        var actor = o["actor"] as JsonObject;
        var deps = new List<string>();
        // Non-string dep elements are dropped without rejecting the entry.
        if (o["deps"] is JsonArray array)
            foreach (var node in array)
                if (node is JsonValue value && value.GetValueKind() == JsonValueKind.String)
                    deps.Add(value.GetValue<string>());

        return new LanEntry
        {
            OperationId = op,
            Origin = origin,
            Seq = seq,
            CreatedAtMs = at,
            Type = type,
            Route = route,
            Entity = JsonText.Str(o, "entity"),
            Financial = LanJson.LanBool(o, "fin").GetValueOrDefault(),
            EnvelopeJson = env,
            PayloadJson = body,
            Deps = deps,
            Actor = actor == null
                ? null
                : CommandActor.Of(JsonText.Str(actor, "cloud"), JsonText.Str(actor, "brand"), JsonText.Str(actor, "ownerId"),
                    JsonText.Str(actor, "sub"), JsonText.Str(actor, "roleId"), JsonText.Str(actor, "grant")),
            LocationId = loc,
            State = state,
            Relay = JsonText.Str(o, "relay"),
            Redacted = LanJson.LanBool(o, "redacted").GetValueOrDefault(),
        };
    }

    /// <summary>
    /// payloadJson, when given, replaces the record's payload; Relay is left null, and State
    /// defaults to Open.
    /// </summary>
    public static LanEntry Of(CommandRecord r, string origin, string locationId, LanEntryState state = LanEntryState.Open,
        string? payloadJson = null, bool redacted = false) => new()
    {
        OperationId = r.OperationId,
        Origin = origin,
        Seq = r.Seq,
        CreatedAtMs = r.CreatedAtMs,
        Type = r.Type,
        Route = r.Route,
        Entity = r.Entity,
        Financial = r.Financial,
        EnvelopeJson = r.EnvelopeJson,
        PayloadJson = payloadJson ?? r.PayloadJson,
        Deps = r.Deps,
        Actor = r.Actor,
        LocationId = locationId,
        State = state,
        Redacted = redacted,
    };

    /// <summary>
    /// Deps are compared by sequence and Actor through its own Equals, so two separately parsed
    /// copies compare equal.
    /// </summary>
    public bool Equals(LanEntry? other) =>
        other is not null
        && OperationId == other.OperationId
        && Origin == other.Origin
        && Seq == other.Seq
        && CreatedAtMs == other.CreatedAtMs
        && Type == other.Type
        && Route == other.Route
        && Entity == other.Entity
        && Financial == other.Financial
        && EnvelopeJson == other.EnvelopeJson
        && PayloadJson == other.PayloadJson
        && Deps.SequenceEqual(other.Deps)
        && Equals(Actor, other.Actor)
        && LocationId == other.LocationId
        && State == other.State
        && Relay == other.Relay
        && Redacted == other.Redacted;

    /// <summary>
    /// Hashes a subset of the fields that Equals compares, so equal entries always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(OperationId, State);
}

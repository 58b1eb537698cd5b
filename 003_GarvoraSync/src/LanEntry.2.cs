/*
 * Carries one journal command as it travels the LAN mesh: which origin sent it, which location it
 * belongs to and how far it has got. Of builds an entry from a journal record, and ToRecord turns
 * one back into a pending record. ToJson writes a compact object with short keys, and FromJson
 * reads that object back, returning null for any malformed input. Merge combines two copies of the
 * same operation. A copy can only move the state from open to a terminal state, and the first
 * relay marker seen is kept. Equality compares every field, including dependencies in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

public sealed record LanEntry
{
    /// <summary>
    /// BridgeOnly is true only when Relay holds exactly this string; any other non-null relay
    /// leaves it false.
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
    /// Defaults to empty so ToJson can leave out "deps" and FromJson gets back an empty list when
    /// the key is absent.
    /// </summary>
    public IReadOnlyList<string> Deps { get; init; } = Array.Empty<string>();
    public CommandActor? Actor { get; init; }
    public required string LocationId { get; init; }
    public LanEntryState State { get; init; }
    public string? Relay { get; init; }

    public bool IsOpen => State == LanEntryState.Open;
    public bool BridgeOnly => Relay == RelayBridgeOnly;

    /// <summary>
    /// This copy's relay wins, and the other copy's relay only fills a null. State changes only
    /// when the other copy ranks higher: Open merged with Applied gives Applied, but Applied merged
    /// with Rejected stays Applied, since both rank 1. When nothing differs, the same instance is
    /// returned.
    /// </summary>
    public LanEntry Merge(LanEntry other)
    {
        var relay = Relay ?? other.Relay;
        if (other.State.Rank() > State.Rank())
            return this with { State = other.State, Relay = relay };
        if (relay != Relay)
            return this with { Relay = relay };
        return this;
    }

    /// <summary>
    /// A null actor passes for any owner; otherwise both the location and the actor's owner must
    /// match exactly.
    /// </summary>
    public bool AcceptedBy(string locationId, string ownerId)
        => LocationId == locationId && (Actor is null || Actor.OwnerId == ownerId);

    /// <summary>
    /// Any sender is admitted while the entry is open; once it is applied or rejected, only its
    /// origin is admitted.
    /// </summary>
    public bool AdmittedFrom(string sender) => Origin == sender || IsOpen;

    /// <summary>
    /// Origin, LocationId and Relay are dropped, and the record always starts Pending with
    /// UpdatedAtMs equal to CreatedAtMs.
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
        var json = new JsonObject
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
            ["state"] = State.Wire(),
        };
        // Optional keys are written only when set, which matches the defaults FromJson restores
        // when they are absent: null entity, false fin, null relay, empty deps.
        if (Entity is not null) json["entity"] = Entity;
        if (Financial) json["fin"] = true;
        if (Relay is not null) json["relay"] = Relay;
        if (Deps.Count > 0)
        {
            var deps = new JsonArray();
            foreach (var dep in Deps) deps.Add(dep);
            json["deps"] = deps;
        }
        if (Actor is { } actor)
        {
            var actorJson = new JsonObject
            {
                ["cloud"] = actor.Cloud,
                ["brand"] = actor.Brand,
                ["ownerId"] = actor.OwnerId,
                ["sub"] = actor.Sub,
            };
            if (actor.RoleId is not null) actorJson["roleId"] = actor.RoleId;
            if (actor.Grant is not null) actorJson["grant"] = actor.Grant;
            json["actor"] = actorJson;
        }
        return json;
    }

    public static LanEntry? FromJson(JsonObject o)
    {
        // Any missing required key returns null, so a caller gets either a complete entry or
        // nothing.
        if (JsonText.Str(o, "op") is not { } op
            || JsonText.Str(o, "env") is not { } envelope
            || JsonText.Str(o, "body") is not { } body)
            return null;

        // The envelope must name the same operation the entry claims.
        var envelopeOp = Autonomy.V2Wire.LooksLike(envelope)
            ? Autonomy.V2Wire.OperationId(envelope)
            : LanJson.Parse(envelope) is { } parsed ? JsonText.Str(parsed, "operationId") : null;
        if (envelopeOp is null || envelopeOp != op) return null;
        // The body only has to parse; its content is not checked here.
        if (LanJson.Parse(body) is null) return null;

        // A missing or unknown state string makes FromWire return null, which rejects the entry.
        if (JsonText.Str(o, "origin") is not { } origin
            || LanJson.LanLong(o, "seq") is not { } seq
            || LanJson.LanLong(o, "at") is not { } at
            || JsonText.Str(o, "type") is not { } type
            || JsonText.Str(o, "route") is not { } route
            || JsonText.Str(o, "loc") is not { } location
            || LanEntryStates.FromWire(JsonText.Str(o, "state")) is not { } state)
            return null;

        var actor = o["actor"] as JsonObject;
        var deps = new List<string>();
        if (o["deps"] is JsonArray array)
        {
            foreach (var node in array)
            {
                // Dependency items that are not strings are skipped without rejecting the entry.
                if (node is JsonValue value && value.GetValueKind() == JsonValueKind.String)
                    deps.Add(value.GetValue<string>());
            }
        }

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
            EnvelopeJson = envelope,
            PayloadJson = body,
            Deps = deps,
            Actor = actor is null
                ? null
                : CommandActor.Of(JsonText.Str(actor, "cloud"), JsonText.Str(actor, "brand"), JsonText.Str(actor, "ownerId"),
                    JsonText.Str(actor, "sub"), JsonText.Str(actor, "roleId"), JsonText.Str(actor, "grant")),
            LocationId = location,
            State = state,
            Relay = JsonText.Str(o, "relay"),
        };
    }

    /// <summary>
    /// Relay is left null, and the state is Open unless the caller passes another.
    /// </summary>
    public static LanEntry Of(CommandRecord r, string origin, string locationId, LanEntryState state = LanEntryState.Open) => new()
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
        PayloadJson = r.PayloadJson,
        Deps = r.Deps,
        Actor = r.Actor,
        LocationId = locationId,
        State = state,
    };

    /// <summary>
    /// Deps are compared element by element and in order, because default record equality would
    /// compare the list references.
    /// </summary>
    public bool Equals(LanEntry? other)
        => other is not null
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
           && Relay == other.Relay;

    /// <summary>
    /// Hashes only OperationId and State, both of which Equals compares, so equal entries hash
    /// alike; entries that differ only in other fields share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(OperationId, State);
}

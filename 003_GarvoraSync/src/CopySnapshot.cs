using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// One copy of a domain's document for a scope, as exchanged between devices.
/// </summary>
public sealed record CopySnapshot(
    string Scope,
    CopyDomain Domain,
    string DocKey,
    string Body,
    string? Version,
    long? Seq,
    long FetchedAtMs,
    bool NeedsResnapshot = false);

/// <summary>
/// A change to one entity, optionally tied to the entity version it applies to.
/// </summary>
public sealed record CopyDelta(
    string EntityId,
    JsonObject? Patch = null,
    string? EntityVersion = null,
    long? Seq = null,
    bool Deleted = false)
{
    // The default record equality would compare Patch by reference, so two
    // value-equal patches would test unequal; deep JSON equality is used instead.
    public bool Equals(CopyDelta? other) =>
        other is not null
        && EntityId == other.EntityId
        && EntityVersion == other.EntityVersion
        && Seq == other.Seq
        && Deleted == other.Deleted
        && JsonNode.DeepEquals(Patch, other.Patch);

    /// <summary>
    /// Patch is left out of the hash; value-equal patches must hash alike, and deep equality is
    /// still checked in Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(EntityId, EntityVersion, Seq, Deleted);
}

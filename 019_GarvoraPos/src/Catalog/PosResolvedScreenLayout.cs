namespace Garvora.Pos.Catalog;

/// <summary>
/// A layout resolved against the catalog: each zone's element ids in order,
/// the zone every placed element landed in, and the hidden element ids.
/// Equality compares contents, not references.
/// </summary>
public sealed record PosResolvedScreenLayout(
    IReadOnlyDictionary<string, IReadOnlyList<string>> Zones,
    IReadOnlyDictionary<string, string> Placement,
    IReadOnlySet<string> Hidden
)
{
    /// <summary>
    /// Zones are compared one way only, so a zone present in the other layout alone does not break
    /// equality; ids within a zone must match in order.
    /// </summary>
    public bool Equals(PosResolvedScreenLayout? other) =>
        other is not null
        && Hidden.SetEquals(other.Hidden)
        && Placement.Count == other.Placement.Count
        && Placement.All(kv => other.Placement.TryGetValue(kv.Key, out var zone) && zone == kv.Value)
        && Zones.All(kv => other.Zones.TryGetValue(kv.Key, out var ids) && ids.SequenceEqual(kv.Value));

    /// <summary>
    /// Only counts are hashed because the dictionaries and set have no order-independent hash of
    /// their own; equal layouts always have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Hidden.Count, Placement.Count);
}

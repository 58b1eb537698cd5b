namespace Garvora.Pos.Catalog;

// The declarative per-form-factor layout: it maps zones to element ids (referencing an
// element / a zone by id); this is the layout data.
/// <summary>One zone→elements assignment (ordered) plus the hidden elements of a layout.</summary>
public sealed record PosScreenLayoutPart(
    IReadOnlyList<KeyValuePair<string, IReadOnlyList<string>>> Zones,
    IReadOnlyList<string> Hidden)
{
    /// <summary>The elements assigned to a zone by id, or null if absent.</summary>
    public IReadOnlyList<string>? Zone(string id) =>
        Zones.FirstOrDefault(z => z.Key == id).Value;

    /// <summary>Value equality (ordered key-value list, ordered hidden).</summary>
    public bool Equals(PosScreenLayoutPart? other) => other is not null
        && Hidden.SequenceEqual(other.Hidden)
        && Zones.Count == other.Zones.Count && Zones.Zip(other.Zones).All(p =>
               p.First.Key == p.Second.Key && p.First.Value.SequenceEqual(p.Second.Value));

    /// <summary>Hash from the shape (the zone and hidden counts).</summary>
    public override int GetHashCode() => System.HashCode.Combine(Zones.Count, Hidden.Count);
}

/// <summary>The declarative per-form-factor layout: a base part plus a part per form factor,
/// plus an optional style id.</summary>
public sealed record PosScreenLayout(PosScreenLayoutPart Base,
                                     IReadOnlyDictionary<PosFormFactor, PosScreenLayoutPart> Forms,
                                     string? StyleId = null)
{
    /// <summary>Value equality (base, the style id, then forms by form factor).</summary>
    public bool Equals(PosScreenLayout? other) => other is not null
        && Base.Equals(other.Base) && StyleId == other.StyleId
        && Forms.Count == other.Forms.Count
        && Forms.All(kv => other.Forms.TryGetValue(kv.Key, out var o) && o.Equals(kv.Value));

    /// <summary>Hash from the base, the form count and the style id.</summary>
    public override int GetHashCode() => System.HashCode.Combine(Base, Forms.Count, StyleId);
}

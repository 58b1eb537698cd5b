namespace Garvora.Pos.Catalog;

using System.Collections.Generic;
using System.Linq;
using Garvora.Core.Models;

/// <summary>
/// Which location a till shift is attributed to when none was picked. A
/// shift is stamped with one location — the key every downstream consumer
/// (events, the KDS, the hub relay) shards on — so a missing pick must
/// resolve to the *taking* register's own location rather than an
/// arbitrary one. Resolution prefers, in order: the register currently
/// taking the order (the "token"), the till's stored location, a single
/// available location, the picker's filter, then a forced choice.
/// </summary>
/// <remarks>
/// <para>
/// This hard-codes no venue location. It walks a ranked list that the
/// platform does not own, so it lives with the location list the caller
/// already discovers on the hub — beside <c>TillRegisterMap</c>, which
/// shares the convention that a register's location comes from the hub,
/// not from a constant.
/// </para>
/// </remarks>
public abstract record ShiftLocationResolution
{
    /// <summary>
    /// The private constructor limits subclasses to the nested None, Resolved and Choose records,
    /// so a switch over them can be exhaustive.
    /// </summary>
    private ShiftLocationResolution()
    {
    }

    /// <summary>The available location list is empty.</summary>
    public sealed record None() : ShiftLocationResolution
    {
        public static ShiftLocationResolution.None Instance { get; } = new();
    }

    /// <summary>
    /// A location was uniquely resolved. <see cref="Source"/> names the
    /// ranked rule that won.
    /// </summary>
    public sealed record Resolved(LocationInfo Location, ShiftLocationResolution.SourceKind Source)
        : ShiftLocationResolution;

    /// <summary>
    /// Resolution is ambiguous and a person must choose. Reachable only
    /// when the till has no location on file, the taking register is not
    /// yet on the hub's register index, and more than one location exists.
    /// <see cref="Candidates"/> is the full list to present.
    /// </summary>
    public sealed record Choose(IReadOnlyList<LocationInfo> Candidates) : ShiftLocationResolution;

    /// <summary>Which ranked rule produced a <see cref="Resolved"/>.</summary>
    public enum SourceKind
    {
        /// <summary>The register currently taking the order — the token.</summary>
        Taking,
        /// <summary>The till's stored location id.</summary>
        Stored,
        /// <summary>Only one location exists; it is unambiguous.</summary>
        Single,
        /// <summary>The picker's current filter.</summary>
        Filter,
    }

    /// <summary>Resolves a location from the given inputs and list.</summary>
    public static ShiftLocationResolution Resolve(
        string? takingLocationId,
        string? storedLocationId,
        string? filterLocationId,
        IReadOnlyList<LocationInfo> locations)
    {
        // An empty list returns None before any rule runs, so the single-location rule and Choose
        // below always see at least one location.
        if (locations.Count == 0)
        {
            return ShiftLocationResolution.None.Instance;
        }

        // A null or whitespace id never matches, and an id absent from the list counts as no
        // answer, so the next rule is tried instead of failing.
        LocationInfo? Find(string? id) =>
            string.IsNullOrWhiteSpace(id)
                ? null
                : locations.FirstOrDefault(l => l.Id == id);

        // Taking is checked before Stored, so a till whose stored id names a different site still
        // books the shift to the register taking the order.
        if (Find(takingLocationId) is { } taking)
        {
            return new ShiftLocationResolution.Resolved(taking, ShiftLocationResolution.SourceKind.Taking);
        }
        if (Find(storedLocationId) is { } stored)
        {
            return new ShiftLocationResolution.Resolved(stored, ShiftLocationResolution.SourceKind.Stored);
        }
        // A single location wins before the filter, so with one location a stale filter id that
        // matches nothing cannot send the shift to Choose.
        if (locations.Count == 1)
        {
            return new ShiftLocationResolution.Resolved(
                locations[0], ShiftLocationResolution.SourceKind.Single);
        }
        if (Find(filterLocationId) is { } filter)
        {
            return new ShiftLocationResolution.Resolved(
                filter, ShiftLocationResolution.SourceKind.Filter);
        }
        // Reached only with two or more locations and no id matching; the full list is passed so
        // the user can pick any site, not just a filtered one.
        return new ShiftLocationResolution.Choose(locations);
    }
}

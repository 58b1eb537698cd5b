namespace Garvora.Core.Staff;

/// <summary>
/// A session's location view, ready for use — the form a screen consumes. An owner is never
/// restricted and narrows nothing.
/// </summary>
public sealed record StaffLocationAccess(
    bool IsStaff,
    IReadOnlyList<string>? Allowed,
    string? PrimaryLocationId = null)
{
    /// <summary>
    /// Project an access from the parsed envelope: an owner sees the whole account, anyone else
    /// what <see cref="StaffLocations.Allowed"/> permits.
    /// </summary>
    public static StaffLocationAccess Of(StaffMe me)
        => me.IsOwner ? Owner : new StaffLocationAccess(
            IsStaff: true,
            Allowed: StaffLocations.Allowed(me),
            PrimaryLocationId: me.LocationId);
    /// <summary>An unrestricted session — the owner of the account.</summary>
    public static StaffLocationAccess Owner { get; } = new(IsStaff: false, Allowed: null);

    /// <summary>True when this session sees only a listed set of locations.</summary>
    public bool Restricted => Allowed != null;

    /// <summary>May this session see <paramref name="locationId"/>?</summary>
    public bool Permits(string? locationId)
        => Allowed == null
           || locationId != null && Allowed.Contains(locationId, StringComparer.OrdinalIgnoreCase);

    /// <summary>Keep only the entries a session may see.</summary>
    public IReadOnlyList<T> Filter<T>(IEnumerable<T> items, Func<T, string?> id)
        => Allowed is null ? items.ToList() : items.Where(x => Permits(id(x))).ToList();

    /// <summary>
    /// Ids to fall back on: the allowed list when restricted, else the primary location alone, else
    /// empty. An owner with no primary location gets an empty list here, not "everything".
    /// </summary>
    public IReadOnlyList<string> FallbackIds
        => Allowed ?? (PrimaryLocationId is { } p ? [p] : Array.Empty<string>());
}

namespace Garvora.Core.Staff;

/// <summary>
/// Доступ сотрудника к точкам. <c>Allowed == null</c> — без ограничений.
/// </summary>
public sealed record StaffLocationAccess(bool IsStaff, IReadOnlyList<string>? Allowed, string? PrimaryLocationId = null)
{
    /// <summary>
    /// Staff are unrestricted when both axes are absent, because Allowed is then null.
    /// </summary>
    public static StaffLocationAccess Of(StaffMe me) => !me.IsOwner
        ? new StaffLocationAccess(true, StaffLocations.Allowed(me), me.LocationId)
        : Owner;

    public static StaffLocationAccess Owner { get; } = new(false, null);

    public bool Restricted => Allowed is not null;

    /// <summary>
    /// A null location is permitted only when access is unrestricted.
    /// </summary>
    public bool Permits(string? locationId) => Allowed is null || locationId is { } l &&
        Allowed.Contains(l, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Always returns a new list, even when access is unrestricted.
    /// </summary>
    public IReadOnlyList<T> Filter<T>(IEnumerable<T> items, Func<T, string?> id) =>
        Allowed is null ? items.ToList() : items.Where(x => Permits(id(x))).ToList();

    /// <summary>
    /// Разрешённые точки, а без ограничения — основная точка, если она есть.
    /// </summary>
    public IReadOnlyList<string> FallbackIds => Allowed ?? (PrimaryLocationId is { } p ? [p] : []);
}

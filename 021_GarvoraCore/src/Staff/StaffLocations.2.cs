namespace Garvora.Core.Staff;

/// <summary>
/// The two axes a session's locations are addressed by: the owner's scope and the person's own
/// locations.
/// </summary>
public static class StaffLocations
{
    /// <summary>
    /// The locations this session may see — <c>locationScope</c> ∩ <c>locationIds</c>, with an
    /// axis that is <c>null</c> contributing no constraint. <c>null</c> means the whole account.
    /// </summary>
    public static IReadOnlyList<string>? Allowed(StaffMe me)
    {
        // Owners return null before either axis is read, so stray lists on an owner's reply never
        // narrow them.
        if (me.IsOwner) return null;                // nothing to narrow
        IReadOnlyList<string>? scope  = me.LocationScope;
        IReadOnlyList<string>? person = me.LocationIds;
        // One null axis defers wholly to the other; both null gives null, the whole account.
        if (scope is null) return person;
        if (person is null) return scope;
        // Keeps the scope's order and spelling. Example: scope [A, B, C], person [c, D] gives [C];
        // disjoint axes give an empty list, which stays restricted.
        return scope.Where(id => person.Contains(id, StringComparer.OrdinalIgnoreCase)).ToList();
    }
}

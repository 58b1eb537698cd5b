namespace Garvora.Core.Staff;

public static class StaffLocations
{
    /// <summary>
    /// Пересечение <c>locationScope</c> и <c>locationIds</c>; если одной оси нет — другая.
    /// Для владельца — <c>null</c>.
    /// </summary>
    public static IReadOnlyList<string>? Allowed(StaffMe me)
    {
        if (me.IsOwner) return null;
        var scope = me.LocationScope;
        var person = me.LocationIds;
        if (scope is null) return person;
        if (person is null) return scope;
        // Keeps scope's order and casing. For example, scope [A, B] with ids [b, c] gives [A]. An
        // empty result lets the employee see nothing.
        return scope.Where(id => person.Contains(id, StringComparer.OrdinalIgnoreCase)).ToList();
    }
}

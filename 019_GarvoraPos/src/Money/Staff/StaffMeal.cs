namespace Garvora.Pos.Money.Staff;

/// <summary>
/// The two STAFF-MEAL kinds — independent daily ledgers. <c>staff</c> is the
/// classic staff meal (name + sub); <c>guest</c> is a named guest meal.
/// The kind selects the ledger, the policy and the row tag.
/// </summary>
public static class StaffMealKinds
{
    /// <summary>Wire/local identity of the classic staff meal.</summary>
    public const string Staff = "staff";

    /// <summary>Wire/local identity of a guest meal.</summary>
    public const string Guest = "guest";

    /// <summary>True for a known kind.</summary>
    public static bool Is(string k) => k == Staff || k == Guest;

    /// <summary>Every meal kind the device ships and counts.</summary>
    public static IReadOnlyList<string> All { get; } = [Staff, Guest];
}

/// <summary>
/// A line's parsed <c>mealPackage</c>: <c>Kind</c> picks the ledger,
/// <c>MenuValue</c> its value basis (zero when none). <c>StaffSub</c>/<c>StaffName</c>
/// keep their names whatever the kind (a guest's name rides there too).
/// </summary>
public sealed record StaffMealRecord(string Kind, string? StaffSub = null, string? StaffName = null, double MenuValue = 0d);

/// <summary>PER-DAY meal limits. 0/0 (no policy synced → fresh store) imposes
/// NOTHING. These are ceilings, not records: usage is read from the ledger.</summary>
public sealed record StaffMealPolicy(int PerDayCount = 0, double PerDayAmount = 0d)
{
    /// <summary>True when either ceiling is set.</summary>
    public bool IsSet => PerDayCount > 0 || PerDayAmount > 0d;
}

/// <summary>Eligible meals consumed on one (locationId, ymd).</summary>
public sealed record StaffMealUsage(int Count, double Amount);

/// <summary>
/// One order lifted off the Orders ledger for the staff-meal reporting: its
/// <see cref="OrderId"/>, location, status, time and parsed meal.
/// </summary>
public sealed record StaffMealEntry(string OrderId, string LocationId, string Status, string At, StaffMealRecord Meal);

/// <summary>One person/day row: <see cref="Kind"/> picks the ledger, while
/// <see cref="Count"/> counts UNITS and <see cref="Amount"/> VALUE.</summary>
public sealed record StaffMealDayRow(string Key, string Name, string Kind, int Count, double Amount);

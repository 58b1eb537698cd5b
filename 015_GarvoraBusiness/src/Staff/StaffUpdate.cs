/*
 * Pairs an employee with a list of unreturned property strings.
 */
namespace Garvora.Business.Staff;

public sealed record StaffUpdate(StaffEmployee Employee, IReadOnlyList<string> UnreturnedProperty);

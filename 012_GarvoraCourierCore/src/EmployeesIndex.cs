using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Courier.Core;

/// <summary>One employee entry from the staff index. <see cref="Sub"/> is the
/// employee's user id, used to look a person up by id.</summary>
/// <remarks>
/// A lenient read of <c>users/{userId}/staff/employees.json</c>.
/// </remarks>
public sealed record EmployeeEntry(string Sub, string Name, string Role, string Email);

/// <summary>The employee roster read-model.</summary>
public static class EmployeesIndex
{
    /// <summary>Parse an <c>employees.json</c> body leniently. Missing pieces
    /// become empty strings, and entries that are not objects are skipped.</summary>
    public static IReadOnlyList<EmployeeEntry> Parse(string raw)
    {
        var root = Lenient.ParseObject(raw);
        var entries = new List<EmployeeEntry>();
        // A missing or non-array "employees" value yields an empty list rather than an error.
        if (root["employees"] is JsonArray arr)
        {
            foreach (var node in arr)
            {
                // Non-object entries are dropped, so the result can be shorter than the array.
                if (node is JsonObject obj)
                    entries.Add(new EmployeeEntry(
                        Sub: Lenient.Str(obj["sub"]),
                        Name: Lenient.Str(obj["name"]),
                        Role: Lenient.Str(obj["role"]),
                        Email: Lenient.Str(obj["email"])));
            }
        }
        // Duplicate subs are all kept; callers that take the first match see only the earliest
        // entry.
        return entries;
    }
}

using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>
/// One person in the staff index (<c>users/{owner}/staff/employees.json</c>). Fields without a typed
/// member (<c>active</c>, <c>locationIds</c>, <c>offerings</c> …) stay in
/// <see cref="WireModel.UnknownFields"/>.
/// </summary>
public sealed record EmployeeEntry : WireModel
{
    public string? Sub { get; init; }
    public string? Name { get; init; }
    public string? Role { get; init; }
}

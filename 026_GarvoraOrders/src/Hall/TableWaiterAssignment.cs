/*
 * Snapshot of table-waiter assignments: a version defaulting to 1, an update time string, and
 * assignments keyed by string, each holding optional Sub, Name and AssignedAt strings.
 */
using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

/// <summary>Снимок централизованных закреплений (<c>GET /tenant-cfg/table-waiters</c>). Python <c>TableWaitersFile</c>.</summary>
public sealed record TableWaitersFile : WireModel
{
    public int Version { get; set; } = 1;
    public string? UpdatedAt { get; set; }
    public Dictionary<string, TableWaiterAssignment> Assignments { get; set; } = [];
}

public sealed record TableWaiterAssignment : WireModel
{
    public string? Sub { get; set; }
    public string? Name { get; set; }
    public string? AssignedAt { get; set; }
}

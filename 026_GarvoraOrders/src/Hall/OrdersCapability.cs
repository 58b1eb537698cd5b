/*
 * Declares the records for table codes, per-table waiter assignments and location menus. TableCode
 * has non-null fields with service-fee defaults (percentage type, value 0), while the WireModel
 * records leave most fields nullable.
 */
using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

/// <summary>A decoded, keyed table code.</summary>
public sealed record TableCode(
    string Id, string Name, string LocationId,
    bool ServiceFeeEnabled = false, string ServiceFeeType = "percentage", double ServiceFeeValue = 0);

/// <summary>Per-code entry of the KDS code catalog.</summary>
public sealed record CodeEntry : WireModel
{
    public string? Name { get; set; }
    public string? LocationId { get; set; }
    public string? Type { get; set; }
    /// <summary>
    /// Null means the catalog entry did not say; TableCode instead defaults to false.
    /// </summary>
    public bool? ServiceFeeEnabled { get; set; }
    public string? ServiceFeeType { get; set; }
    public double? ServiceFeeValue { get; set; }
}

/// <summary><c>table-waiters.json</c>: per-table waiter assignments.</summary>
public sealed record TableWaitersFile : WireModel
{
    /// <summary>
    /// Starts at 1 when the file does not set it.
    /// </summary>
    public int Version { get; set; } = 1;
    public string? UpdatedAt { get; set; }
    /// <summary>
    /// Starts as an empty map, so lookups need no null check.
    /// </summary>
    public Dictionary<string, TableWaiterAssignment> Assignments { get; set; } = [];
}

public sealed record TableWaiterAssignment : WireModel
{
    public string? Sub { get; set; }
    public string? Name { get; set; }
    public string? AssignedAt { get; set; }
}

/// <summary>A CDN-served location menu view.</summary>
public sealed record CdnMenu : WireModel
{
    public string? LocationId { get; set; }
    public string? Language { get; set; }
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public List<CdnCategory> Categories { get; set; } = [];
    public List<CdnMenuItem> Uncategorized { get; set; } = [];
}

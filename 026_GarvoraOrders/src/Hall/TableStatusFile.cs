using System.Text.Json;
using System.Text.Json.Nodes;

using Garvora.Pos.Hall;

namespace Garvora.Orders.Hall;

/// <summary>
/// Model of restaurants/{R}/{L}/table-status.json
/// ({updatedAt, autoCleaningAfterPayment, marks:{codeId:{status,at,by}}}).
/// </summary>
public sealed record TableMark(TableMarkStatus Status, string At, string? By = null);

public sealed record TableStatusFile
{
    /// <summary>
    /// Empty string, never null, when no timestamp has been set.
    /// </summary>
    public string UpdatedAt { get; init; } = "";
    public bool AutoCleaningAfterPayment { get; init; }
    /// <summary>
    /// Keyed by code id. Empty when no marks exist.
    /// </summary>
    public IReadOnlyDictionary<string, TableMark> Marks { get; init; } =
        new Dictionary<string, TableMark>();

    /// <summary>Unknown top-level keys, preserved verbatim so writes round-trip.</summary>
    public JsonObject Raw { get; init; } = new();
}

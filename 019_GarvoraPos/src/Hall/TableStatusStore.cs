/*
 * Describes parsed tableStatus.json: manual marks keyed by table code id, the clean-after-payment
 * switch, the update time, and the raw JSON object kept alongside.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Hall;

/// <summary>
/// A waiter's table mark: a manual table state, when it was set and by whom.
/// </summary>
public sealed record TableMark(TableMarkStatus Status, string At, string? By = null);

/// <summary>
/// tableStatus.json as parsed: the marks, the clean-after-payment switch and
/// the raw document.
/// </summary>
public sealed record TableStatusFile
{
    /// <summary>
    /// Defaults to empty when not set.
    /// </summary>
    public string UpdatedAt { get; init; } = "";

    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool AutoCleaningAfterPayment { get; init; }

    /// <summary>codeId → mark.</summary>
    public IReadOnlyDictionary<string, TableMark> Marks { get; init; } = new Dictionary<string, TableMark>();

    /// <summary>The whole document.</summary>
    public JsonObject Raw { get; init; } = new();
}

/*
 * Immutable record of a session's state: status, revision, lines, moves, base and current views,
 * selected product, quantity, codes and server error, updated by copying with `with`.
 */
using Garvora.Sync;

namespace Garvora.Tsd.Cells;


public sealed record CellsState
{
    public string SessionId { get; init; } = "";
    public TsdSessionStatus Status { get; init; }
    public long Rev { get; init; }
    public bool? CanPost { get; init; }
    public bool? CanReopen { get; init; }
    public IReadOnlyList<CellLine> Lines { get; init; } = [];
    public IReadOnlyList<CellMove> Moves { get; init; } = [];
    public CellsView Base { get; init; } = new();
    public CellsView View { get; init; } = new();
    public TsdProduct? Product { get; init; }
    public double Qty { get; init; }
    public IReadOnlyList<string> Codes { get; init; } = [];
    public string? From { get; init; }
    public string? LastCell { get; init; }
    public string? ServerError { get; init; }

    /// <summary>
    /// Computed from Status on each read, so it always matches the Status a copy carries.
    /// </summary>
    public bool Closed => TsdSessionStatuses.IsClosed(Status);
}

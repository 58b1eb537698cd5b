/*
 * Holds the board snapshot and the reply that every cash-shift call returns. A reply is Ok exactly
 * when a board is present, so a failed reply has no board and no raw body, only a failure kind, a
 * status and an optional error.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Business.ShiftTasks;

public sealed record ShiftBoard
{
    public int SchemaVersion { get; init; } = 1;
    public string LocationId { get; init; } = "";
    public string UpdatedAt { get; init; } = "";
    public IReadOnlyList<ShiftTag> Tags { get; init; } = Array.Empty<ShiftTag>();
    public IReadOnlyList<ShiftTask> Tasks { get; init; } = Array.Empty<ShiftTask>();
    /// <summary>The board's translation language and pause reason; null when the board is not translated.</summary>
    public ShiftTrInfo? TrInfo { get; init; }
}

public sealed record ShiftReply(
    ShiftBoard? Board,
    string? Raw,
    ShiftFailure Failure,
    int Status = 0,
    string? Error = null)
{
    /// <summary>
    /// Success depends only on Board, not on Failure or Status.
    /// </summary>
    public bool Ok => Board is not null;

    public static ShiftReply Fail(ShiftFailure f, int status = 0, string? error = null) =>
        new(null, null, f, status, error);
}

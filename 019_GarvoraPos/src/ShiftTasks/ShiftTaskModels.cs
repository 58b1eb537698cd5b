using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garvora.Pos.ShiftTasks;

/// Who ticked a task done (sub plus a cached display name).
public sealed record ShiftTaskUser(string Sub = "", string Name = "");

/// A color label defined by managers and shared by every work task.
/// Name is the stable check value, Color is a display string.
public sealed record ShiftTaskTag(string Id = "", string Name = "", string Color = "");

/// One to-do with its full lifecycle. Field names mirror the server
/// JSON, which is why this uses init properties with explicit defaults
/// instead of a positional record: a payload that omits a key must not throw.
public sealed record ShiftTaskItem
{
    public const string StatusOpen = "open";
    public const string StatusDoing = "doing";
    public const string StatusDone = "done";

    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Note { get; init; } = "";

    /// Tag names referencing the tag set, managed from the desktop.
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A payload without a status key reads as open.
    /// </summary>
    public string Status { get; init; } = StatusOpen;
    public string Priority { get; init; } = "normal";
    public string DueDate { get; init; } = "";
    public int SortOrder { get; init; }

    public ShiftTaskUser? DoneBy { get; init; }
    public string DoneAt { get; init; } = "";
    public string? BlockedNote { get; init; }
    public bool DoneNeedsMore { get; init; }

    /// <summary>
    /// Status is compared with ordinal, case-sensitive ==, so "Done" or an unknown value counts as
    /// neither done nor doing.
    /// </summary>
    public bool IsDone => Status == StatusDone;
    public bool IsDoing => Status == StatusDoing;
    /// <summary>
    /// Only the exact string "high" counts; the default "normal" and any other value do not.
    /// </summary>
    public bool IsHigh => Priority == "high";
}

/// The location's whole task list as the server serves it.
public sealed record ShiftTaskBoard
{
    public string LocationId { get; init; } = "";

    /// Version stamp of the board, the cheap version check.
    public string UpdatedAt { get; init; } = "";

    public IReadOnlyList<ShiftTaskTag> Tags { get; init; } = Array.Empty<ShiftTaskTag>();
    public IReadOnlyList<ShiftTaskItem> Tasks { get; init; } = Array.Empty<ShiftTaskItem>();
}

/// Outcome of one fetch or mutation. Board is null on failure;
/// the cause is given by Failure.
public sealed record ShiftTasksReply(ShiftTaskBoard? Board, ShiftTasksFailure Failure,
    int Status = 0, string? Error = null)
{
    /// <summary>
    /// Ok looks only at Board, not Failure, so a reply carrying a board is Ok whatever Failure
    /// holds.
    /// </summary>
    public bool Ok => Board != null;
    /// <summary>
    /// Always builds a reply without a board, so Ok is false.
    /// </summary>
    public static ShiftTasksReply Fail(ShiftTasksFailure f, int status = 0, string? error = null)
        => new(null, f, status, error);
}

/// Why the last fetch or mutation failed; None after a success.
public enum ShiftTasksFailure { None, Offline, Auth, Rejected }

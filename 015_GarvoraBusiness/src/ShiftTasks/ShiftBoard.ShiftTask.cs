namespace Garvora.Business.ShiftTasks;

/// <summary>One task on the shared cash-shift board. A task can carry several tags,
/// which is why Tags is a list rather than a single field.</summary>
public sealed record ShiftTask
{
    public const string StatusOpen = "open";
    public const string StatusDoing = "doing";
    public const string StatusDone = "done";

    public const string PriorityNormal = "normal";
    public const string PriorityHigh = "high";

    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Note { get; init; } = "";
    /// <summary>Tag names (not colors). See ShiftBoard.Tags for the per-board color catalog.</summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public string Status { get; init; } = StatusOpen;
    public string Priority { get; init; } = PriorityNormal;
    /// <summary>YYYY-MM-DD, or "" if no deadline.</summary>
    public string DueDate { get; init; } = "";
    public int SortOrder { get; init; }

    // Provenance — who did what and when.
    public ShiftUser CreatedBy { get; init; }
    public string CreatedAt { get; init; } = "";
    public string UpdatedAt { get; init; } = "";
    /// <summary>Who marked it done. Null unless Status == StatusDone.</summary>
    public ShiftUser? DoneBy { get; init; }
    public string DoneAt { get; init; } = "";

    // ---- Blocking ----------------------------------------------------------------------------
    /// <summary>Non-null while someone marked this task stuck. Cleared explicitly.</summary>
    public ShiftBlocker? BlockedBy { get; init; }
    /// <summary>Task ids this one is waiting on. Empty when not waiting on anything.</summary>
    public IReadOnlyList<string> DependsOn { get; init; } = Array.Empty<string>();

    // ---- Done verification -------------------------------------------------------------------
    public int EstimateMinutes { get; init; }
    /// <summary>What a task needs before it can be marked done.</summary>
    public ShiftDoneRule DoneRequires { get; init; }
    /// <summary>Set when the task came from a template. Empty for ad-hoc tasks.</summary>
    public string TemplateId { get; init; } = "";
    /// <summary>Times rescheduled.</summary>
    public int RescheduleCount { get; init; }

    public bool IsDone => Status == StatusDone;
    public bool IsDoing => Status == StatusDoing;
    public bool IsHigh => Priority == PriorityHigh;
    /// <summary>True while someone has flagged this task as blocked.</summary>
    public bool IsBlocked => BlockedBy is not null;
    public bool IsFromTemplate => !string.IsNullOrWhiteSpace(TemplateId);
}

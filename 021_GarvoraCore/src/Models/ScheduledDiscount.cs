namespace Garvora.Core.Models;

/// <summary>
/// One entry of a menu's schedule: a named percent discount with its own weekday
/// schedule, which can be disabled or scoped to a single segment.
/// </summary>
public sealed record ScheduledDiscount(
    string Id,
    string Label,
    double Percent,
    IReadOnlyList<ScheduleDay> Schedule,
    bool Enabled = true,
    string? SegmentId = null);

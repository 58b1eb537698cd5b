using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>
/// A single time window on a given weekday.
/// </summary>
public sealed record SchedulePeriod : WireModel
{
    public string Start { get; set; } = "";
    public string End { get; set; } = "";
    /// <summary>
    /// Set when the window runs past midnight, so End falls on the following day.
    /// </summary>
    public bool Overnight { get; set; }
}

/// <summary>
/// One weekday entry in a schedule, with its periods and an optional
/// ValidFrom / ValidTo date range.
/// </summary>
public sealed record ScheduleDay : WireModel
{
    public string Weekday { get; set; } = "";
    /// <summary>
    /// Set per weekday alongside Periods, which may be empty.
    /// </summary>
    public bool IsOpen { get; set; }
    public List<SchedulePeriod> Periods { get; set; } = [];
    /// <summary>
    /// Both bounds are optional; when null, the entry has no date limit on that side.
    /// </summary>
    public string? ValidFrom { get; set; }
    public string? ValidTo { get; set; }
}

using Garvora.Orders.Hall;
using System.Collections.Generic;

namespace Garvora.Pos.Hall.Timeline;

/// <summary>UI-agnostic output of the reservation timeline: everything the timeline screen reads. One row per table,
/// plus the hour marks of the window. Window bounds are epoch-ms.</summary>
public sealed record ReservationTimelineModel(string Day, long WindowStartMs, long WindowEndMs, IReadOnlyList<TimelineHour> Hours,
    IReadOnlyList<TimelineRow> Rows, double? Now, int ReservationCount);

using System.Collections.Generic;

namespace Garvora.Orders.KitchenPaper;

/// <summary>One weekly open window.</summary>
public sealed record KitchenStationSchedule(
    IReadOnlyList<int> Days,
    string From,
    string To);

/// <summary>
/// A kitchen-printer station: which categories its printers carry and
/// an optional weekday-window schedule.
/// </summary>
public sealed record KitchenStation(
    string Id,
    string Name,
    IReadOnlyList<string> CategoryIds,
    string? LocationId = null,
    bool Fallback = false,
    KitchenStationSchedule? Schedule = null);

using System.Collections.Generic;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// A named set of kitchen stations at a location that are shown together.
/// </summary>
public sealed record KitchenStationSet(
    string Id,
    string Name,
    string LocationId,
    IReadOnlyList<string> StationIds,
    bool Active);

using System.Collections.Generic;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// A location's station state: the active stations, the per-station off list and the chosen set.
/// </summary>
public sealed record KitchenStationActivity(
    IReadOnlyList<KitchenStation> Active,
    IReadOnlyDictionary<string, string> Off,
    KitchenStationSet Set);

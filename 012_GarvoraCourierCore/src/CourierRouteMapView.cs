using System.Collections.Generic;
using System.Linq;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>
/// What the courier's map page shows about their route selection. Built once
/// by <see cref="RouteMapProjection"/> from one <see cref="CourierUiState"/>;
/// shells choose only presentation form, never selection or the chooser's laws.
/// </summary>
public sealed record CourierRouteMapView(
    /// <summary>
    /// The map's stops: restaurants, then the live orders (active, ready,
    /// preparing), then the courier's last location. Return legs and orders
    /// without a finite pin never appear.
    /// </summary>
    IReadOnlyList<CourierMapStop> Stops,
    /// <summary>How many selected orders resolved to a live order.</summary>
    int StopCount,
    /// <summary>Offer "Create route".</summary>
    bool CanBuild,
    /// <summary>Offer "Optimize route" (two or more selected stops).</summary>
    bool CanOptimize,
    /// <summary>A route decision is present to clear.</summary>
    bool CanClear,
    /// <summary>A build or optimize request is in flight.</summary>
    bool Loading,
    /// <summary>The displayed route decision, if any.</summary>
    RouteResult? Route,
    /// <summary>The build/optimize failure, if any.</summary>
    CourierRouteError? Error
)
{
    /// <summary>
    /// No place is shown — no restaurants, order stops, or the courier's own
    /// location. Only this shows the no-data state.
    /// </summary>
    public bool Empty => Stops.Count == 0;
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>
/// Projects the courier map's route selection out of a <see cref="CourierUiState"/>:
/// which live stops are shown and whether the shell can build, optimize, or
/// clear the route. A pure read of values already in the state — no service,
/// no clock, no tag.
/// </summary>
/// <remarks>
/// Chooser laws:
/// <list type="bullet">
/// <item>An order stop is a finite live order pin that is not a return leg
/// (<see cref="CourierLifecycle.ReturnWork(string?)"/>), in the held display
/// order — active, ready, then preparing, the feed's focus order.</item>
/// <item>Build is offered from one selected stop, optimize from two, and
/// neither while a request is in flight.</item>
/// <item>Clear is offered while a route decision exists.</item>
/// </list>
/// </remarks>
public static class RouteMapProjection
{
    public static CourierRouteMapView Of(CourierUiState ui)
    {
        var sections = ui.Sections;
        // Concatenation keeps the focus order active, ready, then preparing; the map stop list and
        // the selected count both depend on this one list.
        var active = sections.MyActive.Concat(sections.Ready).Concat(sections.Preparing).ToList();
        var stops = new List<CourierMapStop>();
        foreach (var loc in ui.Locations.Values)
        {
            // Restaurants without both coordinates are skipped rather than pinned at a default
            // position.
            if (loc is { Lat: { } lat, Lng: { } lng })
                stops.Add(new CourierMapStop("rest-" + loc.Id, lat, lng, CourierMapStopKind.Restaurant, null, null, false));
        }
        foreach (var o in active)
        {
            // Return legs and orders lacking either coordinate get no pin, though they still count
            // toward the selection below.
            if (o is { Lat: { } lat, Lng: { } lng }
                && !CourierLifecycle.ReturnWork(o.LifecycleCanon()))
            {
                stops.Add(new CourierMapStop(
                    o.OrderId,
                    lat,
                    lng,
                    CourierMapStopKind.Order,
                    o.OrderNumber?.ToString(CultureInfo.InvariantCulture),
                    o.Status,
                    ui.RouteSelection.Contains(o.OrderId)));
            }
        }
        // The courier's own pin goes last so it draws above restaurant and order pins.
        if (ui.LastLocation is { } me)
            stops.Add(new CourierMapStop("me", me.Lat, me.Lng, CourierMapStopKind.Courier, null, null, false));
        // Only selections that still match a live order count, so ids left behind after the feed
        // moves on never enable build or optimize.
        var selected = ui.RouteSelection.Count(id => active.Any(o => o.OrderId == id));
        return new CourierRouteMapView(
            stops,
            selected,
            CanBuild: !ui.RouteLoading && selected > 0,
            CanOptimize: selected >= 2 && !ui.RouteLoading,
            CanClear: ui.Route != null,
            Loading: ui.RouteLoading,
            Route: ui.Route,
            Error: ui.RouteError);
    }

    /// <summary>
    /// The order a route stop should open, or <c>null</c> when the stop is not
    /// a live order of this shift (the feed moved on since the route was
    /// planned).
    /// </summary>
    public static string? OrderToOpen(CourierUiState ui, string stopId)
    {
        var sections = ui.Sections;
        // The same three sections as the map, so a stop opens only while its order is still live.
        return sections.MyActive.Concat(sections.Ready).Concat(sections.Preparing).Any(o => o.OrderId == stopId)
            ? stopId
            : null;
    }
}

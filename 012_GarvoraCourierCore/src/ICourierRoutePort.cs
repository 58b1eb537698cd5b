/*
 * Requests a route over an ordered list of LatLng points, optionally optimized.
 */
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

public interface ICourierRoutePort
{
    Task<RouteResult> RouteAsync(
        IReadOnlyList<LatLng> points,
        bool optimize,
        CancellationToken ct = default);
}

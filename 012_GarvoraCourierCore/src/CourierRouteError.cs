/*
 * Two route error cases; NeedStops is zero and therefore the default value.
 */
namespace Garvora.Courier.Core;

public enum CourierRouteError
{
    NeedStops,
    Route,
}

namespace Garvora.Pos.Bridge;

/// <summary>
/// Pure choice of which bridge this terminal should trust, so the rule is
/// testable without a process launch or a socket: local when its pid is
/// alive and it serves this location; otherwise the LAN paired bridge if
/// one exists; otherwise nothing.
/// </summary>
public static class BridgeRoutePolicy
{
    /// <summary>
    /// A live local bridge serving another location is passed over. With localAlive true,
    /// localServesLocation false and lanPaired true, the route is Lan.
    /// </summary>
    public static BridgeRoute Pick(
        bool localAlive, bool localServesLocation, bool lanPaired) =>
        localAlive && localServesLocation
            ? BridgeRoute.Local
            : lanPaired
                ? BridgeRoute.Lan
                : BridgeRoute.None;
}

namespace Garvora.Delivery.Tracking;

public sealed partial class CourierTracker
{
    /// <summary>
    /// The targets read before the presence write that are still on the bus after it, in their
    /// first order: an order that left the bus meanwhile gets no further track point.
    /// </summary>
    private static IEnumerable<TrackTarget> FreshTargets(
        IReadOnlyList<TrackTarget> before, IReadOnlyList<TrackTarget> now) =>
        before.Where(now.Contains);
}

/*
 * Holds one location's courier rows with their fetch time and counts online, available and
 * position-less couriers from them.
 */
namespace Garvora.Business.Delivery;

/// <summary>
/// Unveränderliche Momentaufnahme von <c>delivery/couriers</c> mit Abrufzeitpunkt.
/// </summary>
public sealed record CouriersSnapshot(
    string LocationId,
    IReadOnlyList<CourierRow> Couriers,
    int FreshSec,
    long FetchedAtMs)
{
    public int OnLine => Couriers.Count(c => c.Online);
    public int Free => Couriers.Count(c => c.Available);
    /// <summary>
    /// Offline couriers without latitude or longitude are not counted here.
    /// </summary>
    public int WithoutPosition => Couriers.Count(c => c.Online && !c.HasPosition);
}

/*
 * Wraps optional coordinates and address; DeliveryIntents turns them into navigation candidates
 * per app.
 */
using Garvora.Delivery.Format;

namespace Garvora.Courier.Core;

public sealed record CourierNavTarget(double? Lat, double? Lng, string? Address)
{
    public IReadOnlyList<string> Candidates(string? navApp)
        => DeliveryIntents.NavCandidates(Lat, Lng, Address, navApp);
}

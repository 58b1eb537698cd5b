using System.Text.Json.Nodes;

namespace Garvora.Business.Delivery;

/// One server-side delivery zone, as the admin edits it: its polygon and the
/// optional fee, minimum order and ETA rules. Null values mean inherit.
public sealed record DeliveryZoneView(
    string Id,
    string Name,
    IReadOnlyList<(double Lat, double Lng)> Polygon,
    double? DeliveryFee = null,
    double? MinOrder = null,
    int? EtaMinutes = null,
    bool Disabled = false,
    bool Legacy = false)
{
    /// A polygon needs three vertices to bound an area. Below that the zone
    /// cannot match any order, so the editor flags it rather than pretends.
    public bool Complete => Polygon.Count >= 3;
}

namespace Garvora.Business.Delivery;

/// <summary>
/// Was die Einsatz-Karte an einer Stelle zeigt: die Abholstelle
/// (Standort), eine Bestell-Zustelladresse, oder eine Kurier-Position.
/// </summary>
public sealed record CourierMapPoint(string Id, CourierMapPoint.Kinds Kind, double Lat, double Lng, string Label, CourierState? State = null, string? CourierSub = null)
{
    /// <summary>
    /// Lat and Lng of this record are not nullable, unlike CourierRow, so each point needs a known
    /// position.
    /// </summary>
    public enum Kinds { Venue, Courier, Destination }
}

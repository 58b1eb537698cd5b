namespace Garvora.Business.Delivery;

/// <summary>
/// Eine Bestellung eines Kuriers aus <c>delivery/couriers</c>.
/// </summary>
public sealed record CourierOrderRef(
    string OrderId,
    string Domain,
    string Status,
    string PickedUpAt)
{
    /// <summary>Unterwegs/abgeholt: returning, oder delivering mit gesetztem pickedUpAt (D177).</summary>
    public bool InTransit => Status == "returning" || (Status == "delivering" && !string.IsNullOrWhiteSpace(PickedUpAt));
}

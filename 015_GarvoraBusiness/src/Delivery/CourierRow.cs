namespace Garvora.Business.Delivery;

/// <summary>
/// Eine Zeile des <c>delivery/couriers</c>-Read-Modells (D177).
/// </summary>
public sealed partial record CourierRow(
    string Sub,
    string Name,
    CourierState State,
    bool Online,
    bool Available,
    double? Lat,
    double? Lng,
    string At,
    int? AgeSec,
    int ActiveOrders,
    IReadOnlyList<CourierOrderRef> Orders,
    bool SosActive)
{
    /// <summary>Unterwegs/abgeholt — die Zustellung läuft noch.</summary>
    public IReadOnlyList<CourierOrderRef> InTransit => Orders.Where(o => o.InTransit).ToList();

    /// <summary>Wartet auf Abholung (delivering ohne pickedUpAt).</summary>
    public IReadOnlyList<CourierOrderRef> WaitingPickup => Orders.Where(o => !o.InTransit).ToList();

    /// <summary>Hat eine bekannte Position.</summary>
    public bool HasPosition => Lat.HasValue && Lng.HasValue;
}

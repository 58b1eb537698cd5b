namespace Garvora.Courier.Core;

/// <summary>
/// Точка на карте: координаты, вид, подпись, статус и признак выбора.
/// </summary>
public sealed record CourierMapStop(
    string Id,
    double Lat,
    double Lng,
    CourierMapStopKind Kind,
    string? Label = null,
    string? Status = null,
    bool Selected = false);

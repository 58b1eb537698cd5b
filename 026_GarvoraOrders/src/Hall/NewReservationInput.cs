namespace Garvora.Orders.Hall;

/// Input for an admin-created reservation.
public sealed record NewReservationInput(
    string Start,
    int DurationMinutes,
    int PartySize,
    string Name,
    string? Phone = null,
    string? Comment = null,
    string? TableId = null,
    string? HallId = null,
    string? CodeId = null,
    string? TableLabel = null,
    string? ResourceId = null,
    string? ServiceItemId = null);

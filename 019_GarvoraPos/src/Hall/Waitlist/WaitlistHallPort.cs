using Garvora.Orders.Hall;

namespace Garvora.Pos.Hall.Waitlist;

/// <summary>Seam over the reservations owner path, so seating reuses the reservation engine
/// rather than growing a second copy; this file only names the shape.</summary>
public sealed record WaitlistHallPort(
    Func<NewReservationInput, CancellationToken, Task<Reservation>> CreateReservation,
    Func<Reservation, CancellationToken, Task<bool>> SeatReservation,
    Func<string, CancellationToken, Task<IReadOnlyList<Reservation>>> ReadReservations,
    Func<bool> Online);

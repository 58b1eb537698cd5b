/*
 * Storage seam for one location's reservations: fetch the list and table codes, patch one
 * reservation with JSON, and fetch its acknowledgment, which is the same ack type the enrollments
 * backend returns for seats.
 */
namespace Garvora.Business.Reservations;

using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Orders.Hall;

/// <summary>Where this location keeps its reservation data.</summary>
public interface IReservationsBackend
{
    Task<IReadOnlyList<Reservation>> FetchAsync(string locationId, CancellationToken ct = default);
    Task<IReadOnlyList<TableCode>> FetchTablesAsync(string locationId, CancellationToken ct = default);
    Task<Garvora.Core.Models.SignalResult> UpdateAsync(string locationId, string reservationId, JsonObject patch, CancellationToken ct = default);
    Task<ReservationAck> FetchAckAsync(string locationId, string reservationId, CancellationToken ct = default);
}

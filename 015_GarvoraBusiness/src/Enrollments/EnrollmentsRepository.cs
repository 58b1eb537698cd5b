/*
 * Enrollment notices and the backend seam for seats: read the canon and session-file strings,
 * patch one seat with JSON, and fetch that seat's acknowledgment.
 */
namespace Garvora.Business.Enrollments;

using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

public enum EnrollNotice { Done, Rejected, Unknown, Failed, NotFound }

public interface IEnrollmentsBackend
{
    Task<string> CanonAsync(CancellationToken ct = default);
    Task<string> SessionFileAsync(string locationId, string sessionId, CancellationToken ct = default);
    Task<Garvora.Core.Models.SignalResult> UpdateAsync(string locationId, string seatId, JsonObject patch, CancellationToken ct = default);
    Task<Reservations.ReservationAck> FetchAckAsync(string locationId, string seatId, CancellationToken ct = default);
}

using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Core.Storage;
using Garvora.Orders.Hall;

namespace Garvora.Business.Reservations;

/// <summary>The reservation write boundary: fetch bookings and tables, send patches, and probe the
/// acknowledgement — a missing acknowledgement is a quiet null.</summary>
public interface IReservationsBackend
{
    Task<IReadOnlyList<Reservation>> FetchAsync(string locationId, CancellationToken ct = default);
    Task<IReadOnlyList<TableCode>> FetchTablesAsync(string locationId, CancellationToken ct = default);
    Task<SignalResult> UpdateAsync(string locationId, string reservationId, JsonObject patch, CancellationToken ct = default);
    Task<ReservationAck?> FetchAckAsync(string locationId, string reservationId, CancellationToken ct = default);
}

/// <summary>The adapter to HallRepository. The folderOf seam maps a location id to its public
/// upload folder. The ack probe reads the public result object with a `?t=` cache-buster so a
/// cached read is never taken for a fresh one.</summary>
public sealed class HallReservationsBackend(HallRepository hall, Func<string, string> folderOf,
    IS3Storing storage, string ordersPublicBase, TimeProvider? clock = null) : IReservationsBackend
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    public Task<IReadOnlyList<Reservation>> FetchAsync(string locationId, CancellationToken ct = default) =>
        hall.FetchReservationsAsync(locationId, ct);

    public Task<IReadOnlyList<TableCode>> FetchTablesAsync(string locationId, CancellationToken ct = default) =>
        hall.FetchTableCodesAsync(locationId, ct);

    /// <summary>
    /// Writes go to the folder folderOf gives for the location, and the raw location id is passed
    /// as well.
    /// </summary>
    public Task<SignalResult> UpdateAsync(string locationId, string reservationId, JsonObject patch, CancellationToken ct = default) =>
        hall.UpdateReservationAsync(folderOf(locationId), reservationId, patch, locationId, ct);

    /// <summary>
    /// Folder and reservation id are upper-cased, and trailing slashes on the base are trimmed so
    /// exactly one slash joins them. The ?t= value is the current epoch ms, so each probe asks for
    /// a different URL.
    /// </summary>
    public string AckUrl(string locationId, string reservationId) =>
        $"{ordersPublicBase.TrimEnd('/')}/{folderOf(locationId).ToUpperInvariant()}/{reservationId.ToUpperInvariant()}.rsv.result.json"
        + $"?t={_clock.GetUtcNow().ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    public async Task<ReservationAck?> FetchAckAsync(string locationId, string reservationId, CancellationToken ct = default)
    {
        // Any failure, a missing object or a bad body included, becomes null. Cancellation still
        // propagates so a caller can stop probing.
        try { return ReservationAck.Parse(await storage.GetPublicAsync(AckUrl(locationId, reservationId), ct).ConfigureAwait(false)); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; } // probe only — never surfaced
    }
}

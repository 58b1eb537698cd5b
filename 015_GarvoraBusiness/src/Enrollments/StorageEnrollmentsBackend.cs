using Garvora.Business.Data;
using Garvora.Business.Reservations;
using Garvora.Core.Models;
using Garvora.Core.Storage;
using System.Text.Json.Nodes;

namespace Garvora.Business.Enrollments;

/// <summary>Storage backend of the enrollments workspace (<see cref="IEnrollmentsBackend"/>). The users file
/// and the session files are read <b>raw</b>, not loosely: an absent file is allowed (read as <c>null</c>), a
/// present-but-unreadable one is not. The state changes are the shared reservations wrapper, delegated
/// as-is (<see cref="HallReservationsBackend"/>).</summary>
public sealed class StorageEnrollmentsBackend : IEnrollmentsBackend
{
    private readonly BusinessEnv _env;
    private readonly HallReservationsBackend _reservations;

    public StorageEnrollmentsBackend(BusinessEnv env, HallReservationsBackend rsv)
    {
        _env = env;
        _reservations = rsv;
    }

    public async Task<string?> CanonAsync(CancellationToken ct = default)
    {
        // The owner is resolved again on every call, so each key is scoped to the current owner. A
        // failure here is not caught and surfaces to the caller.
        string ownerId = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        return await ReadOrNullAsync(ClassEnrollments.UsersCanonKey(ownerId), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Null means this session's seats file is absent. An unreadable file throws instead.
    /// </summary>
    public async Task<string?> SessionFileAsync(string locationId, string sessionId,
                                                CancellationToken ct = default)
    {
        string ownerId = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        return await ReadOrNullAsync(ClassEnrollments.SessionFileKey(ownerId, locationId, sessionId),
            ct).ConfigureAwait(false);
    }

    // The shared reservations wrapper, delegated as-is.
    public Task<SignalResult> UpdateAsync(string locationId, string seatId, JsonObject patch,
                                          CancellationToken ct = default)
        => _reservations.UpdateAsync(locationId, seatId, patch, ct);

    public Task<ReservationAck> FetchAckAsync(string locationId, string seatId,
                                              CancellationToken ct = default)
        => _reservations.FetchAckAsync(locationId, seatId, ct);

    /// <summary>Absent (not-found) reads as null on purpose; every other failure surfaces — reading a
    /// present-but-unreadable blob as "no data" would hide it. Cancellation is the caller's own decision.</summary>
    private async Task<string?> ReadOrNullAsync(string key, CancellationToken ct)
    {
        // The `when` filter decides before anything is caught, so any failure it rejects leaves
        // with its original stack. Cancellation is tested first and never reaches the classifier,
        // even if the classifier would call it NotFound.
        try
        { return await _env.Storage.DownloadTextAsync(_env.DataBucket, key, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException
                                   && StorageReadFailures.Classify(ex)
                                      == StorageReadFailure.NotFound)
        { return null; }
    }
}

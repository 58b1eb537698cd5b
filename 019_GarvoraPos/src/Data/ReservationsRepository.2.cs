using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Orders.Hall;
using Garvora.Orders.Signals;
using Garvora.Pos.Sync;
using Garvora.Sync;

namespace Garvora.Pos.Data;

/// <summary>
/// Result of <see cref="ReservationsRepository.CreateReservationAsync"/>.
/// Carries both the locally-built canon entry and the signal result.
/// The consumer can use the entry to drive optimistic local UI; a
/// re-fetch through <see cref="ReservationsRepository.FetchReservationsAsync"/>
/// picks up the final canon.
/// </summary>
public sealed record ReservationCreateResult(Reservation Reservation, SignalResult Signal);

/// <summary>
/// Reservations — sibling of <see cref="PosRepository"/>.
///
/// Two transports:
/// <list type="bullet">
///   <item><description><b>Read</b> goes through the shared canon read
///     (<c>FetchReservationsAsync</c>) of the owner's
///     <c>reservations.json</c> file.</description></item>
///   <item><description><b>Create / update / confirm / cancel</b>
///     go through the Worker via <see cref="Signals"/>
///     (<see cref="HallRepository"/>). The Worker's
///     <c>reservation</c> intent merges the patch against the
///     canonical entry — a client snapshot never writes the whole
///     canon.</description></item>
/// </list>
/// </summary>
public sealed class ReservationsRepository
{
    private readonly IS3Storing _s3;
    private readonly ISessionProviding _sessions;
    private readonly TimeProvider? _time;

    /// <summary>
    /// <paramref name="s3"/> carries the session-resolved transport;
    /// <paramref name="sessions"/> resolves the owner used when reading
    /// <c>reservations.json</c>. <c>sink</c> and <c>time</c> are handed
    /// to the <see cref="HallRepository"/> behind <see cref="Signals"/>.
    /// </summary>
    public ReservationsRepository(
        IS3Storing s3,
        ISessionProviding sessions,
        Garvora.Core.Signal.ISignalCommandSink? sink = null,
        TimeProvider? time = null)
    {
        _s3 = s3;
        _sessions = sessions;
        _time = time;
        // The hall repository gets the same storage, session, sink and clock as this class, so
        // reads and signals resolve the same owner and timestamps agree.
        Signals = new HallRepository(s3, sessions, sink, time);
    }

    /// <summary>
    /// Reservation signal seam. The intent-specific helpers
    /// (<c>UpdateReservationAsync</c>,
    /// <c>UpdateReservationStatusAsync</c>,
    /// <c>AssignReservationTableAsync</c>, <c>CreateReservationAsync</c>)
    /// live there. This repo exposes them as passthrough members
    /// so a consumer holding a <see cref="ReservationsRepository"/>
    /// can drive any reservation signal without grabbing a second
    /// tier.
    /// </summary>
    public HallRepository Signals { get; }

    /// <summary>
    /// With no clock injected the system clock is used; tests pass a TimeProvider to get repeatable
    /// epoch-ms values.
    /// </summary>
    private long Now() => (_time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// Cache key for the reservations file.
    /// </summary>
    private const string RsvDataKey = "reservations.json";

    /// <summary>
    /// Read the reservations bucket. Returns entries for
    /// <paramref name="locationId"/>, or an empty list when the
    /// read yields no value.
    /// </summary>
    public async Task<IReadOnlyList<Reservation>> FetchReservationsAsync(
        string locationId, CancellationToken ct = default)
    {
        var read = await ReadReservationsAsync(locationId, ct).ConfigureAwait(false);
        // An absent value collapses to an empty array, so callers never see null and cannot tell a
        // missing file from a location with no bookings.
        return read.Value ?? Array.Empty<Reservation>();
    }

    /// <summary>
    /// Cache-first read of the reservations bucket. Delegates to the
    /// shared <see cref="PosCanonRead.ReadOwnerFileAsync{T}"/>
    /// primitive, parsing through <see cref="ParseReservations"/>.
    /// </summary>
    public Task<CopyRead<IReadOnlyList<Reservation>>> ReadReservationsAsync(
        string locationId, CancellationToken ct = default)
    {
        // The empty array is the fallback value for the shared read, and the location filter is
        // captured in the parse lambda, so every location reads the same owner file under one
        // cache key.
        return PosCanonRead.ReadOwnerFileAsync<IReadOnlyList<Reservation>>(_s3, _sessions, RsvDataKey,
            Array.Empty<Reservation>(),
            raw => ParseReservations(raw, locationId), Now, ct);
    }

    /// <summary>
    /// Parse the raw <c>ReservationsFile</c> shape and extract the
    /// entries for one location. A missing location yields an empty
    /// list; the output never carries <c>null</c>.
    /// </summary>
    public static IReadOnlyList<Reservation> ParseReservations(string raw, string locationId)
    {
        // The whole file is deserialized even though only one location is kept; the other
        // locations are discarded after parsing.
        ReservationsFile file = GarvoraJson.Deserialize<ReservationsFile>(raw);
        // An unknown location id yields null here, which the next line turns into a fresh empty
        // list rather than a shared one.
        var loc = file.Locations.GetValueOrDefault(locationId);
        // Entries come out in dictionary value order, so callers must not assume any sort by time
        // or id.
        return loc?.Values.ToList() ?? new List<Reservation>();
    }

    /// <summary>
    /// Update an existing reservation. <paramref name="patch"/>
    /// carries only the changed keys; the Worker merges it against
    /// the canonical entry.
    /// </summary>
    public Task<SignalResult> UpdateReservationAsync(
        string domain, string rsvId, System.Text.Json.Nodes.JsonObject patch,
        string? locationId = null, CancellationToken ct = default) =>
        Signals.UpdateReservationAsync(domain, rsvId, patch, locationId, ct);

    /// <summary>
    /// Transition a reservation's state (e.g. <c>pending → confirmed →
    /// arrived</c>, or <c>cancelled</c>).
    /// </summary>
    public Task<SignalResult> UpdateReservationStatusAsync(
        string domain, string rsvId, string status,
        string? locationId = null, CancellationToken ct = default) =>
        Signals.UpdateReservationStatusAsync(domain, rsvId, status, locationId, ct);

    /// <summary>
    /// Assign a table to a reservation. The
    /// <c>tableId / hallId / codeId / tableLabel</c> tuple lets the
    /// consumer address a specific seat so the renderer can show where
    /// the reservation was placed.
    /// </summary>
    public Task<SignalResult> AssignReservationTableAsync(
        string domain, string rsvId,
        string? tableId = null, string? hallId = null,
        string? codeId = null, string? tableLabel = null,
        string? locationId = null, CancellationToken ct = default) =>
        Signals.AssignReservationTableAsync(domain, rsvId, tableId, hallId,
            codeId, tableLabel, locationId, ct);

    /// <summary>
    /// Create a new reservation for <paramref name="locationId"/>:
    /// builds the canon entry and writes one <c>reservation</c> signal
    /// for the bound domain.
    /// </summary>
    public async Task<ReservationCreateResult> CreateReservationAsync(
        string domain, string locationId, NewReservationInput input,
        CancellationToken ct = default)
    {
        // The entry is built and the signal written inside the hall repository; this method only
        // repackages the tuple, so the returned entry is the local copy, not a re-read of the
        // canon.
        var (rsv, signal) = await Signals.CreateReservationAsync(domain,
            locationId, input, ct).ConfigureAwait(false);
        return new ReservationCreateResult(rsv, signal);
    }

    // ─── Pure builders (statics) ──────────────────────────────────────

    /// <summary>
    /// Build the canon entry for a new reservation.
    /// Caller-supplied <paramref name="id"/> wins over a newly
    /// generated id; same for <paramref name="nowIso"/> over the
    /// current time.
    /// </summary>
    /// <param name="locationId">Location the reservation belongs to.</param>
    public static Reservation BuildAdminReservation(
        string locationId,
        NewReservationInput input,
        string? id = null,
        string? nowIso = null) =>
        HallRepository.BuildAdminReservation(locationId, input,
            id ?? NewReservationId(),
            nowIso ?? OrderPayloads.NowIso());

    /// <inheritdoc cref="HallRepository.NewReservationId"/>
    public static string NewReservationId() => HallRepository.NewReservationId();
}

/*
 * Reads one location's reservations from a shared per-owner file and sends every hall write
 * through a HallRepository signal runtime. ReadReservationsAsync hands a fixed file name,
 * ParseReservations and the Now clock to PosCanonRead.ReadOwnerFileAsync, and
 * FetchReservationsAsync strips that read down to a plain list. Before any write, the code
 * consults the process-wide PosWriteGate. Updates return its refused signal instead of calling
 * Signals, while creation calls Ensure. The injected TimeProvider is shared by Now and Signals, so
 * reads and writes stamp time from one clock.
 */
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using Garvora.Orders.Hall;
using Garvora.Orders.Signals;
using Garvora.Pos.Sync;
using Garvora.Pos.Design.Session;
using Garvora.Sync;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Data;

/// <summary>POS reservation access path over the reusable hall file-signal runtime.</summary>
public sealed class ReservationsRepository
{
    /// <summary>
    /// Within this class, _s3 and _sessions serve only the read path; writes reach storage through
    /// Signals, built from the same instances.
    /// </summary>
    private readonly IS3Storing _s3;
    private readonly ISessionProviding _sessions;
    private readonly TimeProvider? _time;

    public ReservationsRepository(
        IS3Storing s3,
        ISessionProviding sessions,
        ISignalCommandSink? sink = null,
        TimeProvider? time = null)
    {
        _s3 = s3;
        _sessions = sessions;
        _time = time;
        // Signals gets the same storage, sessions and clock, plus the optional sink unchanged.
        Signals = new HallRepository(s3, sessions, sink, time);
    }

    /// <summary>Typed hall-file signal runtime.</summary>
    public HallRepository Signals { get; }

    /// <summary>
    /// With no injected provider this uses the system clock; the result is Unix milliseconds, so
    /// one second past the epoch gives 1000.
    /// </summary>
    private long Now() => (_time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// Drops the read's metadata and turns a null Value into an empty list, so callers never
    /// receive null.
    /// </summary>
    public async Task<IReadOnlyList<Reservation>> FetchReservationsAsync(
        string locationId,
        CancellationToken ct = default)
        => (await ReadReservationsAsync(locationId, ct).ConfigureAwait(false)).Value ?? [];

    /// <summary>
    /// The file name is fixed, so all locations share one file and locationId only selects a
    /// section of it inside the parser lambda.
    /// </summary>
    public Task<CopyRead<IReadOnlyList<Reservation>>> ReadReservationsAsync(
        string locationId,
        CancellationToken ct = default)
        => PosCanonRead.ReadOwnerFileAsync(
            _s3,
            _sessions,
            "reservations.json",
            [],
            raw => ParseReservations(raw, locationId),
            Now,
            ct);

    /// <summary>Parses the reservations of one location from the reservations file.</summary>
    public static IReadOnlyList<Reservation> ParseReservations(string raw, string locationId)
    {
        var root = GarvoraJson.Deserialize<ReservationsFile>(raw);
        // A location key absent from the file yields an empty list, not null; the result is the
        // location map's values in its enumeration order, with keys dropped.
        return root.Locations.GetValueOrDefault(locationId)?.Values.ToList() ?? [];
    }

    /// <summary>
    /// A refused write returns PosWriteGate.RefusedSignal as an already completed task without
    /// calling Signals; the next two methods follow the same pattern.
    /// </summary>
    public Task<SignalResult> UpdateReservationAsync(
        string domain,
        string rsvId,
        JsonObject patch,
        string? locationId = null,
        CancellationToken ct = default)
        => PosWriteGate.Current.Refuses(Garvora.Pos.Design.Session.PosWritePoint.Hall, nameof(UpdateReservationAsync))
            ? Task.FromResult(PosWriteGate.RefusedSignal)
            : Signals.UpdateReservationAsync(domain, rsvId, patch, locationId, ct);

    /// <summary>
    /// Each gate check passes its own method name, so a refusal records which call was blocked.
    /// </summary>
    public Task<SignalResult> UpdateReservationStatusAsync(
        string domain,
        string rsvId,
        string status,
        string? locationId = null,
        CancellationToken ct = default)
        => PosWriteGate.Current.Refuses(Garvora.Pos.Design.Session.PosWritePoint.Hall, nameof(UpdateReservationStatusAsync))
            ? Task.FromResult(PosWriteGate.RefusedSignal)
            : Signals.UpdateReservationStatusAsync(domain, rsvId, status, locationId, ct);

    /// <summary>
    /// All table fields are optional and are forwarded to Signals in the same order, nulls
    /// included.
    /// </summary>
    public Task<SignalResult> AssignReservationTableAsync(
        string domain,
        string rsvId,
        string? tableId = null,
        string? hallId = null,
        string? codeId = null,
        string? tableLabel = null,
        string? locationId = null,
        CancellationToken ct = default)
        => PosWriteGate.Current.Refuses(Garvora.Pos.Design.Session.PosWritePoint.Hall, nameof(AssignReservationTableAsync))
            ? Task.FromResult(PosWriteGate.RefusedSignal)
            : Signals.AssignReservationTableAsync(
                domain,
                rsvId,
                tableId,
                hallId,
                codeId,
                tableLabel,
                locationId,
                ct);

    public async Task<ReservationCreateResult> CreateReservationAsync(
        string domain,
        string locationId,
        NewReservationInput input,
        CancellationToken ct = default)
    {
        // Unlike the other writes, this checks the gate with Ensure and has no RefusedSignal path,
        // because its result pairs a reservation with a signal.
        PosWriteGate.Current.Ensure(Garvora.Pos.Design.Session.PosWritePoint.Hall, nameof(CreateReservationAsync));
        var (reservation, signal) = await Signals
            .CreateReservationAsync(domain, locationId, input, ct)
            .ConfigureAwait(false);
        // Repackages the tuple from Signals as a named record.
        return new ReservationCreateResult(reservation, signal);
    }

    /// <summary>Builds an admin-created reservation row without writing it.</summary>
    public static Reservation BuildAdminReservation(
        string locationId,
        NewReservationInput input,
        string? id = null,
        string? nowIso = null)
        => HallRepository.BuildAdminReservation(
            locationId,
            input,
            id ?? NewReservationId(),
            nowIso ?? OrderPayloads.NowIso(null));

    /// <summary>
    /// Id creation is delegated so ids made here match those HallRepository generates itself.
    /// </summary>
    public static string NewReservationId() => HallRepository.NewReservationId();
}

/// <summary>
/// Pairs the created reservation row with the signal outcome of writing it.
/// </summary>
public sealed record ReservationCreateResult(
    Reservation Reservation,
    SignalResult Signal);

/*
 * Defines the data operations the hall panel needs and a class that forwards each one to a
 * repository. Floor plan reads go to the floor-plan repository, table codes and waiters go to the
 * tables repository, and reservation reads, status changes, table assignment and creation go to
 * the reservations repository. Table status reads and marks go to an optional table-status
 * repository. When no such repository is supplied, they resolve to an empty status file instead of
 * throwing, matching the interface defaults.
 */
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.Data;
using Garvora.Sync;

namespace Garvora.Pos.Hall;

public interface IHallPanelData
{
    Task<CopyRead<FloorPlanFile>> ReadFloorPlanAsync(CancellationToken ct = default);
    Task<CopyRead<IReadOnlyList<TableCode>>> ReadTableCodesAsync(string locationId, CancellationToken ct = default);
    Task<CopyRead<TableWaitersFile>> ReadTableWaitersAsync(CancellationToken ct = default);
    Task<CopyRead<IReadOnlyList<Reservation>>> ReadReservationsAsync(string locationId, CancellationToken ct = default);
    Task<SignalResult> UpdateReservationStatusAsync(string domain, string rsvId, string status, string locationId, CancellationToken ct = default);
    Task<SignalResult> AssignReservationTableAsync(string domain, string rsvId, string codeId, string tableLabel, string locationId, CancellationToken ct = default);
    Task<ReservationCreateResult> CreateReservationAsync(string domain, string locationId,
        NewReservationInput input, CancellationToken ct = default);

    // Defaults return an empty table status, so implementers may leave these out.
    Task<TableStatusFile> ReadTableStatusAsync(string locationId, CancellationToken ct = default)
        => Task.FromResult(new TableStatusFile());
    /// <summary>
    /// This default ignores the code id, status and paid time and returns an empty file, so an
    /// implementer that does not override it records no mark.
    /// </summary>
    Task<TableStatusFile> MarkTableAsync(string locationId, string codeId,
        TableMarkStatus status, long? paidAt, CancellationToken ct = default)
        => Task.FromResult(new TableStatusFile());
}

public sealed class HallPanelData : IHallPanelData
{
    private readonly TablesRepository _tables;
    private readonly FloorPlanRepository _floorPlan;
    private readonly ReservationsRepository _reservations;
    /// <summary>
    /// This is null when the constructor gets no table-status repository, and the two table-status
    /// methods below then fall back to an empty file.
    /// </summary>
    private readonly TableStatusRepository? _tableStatus;

    public HallPanelData(TablesRepository tables, FloorPlanRepository floorPlan, ReservationsRepository reservations,
                         TableStatusRepository? tableStatus = null)
    {
        _tables = tables;
        _floorPlan = floorPlan;
        _reservations = reservations;
        _tableStatus = tableStatus;
    }

    /// <summary>
    /// When _tableStatus is null, the ?. produces a null task and makes no call. The ?? then swaps
    /// in a completed task holding a new empty TableStatusFile, so callers can still await a
    /// non-null result.
    /// </summary>
    public Task<TableStatusFile> ReadTableStatusAsync(string locationId, CancellationToken ct = default)
        => _tableStatus?.ReadAsync(locationId, ct) ?? Task.FromResult(new TableStatusFile());

    public Task<TableStatusFile> MarkTableAsync(string locationId, string codeId,
        TableMarkStatus status, long? paidAt, CancellationToken ct = default)
        => _tableStatus?.MarkAsync(locationId, codeId, status, paidAt, ct) ?? Task.FromResult(new TableStatusFile());

    public Task<CopyRead<FloorPlanFile>> ReadFloorPlanAsync(CancellationToken ct = default)
        => _floorPlan.ReadFloorPlanAsync(ct);

    public Task<CopyRead<IReadOnlyList<TableCode>>> ReadTableCodesAsync(string locationId, CancellationToken ct = default)
        => _tables.ReadTableCodesAsync(locationId, ct);

    public Task<CopyRead<TableWaitersFile>> ReadTableWaitersAsync(CancellationToken ct = default)
        => _tables.ReadTableWaitersAsync(ct);

    public Task<CopyRead<IReadOnlyList<Reservation>>> ReadReservationsAsync(string locationId, CancellationToken ct = default)
        => _reservations.ReadReservationsAsync(locationId, ct);

    public Task<SignalResult> UpdateReservationStatusAsync(string domain, string rsvId, string status, string locationId, CancellationToken ct = default)
        => _reservations.UpdateReservationStatusAsync(domain, rsvId, status, locationId, ct);

    public Task<SignalResult> AssignReservationTableAsync(string domain, string rsvId, string codeId, string tableLabel,
                                                           string locationId, CancellationToken ct = default)
        => _reservations.AssignReservationTableAsync(domain, rsvId, null, null, codeId, tableLabel, locationId, ct);

    public Task<ReservationCreateResult> CreateReservationAsync(string domain, string locationId,
        NewReservationInput input, CancellationToken ct = default)
        => _reservations.CreateReservationAsync(domain, locationId, input, ct);
}

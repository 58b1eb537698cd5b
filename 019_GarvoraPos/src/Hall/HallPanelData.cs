/*
 * Implements IHallPanelData by forwarding each call to one of three repositories. Arguments and
 * the token pass through unchanged, and the repository's task is returned as it is, so results,
 * copy metadata and exceptions come straight from the repositories. The table status repository is
 * optional. Without it, reading and marking both produce a new empty TableStatusFile instead of
 * failing, and a mark is stored nowhere.
 */
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.Data;
using Garvora.Sync;

namespace Garvora.Pos.Hall;

/// <summary>Источник панели зала: тонкая обёртка над репозиториями; без репозитория пометок пометки пусты.</summary>
public sealed class HallPanelData : IHallPanelData
{
    /// <summary>
    /// Serves both table codes and table waiters.
    /// </summary>
    private readonly TablesRepository _tables;
    private readonly FloorPlanRepository _floorPlan;
    private readonly ReservationsRepository _reservations;
    /// <summary>
    /// The only optional dependency, and the only field checked for null.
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

    /// <summary>Без репозитория пометок — пустой файл.</summary>
    public Task<TableStatusFile> ReadTableStatusAsync(string locationId, CancellationToken ct = default)
        => _tableStatus?.ReadAsync(locationId, ct) ?? Task.FromResult(new TableStatusFile());

    /// <summary>
    /// When no repository is present, the requested mark is dropped and the caller receives an
    /// empty file, which is indistinguishable from a location with no marks.
    /// </summary>
    public Task<TableStatusFile> MarkTableAsync(string locationId, string codeId, TableMarkStatus status,
        long? paidAt, CancellationToken ct = default)
        => _tableStatus?.MarkAsync(locationId, codeId, status, paidAt, ct) ?? Task.FromResult(new TableStatusFile());

    public Task<CopyRead<FloorPlanFile>> ReadFloorPlanAsync(CancellationToken ct = default)
        => _floorPlan.ReadFloorPlanAsync(ct);

    public Task<CopyRead<IReadOnlyList<TableCode>>> ReadTableCodesAsync(string locationId, CancellationToken ct = default)
        => _tables.ReadTableCodesAsync(locationId, ct);

    public Task<CopyRead<TableWaitersFile>> ReadTableWaitersAsync(CancellationToken ct = default)
        => _tables.ReadTableWaitersAsync(ct);

    public Task<CopyRead<IReadOnlyList<Reservation>>> ReadReservationsAsync(string locationId,
        CancellationToken ct = default)
        => _reservations.ReadReservationsAsync(locationId, ct);

    public Task<SignalResult> UpdateReservationStatusAsync(string domain, string rsvId, string status,
        string locationId, CancellationToken ct = default)
        => _reservations.UpdateReservationStatusAsync(domain, rsvId, status, locationId, ct);

    /// <summary>
    /// The repository overload takes two more values after rsvId. They are always passed as null
    /// here, so only the code id and table label choose the table.
    /// </summary>
    public Task<SignalResult> AssignReservationTableAsync(string domain, string rsvId, string codeId,
        string tableLabel, string locationId, CancellationToken ct = default)
        => _reservations.AssignReservationTableAsync(domain, rsvId, null, null, codeId, tableLabel, locationId, ct);

    public Task<ReservationCreateResult> CreateReservationAsync(string domain, string locationId,
        NewReservationInput input, CancellationToken ct = default)
        => _reservations.CreateReservationAsync(domain, locationId, input, ct);

    /// <summary>
    /// Replaces the interface default, which would report the patch as unsupported.
    /// </summary>
    public Task<SignalResult> UpdateReservationAsync(string domain, string rsvId, System.Text.Json.Nodes.JsonObject patch,
        string locationId, CancellationToken ct = default)
        => _reservations.UpdateReservationAsync(domain, rsvId, patch, locationId, ct);
}

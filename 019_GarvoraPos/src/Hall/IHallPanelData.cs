/*
 * Contract for the hall panel's data source. Reads come back wrapped in CopyRead, reservation
 * changes return SignalResult or ReservationCreateResult, and table marks return the resulting
 * TableStatusFile. Three members have default bodies, so an implementation may leave out
 * reservation editing and table marks. Those defaults never throw: editing reports a failed
 * "unsupported" result, and reading or marking gives an empty file.
 */
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Sync;

namespace Garvora.Pos.Hall;

/// <summary>Источник данных панели зала: план, столы, официанты, брони и пометки столов.</summary>
public interface IHallPanelData
{
    /// <summary>
    /// The floor plan and waiter reads take no location id, unlike table codes and reservations.
    /// </summary>
    Task<CopyRead<FloorPlanFile>> ReadFloorPlanAsync(CancellationToken ct = default);
    Task<CopyRead<IReadOnlyList<TableCode>>> ReadTableCodesAsync(string locationId, CancellationToken ct = default);
    Task<CopyRead<TableWaitersFile>> ReadTableWaitersAsync(CancellationToken ct = default);
    Task<CopyRead<IReadOnlyList<Reservation>>> ReadReservationsAsync(string locationId, CancellationToken ct = default);
    /// <summary>
    /// The status is a plain string. Pending reservations are recognised elsewhere by the value
    /// "pending".
    /// </summary>
    Task<SignalResult> UpdateReservationStatusAsync(string domain, string rsvId, string status,
        string locationId, CancellationToken ct = default);
    /// <summary>
    /// The table is given both by code id and by display label.
    /// </summary>
    Task<SignalResult> AssignReservationTableAsync(string domain, string rsvId, string codeId,
        string tableLabel, string locationId, CancellationToken ct = default);
    Task<Garvora.Pos.Data.ReservationCreateResult> CreateReservationAsync(string domain, string locationId,
        NewReservationInput input, CancellationToken ct = default);

    /// <summary>Правка полей брони; по умолчанию не поддерживается.</summary>
    Task<SignalResult> UpdateReservationAsync(string domain, string rsvId, System.Text.Json.Nodes.JsonObject patch,
        string locationId, CancellationToken ct = default)
        => Task.FromResult(new SignalResult(false, "failed", null, "unsupported", null));

    /// <summary>Файл пометок точки; по умолчанию пуст.</summary>
    Task<TableStatusFile> ReadTableStatusAsync(string locationId, CancellationToken ct = default)
        => Task.FromResult(new TableStatusFile());

    /// <summary>Пометка стола или её снятие; по умолчанию возвращает пустой файл.</summary>
    Task<TableStatusFile> MarkTableAsync(string locationId, string codeId, TableMarkStatus status,
        long? paidAt, CancellationToken ct = default)
        => Task.FromResult(new TableStatusFile());
}

using System.Collections.Generic;
using System.Linq;

using Garvora.Pos.Hall;

namespace Garvora.Orders.Hall;

public sealed record TableFloorView(TableFloorStatus Status, IReadOnlyList<TableFloorBadge> Badges);

/// <summary>
/// Порт floorStatus.js. Чистый (без Qt) вид карточки стола на плане зала: единственный статус
/// (первый по приоритету, чей предикат истинен) + бейджи.
/// </summary>
public static class FloorStatus
{
    /// <summary>Приоритет статуса на карточке: Ready > Occupied > Closed > Cleaning > ReservationNow > ReservationSoon > Free. Free — фоллбэк, ниже всех.</summary>
    public static readonly IReadOnlyList<TableFloorStatus> Priority =
        [TableFloorStatus.Ready, TableFloorStatus.Occupied, TableFloorStatus.Closed, TableFloorStatus.Cleaning, TableFloorStatus.ReservationNow, TableFloorStatus.ReservationSoon, TableFloorStatus.Free];

    /// <summary>Легенда плана (свободный первым).</summary>
    public static readonly IReadOnlyList<TableFloorStatus> LegendOrder =
        [TableFloorStatus.Free, TableFloorStatus.Occupied, TableFloorStatus.Ready, TableFloorStatus.ReservationNow, TableFloorStatus.ReservationSoon, TableFloorStatus.Cleaning, TableFloorStatus.Closed];

    /// <summary>Предикат статуса. Порядок case — visual priority (см. <see cref="Priority"/>).</summary>
    private static bool Applies(TableFloorStatus st, TableFloorSignals s) => st switch
    {
        TableFloorStatus.Ready => s.Occupied && s.Ready,
        TableFloorStatus.Occupied => s.Occupied,
        TableFloorStatus.Closed => s.Housekeeping == TableHousekeeping.Closed,
        TableFloorStatus.Cleaning => s.Housekeeping == TableHousekeeping.Cleaning,
        TableFloorStatus.ReservationNow => s.ReservationNow,
        TableFloorStatus.ReservationSoon => s.ReservationSoon,
        _ => true, // Free — фоллбэк, всегда истина.
    };

    public static TableFloorView Resolve(TableFloorSignals s)
    {
        // This never throws because Priority ends with Free, whose predicate is always true. When
        // Occupied and Cleaning are both set, Occupied wins.
        var status = Priority.First(st => Applies(st, s));

        // Badges are added in this order: call, ready, housekeeping, reservation. For example, a
        // table that is occupied, ready, calling and closed gets status Ready with the badges
        // Call, Ready and Closed.
        var badges = new List<TableFloorBadge>();
        // The call badge shows whatever the status is. A waiter call also counts as occupied in
        // SignalsOf.
        if (s.CallActive) badges.Add(TableFloorBadge.Call);
        // This badge is added only when the status resolved to Ready, so a table that is ready but
        // not occupied gets no ready badge.
        if (status == TableFloorStatus.Ready) badges.Add(TableFloorBadge.Ready);
        // Housekeeping badges show even when the status is Occupied, and Closed hides Cleaning.
        if (s.Housekeeping == TableHousekeeping.Closed) badges.Add(TableFloorBadge.Closed);
        else if (s.Housekeeping == TableHousekeeping.Cleaning) badges.Add(TableFloorBadge.Cleaning);
        // A current reservation hides the upcoming one.
        if (s.ReservationNow) badges.Add(TableFloorBadge.ReservationNow);
        else if (s.ReservationSoon) badges.Add(TableFloorBadge.ReservationSoon);

        return new TableFloorView(status, badges);
    }

    /// <summary>
    /// Синтез сигналов из статуса стола на один стол.
    /// reservationNow — у стола есть текущая бронь; reservationSoon — есть предстоящая.
    /// Нет info → ни занятости, ни броней.
    /// </summary>
    public static TableFloorSignals SignalsOf(TableStatusInfo? info, bool ready, TableHousekeeping? housekeeping) =>
        new(
            Occupied: info?.Status is TableStatus.Occupied or TableStatus.WaiterCall,
            Ready: ready,
            Housekeeping: housekeeping,
            ReservationNow: info?.ReservationId is not null,
            ReservationSoon: info?.UpcomingReservationId is not null,
            CallActive: info?.Status == TableStatus.WaiterCall);
}

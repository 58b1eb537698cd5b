/*
 * Holds one immutable snapshot of the hall panel: the chosen tab and location, loaded plan,
 * tables, waiters, reservations and table status, plus busy sets and error flags. Properties are
 * init-only, so any change means building a new record.
 */
using Garvora.Orders.Hall;

namespace Garvora.Pos.Hall;

/// <summary>UI state for the Hall Mode panel (Reservations | Floor map tabs).</summary>
public sealed record HallPanelUiState
{
    public HallTab Tab { get; init; } = HallTab.Reservations;
    public string LocationId { get; init; } = "";
    public bool Loading { get; init; }

    public LocationFloorPlan? Floorplan { get; init; }
    public IReadOnlyList<TableCode> TableCodes { get; init; } = Array.Empty<TableCode>();
    public TableWaitersFile TableWaiters { get; init; } = new();
    /// <summary>
    /// The pending count below re-scans this list on every read and matches Status exactly. For
    /// example, statuses pending, seated and Pending give a count of one.
    /// </summary>
    public IReadOnlyList<Reservation> Reservations { get; init; } = Array.Empty<Reservation>();
    /// <summary>
    /// A with copy keeps the same set reference, so marking an id busy means assigning a new set
    /// rather than changing this one.
    /// </summary>
    public IReadOnlySet<string> BusyReservationIds { get; init; } = new HashSet<string>();
    public bool CreatingReservation { get; init; }

    public string? Error { get; init; }
    public string? Message { get; init; }
    public long? CopyAtMs { get; init; }
    public bool LoadFailed { get; init; }

    public TableStatusFile TableStatusDoc { get; init; } = new();
    public bool TableStatusLoadFailed { get; init; }
    public IReadOnlySet<string> MarkingCodeIds { get; init; } = new HashSet<string>();
    public bool TableStatusSaveFailed { get; init; }

    /// <summary>Number of reservations still in the "pending" status.</summary>
    public int PendingReservationsCount => Reservations.Count(r => r.Status == "pending");
}

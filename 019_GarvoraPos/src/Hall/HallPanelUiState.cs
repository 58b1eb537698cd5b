using Garvora.Orders.Hall;

namespace Garvora.Pos.Hall;

/// <summary>Состояние панели зала: вкладка, точка, загруженные план, столы, официанты и брони,
/// пометки столов и флаги загрузки и записи.</summary>
public sealed record HallPanelUiState
{
    /// <summary>
    /// A fresh state opens on the reservations tab.
    /// </summary>
    public HallTab Tab { get; init; } = HallTab.Reservations;
    public string? LocationId { get; init; }
    public bool Loading { get; init; }
    public LocationFloorPlan? Floorplan { get; init; }
    /// <summary>
    /// Lists, sets and files start empty instead of null, so a fresh state reads as nothing loaded.
    /// </summary>
    public IReadOnlyList<TableCode> TableCodes { get; init; } = Array.Empty<TableCode>();
    public TableWaitersFile TableWaiters { get; init; } = new();
    /// <summary>
    /// PendingReservationsCount counts entries whose Status equals "pending" exactly. Case matters,
    /// and the count is recomputed on every read.
    /// </summary>
    public IReadOnlyList<Reservation> Reservations { get; init; } = Array.Empty<Reservation>();

    /// <summary>Брони, над которыми идёт операция.</summary>
    public IReadOnlySet<string> BusyReservationIds { get; init; } = new HashSet<string>();
    public bool CreatingReservation { get; init; }

    public string? Error { get; init; }
    public string? Message { get; init; }

    /// <summary>Момент копии данных, мс; null — неизвестен.</summary>
    public long? CopyAtMs { get; init; }
    /// <summary>
    /// The load, floor plan and table status failures are separate flags, so one source can fail
    /// while the others still show.
    /// </summary>
    public bool LoadFailed { get; init; }
    public bool FloorplanFailed { get; init; }

    // ── Пометки столов. ──

    /// <summary>Пометки столов точки.</summary>
    public TableStatusFile TableStatusDoc { get; init; } = new();

    /// <summary>Файл пометок не прочитался.</summary>
    public bool TableStatusLoadFailed { get; init; }

    /// <summary>Столы, по которым идёт запись пометки.</summary>
    public IReadOnlySet<string> MarkingCodeIds { get; init; } = new HashSet<string>();

    /// <summary>Последняя запись пометки не удалась.</summary>
    public bool TableStatusSaveFailed { get; init; }

    /// <summary>Число броней в ожидании.</summary>
    public int PendingReservationsCount => Reservations.Count(r => r.Status == "pending");
}

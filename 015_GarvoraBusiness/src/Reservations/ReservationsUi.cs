using Garvora.Orders.Hall;

namespace Garvora.Business.Reservations;

/// <summary>The Reservations screen's whole UI state.</summary>
public sealed record ReservationsUi
{
    public string? LocationId { get; init; }
    /// <summary>
    /// Compared with each booking's local day in the venue zone, not its UTC date.
    /// </summary>
    public DateOnly Day { get; init; }
    /// <summary>
    /// When false, ForDay leaves out completed, cancelled and no-show rows.
    /// </summary>
    public bool ShowFinished { get; init; }

    // Fetch state.
    public bool Loading { get; init; }
    public bool LoadFailed { get; init; }
    public DateTimeOffset? LoadedAt { get; init; }

    // Server truth: the last fetched bookings.
    public IReadOnlyList<Reservation>? Canon { get; init; }

    // Pending overrides keyed by id: applied over canon while canon still carries the base updatedAt.
    public IReadOnlyDictionary<string, RsvOverride> Overrides { get; init; } =
        new Dictionary<string, RsvOverride>();

    // This location's tables; empty until answered.
    public IReadOnlyList<TableCode> Tables { get; init; } = [];

    /// <summary>
    /// Starts as an empty set, never null.
    /// </summary>
    public IReadOnlySet<string> Busy { get; init; } = new HashSet<string>();

    // The booking to bring into focus.
    public string? FocusId { get; init; }

    // Outcome notice.
    public RsvNotice? Notice { get; init; }

    public string? NoticeReason { get; init; }

    /// <summary>canon + overrides — what the screen renders (null while Canon is null).</summary>
    public IReadOnlyList<Reservation>? All => Canon is { } c ? ReservationsBook.Merge(c, Overrides) : null;

    /// <summary>The table name for the booking's code, else its non-blank label; null without a code.</summary>
    public string? TableName(Reservation r) =>
        string.IsNullOrEmpty(r.CodeId) ? null : Tables.FirstOrDefault(t => t.Id == r.CodeId)?.Name ?? (string.IsNullOrWhiteSpace(r.TableLabel) ? null : r.TableLabel);
}

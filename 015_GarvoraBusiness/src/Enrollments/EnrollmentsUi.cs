using Garvora.Business.Reservations;
using Garvora.Core.Models;

namespace Garvora.Business.Enrollments;

/// <summary>One session of <see cref="EnrollmentsUi.Sessions"/> — the host pairs each session of the file
/// with its seats here rather than indexing two lists by position.</summary>
/// <param name="SeatsFailed">The session's seats file is present-but-unreadable. The rest of the workspace
/// is still true, and a later refresh may heal it.</param>
public sealed record SessionSeats(ClassSession Session, IReadOnlyList<ClassSeat> Seats,
                                  bool SeatsFailed = false);

/// <summary>Everything the enrollments view renders from, in one value.</summary>
public sealed record EnrollmentsUi
{
    /// <summary>The location the state is of.</summary>
    public string LocationId { get; init; } = "";

    public bool Loading { get; init; }
    /// <summary>
    /// This flag covers the whole state. A single unreadable seats file is flagged on its
    /// SessionSeats instead, and the other sessions stay usable.
    /// </summary>
    public bool Failed { get; init; }

    /// <summary>The sessions of this location, each with its seats.</summary>
    public IReadOnlyList<SessionSeats> Sessions { get; init; } = System.Array.Empty<SessionSeats>();

    /// <summary>Seats with a write in flight and the state each one shows meanwhile, keyed by seat: the
    /// override the seat's attention test reads.</summary>
    public IReadOnlyDictionary<string, SeatState> Overrides { get; init; } =
        new Dictionary<string, SeatState>();

    /// <summary>Seats with a write in flight.</summary>
    public IReadOnlySet<string> Busy { get; init; } = new HashSet<string>();

    /// <summary>
    /// This flag narrows both Visible and SeatsOf, judging seats after their overrides. Take a
    /// session of three seats where one needs attention: with the flag on, it shows just that seat.
    /// If none of its seats needs attention, the session drops out entirely. AttentionCount ignores
    /// this flag. Visible and SeatsOf rebuild their lists on every read.
    /// </summary>
    public bool OnlyAttention { get; init; }
    public string? FocusSeat { get; init; }

    /// <summary>The session the call's row is in.</summary>
    public string? FocusSession { get; init; }

    public EnrollNotice? Notice { get; init; }
    public string? NoticeReason { get; init; }

    /// <summary><see cref="Sessions"/> narrowed to the attention filter, in file order.</summary>
    public IReadOnlyList<SessionSeats> Visible => OnlyAttention
        ? Sessions.Where(s => SeatsOf(s).Count > 0).ToList()
        : Sessions;

    /// <summary>One session's seats with their overrides applied, narrowed by the attention filter — the
    /// second leg of <see cref="Visible"/>.</summary>
    public IReadOnlyList<ClassSeat> SeatsOf(SessionSeats s)
        => s.Seats.Select(x => Overrides.TryGetValue(x.Id, out var p) ? x with { State = p } : x)
            .Where(x => !OnlyAttention || ClassEnrollments.NeedsAttention(x)).ToList();

    /// <summary>How many seats the whole workspace has that want action — over every session, not
    /// <see cref="Visible"/>'s narrowing, so a filter must not zero it.</summary>
    public int AttentionCount => Sessions.Sum(s => s.Seats.Count(x => NeedsAttention(x)));

    /// <summary>The predicate reads the resolved seat.</summary>
    private bool NeedsAttention(ClassSeat x)
        => ClassEnrollments.NeedsAttention(Overrides.TryGetValue(x.Id, out var p) ? x with { State = p } : x);
}

/*
 * Keeps one immutable EnrollmentsUi snapshot for the selected location. The snapshot is replaced
 * under a lock and announced through Changed. A refresh reads the canonical schedule and derives
 * the next seven days of sessions. It then fetches each session's seat file, with at most six
 * fetches in flight. Acting on a seat marks it busy and overrides its state optimistically, then
 * records the seat's current ack as a baseline and sends the update. It polls for a newer ack
 * before clearing busy and refreshing. Overrides survive refreshes until a reloaded seat shows the
 * same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Business.Reservations;
using Garvora.Core.Models;
namespace Garvora.Business.Enrollments;

public sealed class ClassEnrollmentsController
{
    /// <summary>
    /// Caps concurrent session-file fetches in LoadAsync: with ten sessions, six requests run and
    /// four wait on the semaphore.
    /// </summary>
    private const int MaxParallel = 6;

    private readonly IEnrollmentsBackend backend;
    private readonly Func<string, TimeZoneInfo> zoneOf;
    private readonly Func<CancellationToken, Task<string?>>? instructorId;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Paces ack polling in AwaitAckAsync and defaults to Task.Delay, so a caller can supply its
    /// own waiting.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Guards only the replacement of Ui in Set; other reads of Ui are not locked.
    /// </summary>
    private readonly object _gate;

    public ClassEnrollmentsController(
        IEnrollmentsBackend backend,
        Func<string, TimeZoneInfo> zoneOf,
        Func<CancellationToken, Task<string?>>? instructorId = null,
        TimeProvider? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.backend = backend;
        this.zoneOf = zoneOf;
        this.instructorId = instructorId;
        _clock = clock ?? TimeProvider.System;
        _delay = delay ?? Task.Delay;
        _gate = new object();
        Ui = new EnrollmentsUi();
    }

    public EnrollmentsUi Ui { get; private set; }

    public event Action<EnrollmentsUi>? Changed;

    private void Set(Func<EnrollmentsUi, EnrollmentsUi> f)
    {
        // Applying f inside the lock keeps concurrent updates from overwriting each other. Changed
        // is raised after the lock is released, with the snapshot this call produced, so handlers
        // never run while holding it.
        EnrollmentsUi snap;
        lock (_gate)
        {
            snap = Ui = f(Ui);
        }
        Changed?.Invoke(snap);
    }

    /// <summary>
    /// Switches location — clears overrides and notice, since they belonged to the
    /// previous location's plan. Idempotent for the same location.
    /// </summary>
    public Task SelectAsync(string? locationId, CancellationToken ct = default)
    {
        // A blank id neither changes state nor refreshes.
        if (string.IsNullOrWhiteSpace(locationId))
            return Task.CompletedTask;
        // A new location starts from a fresh snapshot that keeps only the filter and focus.
        // Selecting the same location keeps everything and just refreshes.
        if (Ui.LocationId != locationId)
            Set(u => new EnrollmentsUi
            {
                LocationId = locationId,
                OnlyAttention = u.OnlyAttention,
                FocusSeat = u.FocusSeat,
                FocusSession = u.FocusSession,
            });
        return RefreshAsync(ct);
    }

    /// <summary>"Needs attention" filter on/off.</summary>
    public void SetOnlyAttention(bool v) => Set(u => u with { OnlyAttention = v });

    public void DismissNotice() => Set(u => u with { Notice = null, NoticeReason = null });

    /// <summary>
    /// The push tap path: focus the seat, switch to its location, refresh.
    /// </summary>
    public Task OpenTargetAsync(
        EnrollmentTarget t,
        IReadOnlyList<string> locations,
        CancellationToken ct = default)
    {
        // Focus is set and the attention filter cleared first, so the targeted seat is visible
        // even when no location switch follows.
        Set(u => u with
        {
            FocusSeat = t.SeatId,
            FocusSession = t.SessionId,
            OnlyAttention = false,
        });

        // The push's location counts only if it is in the given list. Otherwise the current
        // location is used, then the first listed one. Example: push location "B", list ["A"],
        // nothing selected gives "A".
        var target = t.LocationId is string loc && locations.Contains(loc)
            ? loc
            : Ui.LocationId ?? locations.FirstOrDefault();
        // Switching starts a fresh snapshot carrying only the focus, so the old location's
        // sessions, overrides and notice are dropped.
        if (target != null && target != Ui.LocationId)
            Set(u => new EnrollmentsUi
            {
                LocationId = target,
                FocusSeat = t.SeatId,
                FocusSession = t.SessionId,
            });
        return RefreshAsync(ct);
    }

    /// <summary>Reload the next 7 days of sessions + seats.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Captured before awaiting so the loaded list can be checked against a location switch
        // that happens meanwhile.
        var loc = Ui.LocationId;
        if (loc is null)
            return;
        Set(u => u with { Loading = true });
        try
        {
            var list = await LoadAsync(loc, ct).ConfigureAwait(false);
            // A stale result is discarded without touching the snapshot.
            if (Ui.LocationId != loc)
                return; // location switched mid-load
            // An override is dropped once any reloaded seat with its id reports the same state;
            // overrides still disagreeing with the server are kept.
            Set(u =>
            {
                // Drop overrides the reloaded files now confirm.
                var keep = u.Overrides
                    .Where(o => !list.Any(s => s.Seats.Any(x => x.Id == o.Key && x.State == o.Value)))
                    .ToDictionary(o => o.Key, o => o.Value);
                var target = u.FocusSession;
                // True only when a focus session is set and no loaded session has its id. An
                // existing notice is never overwritten.
                var gone = target != null && list.All(s => s.Session.Id != target);
                return u with
                {
                    Loading = false,
                    Failed = false,
                    Sessions = list,
                    Overrides = keep,
                    // A push that names a class outside the horizon — surfaced, never silent.
                    Notice = gone && u.Notice == null ? EnrollNotice.NotFound : u.Notice,
                };
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation bypasses this handler, so Loading is left as it was.
            Set(u => u with { Loading = false, Failed = true });
        }
    }

    private async Task<IReadOnlyList<SessionSeats>> LoadAsync(string loc, CancellationToken ct)
    {
        // The calendar advances at local midnight even while the app stays open.
        var canon = await backend.CanonAsync(ct).ConfigureAwait(false);
        // Read once so the session window and the seat derivation use the same instant.
        var now = _clock.GetUtcNow();
        var inst = instructorId == null ? null : await instructorId(ct).ConfigureAwait(false);
        var sessions = ClassEnrollments.SessionsOf(canon, loc, zoneOf(loc), now, inst, 7);

        using var gate = new SemaphoreSlim(MaxParallel);
        var tasks = sessions.Select(async s =>
        {
            // Waiting happens outside the try, so a cancelled wait never releases a slot it did
            // not take.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var file = await backend.SessionFileAsync(loc, s.Id, ct).ConfigureAwait(false);
                return new SessionSeats(s, ClassEnrollments.SeatsOf(file, now));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One unreadable file blanks one day, not the board.
                return new SessionSeats(s, Array.Empty<ClassSeat>(), SeatsFailed: true);
            }
            finally
            {
                gate.Release();
            }
        });
        // WhenAll returns results in session order, whatever order the fetches finish in.
        return await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>Applies one plan action to a seat.</summary>
    public async Task ActAsync(ClassSession session, ClassSeat seat, SeatAction a,
        string? note = null, CancellationToken ct = default)
    {
        var loc = Ui.LocationId;
        // One action per seat at a time: a busy seat is ignored.
        if (loc is null || Ui.Busy.Contains(seat.Id))
            return;

        var patch = ClassEnrollments.Patch(session.Id, a, note);
        // The override shows the expected state at once, before the server confirms it.
        Set(u => u with
        {
            Busy = new HashSet<string>(u.Busy) { seat.Id },
            Overrides = new Dictionary<string, SeatState>(u.Overrides)
            {
                [seat.Id] = ClassEnrollments.StateAfter(a),
            },
        });

        string? since = null;
        try
        {
            // The prior result must be fetched before the update replaces it, so that
            // an older ack is not taken for the answer to this action.
            since = (await backend.FetchAckAsync(loc, seat.Id, ct).ConfigureAwait(false))?.ProcessedAt;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Baseline unavailable — any ack then counts.
        }
        catch (OperationCanceledException)
        {
            // Every cancellation path frees the seat before rethrowing, so it is not left busy.
            Release(seat.Id);
            throw;
        }

        SignalResult r;
        try
        {
            r = await backend.UpdateAsync(loc, seat.Id, patch, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed send rolls back the optimistic override.
            Set(u => u with
            {
                Busy = Without(u.Busy, seat.Id),
                Overrides = Without(u.Overrides, seat.Id),
                Notice = EnrollNotice.Failed,
            });
            return;
        }
        catch (OperationCanceledException)
        {
            Release(seat.Id);
            throw;
        }

        // Only a refusal without an operation id is final; a refusal that carries an id still
        // waits for an ack.
        if (r.Success == false && r.OperationId is null)
        {
            Set(u => u with
            {
                Busy = Without(u.Busy, seat.Id),
                Overrides = Without(u.Overrides, seat.Id),
                Notice = EnrollNotice.Failed,
            });
            return;
        }

        ReservationAck? ack;
        try
        {
            ack = await AwaitAckAsync(loc, seat.Id, since, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Release(seat.Id);
            throw;
        }
        // On timeout (null ack) the override stays with an Unknown notice. A rejection rolls it
        // back and shows the reason. On success the override stays until a refresh confirms it.
        Set(u => ack is null
            ? u with { Busy = Without(u.Busy, seat.Id), Notice = EnrollNotice.Unknown }
            : ack.Rejected
                ? u with
                {
                    Busy = Without(u.Busy, seat.Id),
                    Overrides = Without(u.Overrides, seat.Id),
                    Notice = EnrollNotice.Rejected,
                    NoticeReason = ack.Reason,
                }
                : u with
                {
                    Busy = Without(u.Busy, seat.Id),
                    Notice = EnrollNotice.Done,
                });
        await RefreshAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Polls for a NEW ack: within the timeout, an ack equal to the pre-update baseline proves
    /// nothing (the previous result would otherwise look like a success).
    /// </summary>
    private async Task<ReservationAck?> AwaitAckAsync(
        string loc, string seatId, string? since, CancellationToken ct)
    {
        // With a 1.2 s poll and 15 s timeout, waited runs 0, 1.2 … 14.4: thirteen polls, each
        // after a delay, so up to 15.6 s.
        for (var waited = TimeSpan.Zero; waited < AckTimeout; waited += AckPoll)
        {
            await _delay(AckPoll, ct).ConfigureAwait(false);
            ReservationAck? ack;
            try
            {
                ack = await backend.FetchAckAsync(loc, seatId, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed fetch still uses up its poll slot.
                continue;
            }
            // With no baseline, the first ack found is accepted.
            if (ack != null && (since == null || ack.ProcessedAt != since))
                return ack;
        }
        return null;
    }

    /// <summary>Frees a seat whose action was cancelled: it leaves Busy and loses its override.</summary>
    private void Release(string seatId) =>
        Set(u => u with { Busy = Without(u.Busy, seatId), Overrides = Without(u.Overrides, seatId) });

    private static HashSet<string> Without(IReadOnlySet<string> s, string id)
    {
        // A copy is returned, so earlier snapshots keep their own sets.
        var n = new HashSet<string>(s);
        n.Remove(id);
        return n;
    }

    private static Dictionary<string, SeatState> Without(
        IReadOnlyDictionary<string, SeatState> d, string id)
    {
        // Copies for the same reason; removing an absent id is a no-op.
        var n = new Dictionary<string, SeatState>(d);
        n.Remove(id);
        return n;
    }

    public static readonly TimeSpan AckPoll = TimeSpan.FromMilliseconds(1200);
    public static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(15);
}

using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Hall;

namespace Garvora.Business.Reservations;

/// <summary>
///     The reservations state holder. Owns the day queries (location + day is the cache key, announced in
///     LocationId / Day), the live override overlay and the notices. Views bind to it and hold no fetch or merge logic.
/// </summary>
public sealed class ReservationsController
{
    /// <summary>Interval between acknowledgement polls while a change waits for the backend.</summary>
    public static readonly TimeSpan AckPoll = TimeSpan.FromMilliseconds(1200);

    /// <summary>
    ///     How long an acknowledged change waits for the backend before running the confirmation without it.
    /// </summary>
    public static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    ///     A grace period after the acknowledgement, so the re-index reaches the location where the reservation slept
    ///     before it's read back afterwards.
    /// </summary>
    public static readonly TimeSpan RefreshAfter = TimeSpan.FromSeconds(3);

    private readonly TimeProvider _clock;

    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private Func<string, TimeZoneInfo>? _zoneOf;

    private int _gen;

    private CancellationTokenSource _life = new();

    private IReservationsBackend _backend;

    private RsvTarget? _pending;

    public ReservationsController(IReservationsBackend backend, Func<string, TimeZoneInfo?>? zoneOf = null,
        TimeProvider? clock = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _backend = backend;
        _zoneOf = zoneOf;
        _clock = clock ?? TimeProvider.System;
        _delay = delay ?? Task.Delay;
        Ui = new ReservationsUi();
    }

    public ReservationsUi Ui { get; private set; }

    /// <summary>
    ///     The model changed (every Set). The host reads the Ui, the threads announced in it, the live notification
    ///     state and everything derived from them.
    /// </summary>
    public event Action<ReservationsUi>? Changed;

    private void Set(ReservationsUi ui)
    {
        Ui = ui;
        Changed?.Invoke(ui);
    }

    /// <summary>The wall clock in the active location's timezone (host-local when unset), for the day chrome.</summary>
    public TimeZoneInfo Zone => ZoneFor(Ui.LocationId);

    private TimeZoneInfo ZoneFor(string? loc)
    {
        // A missing resolver and a null result both fall back to the host zone.
        return _zoneOf?.Invoke(loc) ?? TimeZoneInfo.Local;
    }

    private DateOnly TodayIn(TimeZoneInfo zone)
    {
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(_clock.GetUtcNow(), zone).DateTime);
    }

    /// <summary>Today in the active location's timezone (the host-local day before those are known).</summary>
    public DateOnly Today => TodayIn(Zone);

    /// <summary>The reservations of the selected day.</summary>
    public IReadOnlyList<Reservation> DayList =>
        ReservationsBook.ForDay(Ui.All ?? Array.Empty<Reservation>(), Ui.Day, Zone, Ui.ShowFinished);

    /// <summary>How many reservations of the selected day still await a judgement.</summary>
    public int PendingOnDay => ReservationsBook.PendingOn(Ui.All ?? Array.Empty<Reservation>(), Ui.Day, Zone);

    /// <summary>
    ///     Switches to a location. Another location starts empty (vanishing without anything to replace it would be
    ///     false confidence); a revisit keeps showing the last known data and refreshes in the background.
    /// </summary>
    public Task SelectAsync(string? locationId)
    {
        if (string.IsNullOrWhiteSpace(locationId)) return Task.CompletedTask;
        // Returning to the loaded active location does nothing.
        if (Ui.LocationId == locationId && Ui.Canon is not null) return Task.CompletedTask;
        // Any switch starts from an empty overview, and the day becomes today in the new
        // location's zone.
        Set(Ui with
        {
            LocationId = locationId,
            Canon = null,
            Overrides = new Dictionary<string, RsvOverride>(),
            Busy = new HashSet<string>(),
            Tables = [],
            FocusId = null,
            Notice = null,
            NoticeReason = null,
            LoadFailed = false,
            LoadedAt = null,
            Day = TodayIn(ZoneFor(locationId))
        });
        return RefreshAsync();
    }

    /// <summary>
    ///     Re-reads the overview and the table master of the active location and reconciles the overlay against
    ///     them. A failed read keeps what is on screen and only raises <see cref="ReservationsUi.LoadFailed" />.
    /// </summary>
    public async Task RefreshAsync()
    {
        var loc = Ui.LocationId;
        if (loc is null) return;
        // Each call takes a new generation. The check after both fetches compares against it.
        var gen = ++_gen;
        Set(Ui with { Loading = true });
        IReadOnlyList<Reservation>? list = null;
        // Each fetch fails on its own. A failed table read keeps the previous tables, and a failed
        // list keeps Canon and the overlay.
        var tables = Ui.Tables;
        try
        {
            list = await _backend.FetchAsync(loc);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }

        try
        {
            tables = await _backend.FetchTablesAsync(loc);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }

        // Only the newest refresh may write. Any refresh started earlier, or one cut off by Reset
        // or a location switch, drops its results here, so a slow older fetch can never overwrite
        // newer data.
        if (gen != _gen || Ui.LocationId != loc) return;
        Set(Ui with
        {
            Loading = false,
            LoadFailed = list is null,
            Canon = list ?? Ui.Canon,
            Overrides = list is null ? Ui.Overrides : ReservationsBook.LiveOverrides(list, Ui.Overrides),
            LoadedAt = list is null ? Ui.LoadedAt : _clock.GetUtcNow(),
            Tables = tables
        });
        // This runs after every refresh, so a link waiting for a load is applied once the data
        // arrives.
        ApplyPending();
    }

    // --- Day chrome ---

    public void SetDay(DateOnly day)
    {
        // Changing the day by hand drops the focus.
        Set(Ui with { Day = day, FocusId = null });
    }

    public void ShiftDay(int days)
    {
        SetDay(Ui.Day.AddDays(days));
    }

    public void GoToday()
    {
        SetDay(Today);
    }

    public void SetShowFinished(bool v)
    {
        Set(Ui with { ShowFinished = v });
    }

    // --- Keyboard and deep links ---

    public void DismissNotice()
    {
        Set(Ui with { Notice = null, NoticeReason = null });
    }

    /// <summary>Opens a reservation from a link; the table pre-selects it, view switches carry over.</summary>
    public async Task OpenTargetAsync(RsvTarget target, IReadOnlyList<string> locations)
    {
        // This is set before any await. ApplyPending, run by the refresh below, clears it once the
        // reservation is found.
        _pending = target;
        var first = target.LocationId ?? Ui.LocationId ?? locations.FirstOrDefault();
        if (first is null) return;
        Set(Ui with { FocusId = target.ReservationId, Notice = null, NoticeReason = null });
        if (first != Ui.LocationId || Ui.Canon is null)
        {
            // Not the open one: the search follows once the load is in (that is where _pending is applied)
            await SelectAsync(first);
        }
        else
        {
            await RefreshAsync();
        }

        // Null here means the refresh already found and focused the reservation.
        if (_pending is null || Ui.LoadFailed) return;

        if (target.LocationId is null)
            // No location search: if not here, there is another one. We ask in order, only until a hit, and switching costs a fetch anyway.
            foreach (var loc in locations.Where(l => l != first))
            {
                IReadOnlyList<Reservation> list;
                try
                {
                    list = await _backend.FetchAsync(loc);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    continue;
                }

                if (list.Any(r => r.Id == target.ReservationId))
                {
                    // SelectAsync triggers a refresh, and that refresh applies this pending
                    // target.
                    _pending = target;
                    await SelectAsync(loc);
                    return;
                }
            }

        // Still pending after the search means no location had the reservation.
        if (_pending is null) return;
        _pending = null;
        Set(Ui with { FocusId = null, Notice = RsvNotice.NotFound, NoticeReason = null });
    }

    // Switching the day is just a navigation act, unlike the moving spell: There someone full of consciousness jumps around, here someone scrolling.
    private void ApplyPending()
    {
        // Nothing happens until a reservation list exists.
        if (_pending is not { } t || Ui.All is not { } all) return;
        var r = all.FirstOrDefault(x => x.Id == t.ReservationId);
        if (r is null) return;
        _pending = null;
        // The day jumps to the reservation's local day. Finished rows are shown so that a finished
        // reservation appears in DayList.
        Set(Ui with { FocusId = r.Id, Day = ReservationsBook.LocalDay(r, Zone) ?? Ui.Day, ShowFinished = Ui.ShowFinished || ReservationsBook.IsFinished(r.Status) });
    }

    /// <summary>Whether the reservation would overlap another later reservation, given the entered starting time and duration.</summary>
    public bool Overlaps(Reservation r, string startIso, int durationMinutes)
    {
        return ReservationsBook.Overlaps(Ui.All ?? Array.Empty<Reservation>(), r, startIso, durationMinutes);
    }

    // --- Acts on a reservation ---

    /// <summary>Applies a status action.</summary>
    public Task ActAsync(Reservation r, RsvAction action, string? cancelNote = null)
    {
        var status = ReservationsBook.StatusFor(action);
        if (status is null) return Task.CompletedTask;
        return SendAsync(r, ReservationsBook.StatusPatch(status, cancelNote), false, NoticeFor(action));
    }

    /// <summary>Moves the reservation to a new day or starting time. The tracked overview follows the reservation onto its new day.</summary>
    public async Task MoveAsync(Reservation r, DateOnly date, TimeOnly time, int durationMinutes)
    {
        if (ReservationsBook.MovePatch(r, date, time, durationMinutes, Zone) is not { } patch) return;
        // This is true also for an unknown outcome. Unlike SetDay, the day switch keeps FocusId.
        if (await SendAsync(r, patch, true, RsvNotice.Moved)) SetDayKeepFocus(date);
    }

    private void SetDayKeepFocus(DateOnly day)
    {
        Set(Ui with { Day = day });
    }

    /// <summary>Assigns or clears the table.</summary>
    public Task AssignTableAsync(Reservation r, TableCode? table)
    {
        // A null table and an empty id count as the same, so reassigning the current table sends
        // nothing.
        if ((r.CodeId ?? "") == (table?.Id ?? "")) return Task.CompletedTask;
        return SendAsync(r, ReservationsBook.TablePatch(table?.Id, table?.Name), true, RsvNotice.Table);
    }

    private static RsvNotice NoticeFor(RsvAction a)
    {
        return a switch
        {
            RsvAction.Confirm => RsvNotice.Confirmed,
            RsvAction.Decline => RsvNotice.Declined,
            RsvAction.Seat => RsvNotice.Seated,
            RsvAction.Complete => RsvNotice.Completed,
            RsvAction.NoShow => RsvNotice.NoShow,
            RsvAction.Cancel => RsvNotice.Cancelled,
            RsvAction.Move => RsvNotice.Moved,
            _ => RsvNotice.Table
        };
    }

    /// <summary>
    ///     Patches one reservation optimistically: overlay in, Hub call, and - with <paramref name="awaitAck" /> (moves
    ///     and table changes) - wait for the ACK before judgement. A rejection rolls the overlay back. True only when
    ///     the intent was sent.
    /// </summary>
    private async Task<bool> SendAsync(Reservation r, JsonObject patch, bool awaitAck, RsvNotice done)
    {
        var loc = Ui.LocationId;
        // One change per reservation at a time. A second call while the first is busy returns
        // false and sends nothing.
        if (loc is null || Ui.Busy.Contains(r.Id)) return false;
        // The token is captured before any await. Reset cancels and replaces _life, and this send
        // must see that cancellation.
        var life = _life.Token;
        // The base is the canonical row, not the passed one, which may already carry an overlay.
        // Its UpdatedAt is stored alongside the override.
        var original = Ui.Canon?.FirstOrDefault(x => x.Id == r.Id) ?? r;
        // Merging with the current overlay lets a change build on an earlier one that is still
        // pending.
        var next = ReservationsBook.Merge([original], Ui.Overrides)[0];
        // Millisecond UTC ISO 8601 with a Z suffix. The invariant culture keeps the format
        // independent of the host culture.
        var now = _clock.GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        var overrides = new Dictionary<string, RsvOverride>(Ui.Overrides)
        {
            [r.Id] = new(ReservationsBook.Applied(next, patch, now), original.UpdatedAt)
        };
        Set(Ui with
        {
            Busy = new HashSet<string>(Ui.Busy) { r.Id },
            Overrides = overrides,
            Notice = null,
            NoticeReason = null
        });

        // The high-water mark before the intent: an ACK that is newer is ours
        string? since = null;
        // The mark must be read before UpdateAsync. Read afterwards, it could already be our own
        // ACK, and the wait would then run into the timeout.
        if (awaitAck)
            try
            {
                since = (await _backend.FetchAckAsync(loc, r.Id))?.ProcessedAt;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }

        SignalResult? sent = null;
        try
        {
            sent = await _backend.UpdateAsync(loc, r.Id, patch);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }

        // The active location slept over it (back or switched): Then a stored snapshot is a footnote.
        if (life.IsCancellationRequested || Ui.LocationId != loc) return false;
        // Either nothing came back, or it failed with no operation id. The intent never went out,
        // so the overlay is withdrawn.
        if (sent is null || (!sent.Success && sent.OperationId is null))
        {
            Rollback(r.Id, RsvNotice.Failed);
            return false;
        }

        // Failed but with an operation id: the outcome is open. The overlay stays, the notice says
        // Unknown and the caller treats it as sent.
        if (!sent.Success)
        {
            Finish(r.Id, RsvNotice.Unknown);
            return true;
        }

        if (!awaitAck)
        {
            Finish(r.Id, done);
            // Not awaited, so SendAsync returns at once. The refresh follows after RefreshAfter
            // unless cancelled.
            LaterRefreshAsync(life);
            return true;
        }

        var ack = await WaitAckAsync(loc, r.Id, since, life);
        if (life.IsCancellationRequested || Ui.LocationId != loc) return false;
        // Null means timeout or cancellation. The overlay stays until a refresh reconciles it.
        if (ack is null)
        {
            Finish(r.Id, RsvNotice.Unknown);
        }
        else if (ack.Rejected)
        {
            Rollback(r.Id, RsvNotice.Rejected, ack.Reason);
            return false;
        }
        else
        {
            Finish(r.Id, done);
        }

        _ = RefreshAsync();
        return true;
    }

    // Waits for the first ACK newer than the high-water mark, or gives up after AckTimeout - then runs without it. Cancels with the overview
    private async Task<ReservationAck?> WaitAckAsync(string loc, string id, string? since, CancellationToken life)
    {
        var waited = TimeSpan.Zero;
        // With 1200 ms polls and a 15 s limit, this makes 13 polls, about 15.6 s of delay plus
        // fetch time, before giving up.
        while (waited < AckTimeout)
        {
            try
            {
                await _delay(AckPoll, life);
            }
            catch (OperationCanceledException)
            {
                return null;
            }

            waited += AckPoll;
            ReservationAck? ack = null;
            try
            {
                ack = await _backend.FetchAckAsync(loc, id, life);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }

            // With no earlier mark (null), any ACK counts. Otherwise a ProcessedAt that merely
            // differs from the mark is taken as ours; the check uses inequality, not ordering.
            if (ack is not null && (since is null || ack.ProcessedAt != since)) return ack;
        }

        return null;
    }

    // After the acknowledgement: Shortly later, the overlay is retired as soon as the overview follows
    private async Task LaterRefreshAsync(CancellationToken life)
    {
        try
        {
            await _delay(RefreshAfter, life);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (!life.IsCancellationRequested) await RefreshAsync();
    }

    private void Finish(string id, RsvNotice notice)
    {
        // The set is copied rather than mutated, so earlier published Ui values stay unchanged.
        var busy = new HashSet<string>(Ui.Busy);
        busy.Remove(id);
        Set(Ui with { Busy = busy, Notice = notice, NoticeReason = null });
    }

    private void Rollback(string id, RsvNotice notice, string? reason = null)
    {
        var busy = new HashSet<string>(Ui.Busy);
        busy.Remove(id);
        var overrides = new Dictionary<string, RsvOverride>(Ui.Overrides);
        overrides.Remove(id);
        Set(Ui with
        {
            Busy = busy,
            Overrides = overrides,
            Notice = notice,
            NoticeReason = reason
        });
    }

    /// <summary>Neutral state (selection revoked): no location, no overview showing, and every Hub answer from back then is stale.</summary>
    public void Reset()
    {
        // The generation bump makes in-flight refreshes discard their results.
        ++_gen;
        _pending = null;
        // Cancel the sleeping confirmations outright instead of only guarding them
        _life.Cancel();
        // Senders started after Reset get a live token, while the old sleepers see cancellation.
        _life = new CancellationTokenSource();
        Set(new ReservationsUi());
    }
}

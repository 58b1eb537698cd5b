using System;
using System.Collections.Generic;

using Garvora.Orders.Shift;

namespace Garvora.Pos.TimeClock;

/// <summary>
/// The time-clock screen's flow. Opening it reloads the roster and today's
/// shifts. A tap clocks that person straight away, or first prompts for a PIN
/// on the shared terminal when a PIN is required. The outcome's error, review
/// and "done" headline are the screen's message surface. An open-checks
/// refusal can be confirmed through, replaying the PIN. Only one action runs at
/// a time, since a re-tap is ignored while a round-trip is in flight. Offline
/// is surfaced, and nothing clocks while offline. A successful clock updates
/// the state and then refreshes the roster.
/// </summary>
public sealed class PosTimeClockFlow
{
    private readonly PosTimeClockClient _client;
    private readonly System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<IReadOnlyList<ClockPerson>>> _people;
    private readonly System.Func<bool> _online;
    private readonly System.Func<TimeZoneInfo> _zone;
    private readonly System.Func<bool> _pinRequired;
    private readonly System.TimeProvider _time;
    private readonly System.Threading.Lock _lock = new();

    private TimeClockUi _ui = new();
    /// <summary>
    /// Kept outside the UI state. It is set only after a confirmable open-checks refusal, and is
    /// cleared on open, cancel, close and any success.
    /// </summary>
    private string? _pendingPin;

    public PosTimeClockFlow(
        PosTimeClockClient client,
        System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<IReadOnlyList<ClockPerson>>> people,
        System.Func<bool> online,
        System.Func<TimeZoneInfo> zone,
        System.Func<bool> pinRequired,
        System.TimeProvider? time = null)
    {
        _client = client;
        _people = people;
        _online = online;
        _zone = zone;
        _pinRequired = pinRequired;
        _time = time ?? System.TimeProvider.System;
    }

    /// <summary>
    /// Fires after the state changed.
    /// </summary>
    public event System.Action? Changed;

    /// <inheritdoc cref="TimeClockUi"/>
    public TimeClockUi Ui
    {
        get { lock (_lock) { return _ui; } }
    }

    private void Update(System.Func<TimeClockUi, TimeClockUi> f)
    {
        lock (_lock)
        {
            _ui = f(_ui);
        }

        // Raised after the lock is released, so handlers that read Ui run without holding it.
        Changed?.Invoke();
    }

    /// <summary>
    /// Open the screen fresh for the given route, dropping any kept PIN, then
    /// reload.
    /// </summary>
    public System.Threading.Tasks.Task OpenAsync(PosClockRoute route)
    {
        _pendingPin = null;
        Update(_ => new TimeClockUi { Route = route });
        return RefreshAsync();
    }

    /// <summary>
    /// Reload the roster and today's shifts. When offline, the state is only
    /// marked offline, and nothing is loaded.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshAsync()
    {
        // Zone and today are worked out before the online check, so an offline screen still shows
        // the current business day.
        TimeZoneInfo zone = _zone();
        string today = ShiftLogic.TodayIn(zone, _time.GetUtcNow());
        if (!_online())
        {
            Update(u => u with { Offline = true, Loading = false, Zone = zone, Today = today });
            return;
        }

        Update(u => u with { Offline = false, Loading = true, LoadFailed = false, Zone = zone, Today = today });
        try
        {
            IReadOnlyList<StaffShift> shifts = await _client.ShiftsAsync(today).ConfigureAwait(false);
            IReadOnlyList<ClockPerson> people = await _people(System.Threading.CancellationToken.None).ConfigureAwait(false);
            // Route is read after both awaits, so it reflects the route current at that moment.
            bool ownCode = Ui.Route == PosClockRoute.Self;
            IReadOnlyList<ClockRow> rows = PosTimeClock.Roster(people, shifts, today, _time.GetUtcNow(), ownCode);
            Update(u => u with { Loading = false, Rows = rows });
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            Update(u => u with { Loading = false, LoadFailed = true });
        }
    }

    /// <summary>
    /// The row tap: ignored while an action is in flight, rejected offline,
    /// prompts for a PIN on the shared terminal when one is required, or
    /// clocks directly.
    /// </summary>
    public System.Threading.Tasks.Task TapAsync(ClockRow row, ClockAction action)
    {
        TimeClockUi u = Ui;
        if (u.BusySub != null)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        if (!_online())
        {
            Update(x => x with
            {
                Offline = true,
                Error = new ClockError.Network(),
                ErrorName = row.Name,
                Done = null,
            });
            return System.Threading.Tasks.Task.CompletedTask;
        }

        // The PIN sheet only opens on the Terminal route when a PIN is required. The Self route
        // clocks directly.
        if (u.Route == PosClockRoute.Terminal && _pinRequired())
        {
            Update(x => x with { PinFor = row, PinAction = action, Error = null, Done = null });
            return System.Threading.Tasks.Task.CompletedTask;
        }

        return PerformAsync(row, action, pin: null, confirm: false);
    }

    /// <summary>
    /// Submit the sheet's PIN for the pending row and action. Format is checked
    /// before the round-trip (<see cref="ClockError.InvalidPin"/>; the sheet
    /// stays open for a retry).
    /// </summary>
    public System.Threading.Tasks.Task SubmitPinAsync(string pin)
    {
        TimeClockUi u = Ui;
        if (u.PinFor is not { } row || u.PinAction is not { } action || u.BusySub != null)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        // PinFor and PinAction stay untouched, so the sheet remains open for another try.
        if (!PosTimeClock.PinLooksValid(pin))
        {
            Update(x => x with { Error = new ClockError.InvalidPin(), ErrorName = row.Name });
            return System.Threading.Tasks.Task.CompletedTask;
        }

        return PerformAsync(row, action, pin, confirm: false);
    }

    /// <summary>
    /// Close the sheet without clocking, dropping the error with it.
    /// </summary>
    public void CancelPin()
    {
        _pendingPin = null;
        Update(x => x with { PinFor = null, PinAction = null, Error = null });
    }

    /// <summary>
    /// Run through a confirmable open-checks refusal: clocks the person out,
    /// replaying the PIN that was kept from the refused attempt.
    /// </summary>
    public System.Threading.Tasks.Task ConfirmOutAsync(ClockRow row)
    {
        if (Ui.Error is not ClockError.OpenChecks { CanConfirm: true } || Ui.BusySub != null)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        // Replays the kept PIN, which is null when the refused attempt used none.
        return PerformAsync(row, ClockAction.Out, _pendingPin, confirm: true);
    }

    /// <summary>Drop the error/review/done message.</summary>
    public void ClearMessage() => Update(x => x with { Error = null, ErrorName = null, Done = null, DoneReview = null });

    /// <summary>Close — clears the PIN sheet, messages and busy state.</summary>
    public void Close()
    {
        _pendingPin = null;
        Update(x => x with { PinFor = null, PinAction = null, Error = null, ErrorName = null, Done = null, DoneReview = null, BusySub = null });
    }

    private async System.Threading.Tasks.Task PerformAsync(ClockRow row, ClockAction action, string? pin, bool confirm)
    {
        // On the Self route, neither the row's Sub nor the PIN is sent.
        bool ownCode = Ui.Route == PosClockRoute.Self;
        // Setting BusySub before the round-trip makes re-taps return early. Earlier messages are
        // cleared so a stale one can't sit beside the new outcome.
        Update(x => x with { BusySub = row.Sub, Error = null, ErrorName = null, Done = null, DoneReview = null });
        ClockOutcome outcome = await _client.ClockAsync(action, Ui.Today, ownCode ? null : row.Sub, ownCode ? null : pin, confirm)
            .ConfigureAwait(false);

        if (outcome.Ok)
        {
            _pendingPin = null;
            string? review = action == ClockAction.In ? outcome.Shift?.ClockReview?.Status : null;
            Update(x => x with
            {
                BusySub = null,
                PinFor = null,
                PinAction = null,
                Done = (row.Name, action),
                DoneReview = review == "pending" || review == "noted" ? review : null,
            });
            // The refresh runs after Done is set and never touches Done, so the headline stays up
            // while the roster reloads.
            await RefreshAsync().ConfigureAwait(false);
            return;
        }

        // Only a confirmable open-checks refusal keeps the PIN, so the confirm
        // can replay it.
        _pendingPin = outcome.Error is ClockError.OpenChecks { CanConfirm: true } ? pin : null;
        // Only a server-side invalid PIN keeps the sheet open for a retry. Every other error
        // closes it.
        bool keepPin = outcome.Error is ClockError.InvalidPin;
        Update(x => x with
        {
            BusySub = null,
            Error = outcome.Error,
            ErrorName = row.Name,
            PinFor = keepPin ? x.PinFor : null,
            PinAction = keepPin ? x.PinAction : null,
        });
        // These state-mismatch refusals trigger a reload, so the rows show the person's current
        // clock status.
        if (outcome.Error is ClockError.AlreadyIn or ClockError.NotIn or ClockError.AlreadyOnBreak or ClockError.NotOnBreak)
        {
            await RefreshAsync().ConfigureAwait(false);
        }
    }
}

using Garvora.Core.Models;
using Garvora.Orders.Data;
using Garvora.Orders.State;

namespace Garvora.Orders.Shift;

/// <summary>
/// The shared Shift-tab model: rota, clock status, totals, clock-in/out.
/// </summary>
public sealed class ShiftController(
    ShiftApi api,
    Func<StaffIdentity?> staff,
    Func<OrdersUi> orders,
    Func<string, CancellationToken, Task<string>> timezoneOf,
    IShiftPrefs prefs,
    IShiftGeo? geo = null,
    TimeProvider? time = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, string> _zoneCache = new();
    private MyShiftUi _ui = new();
    private CancellationTokenSource? _load;
    private string? _sub;

    public event Action? Changed;

    public MyShiftUi Ui { get { lock (_lock) return _ui; } }

    private DateTimeOffset Now => _time.GetUtcNow();

    private void Update(Func<MyShiftUi, MyShiftUi> f)
    {
        lock (_lock) _ui = f(_ui);
        Changed?.Invoke();
    }

    /// <summary>Host calls on sign-in/staff change and as a light poll: loads or clears the tab.</summary>
    public Task OnStaffChangedAsync()
    {
        var me = staff();
        // Short-circuits only while the same staff member stays signed in; a sign-out (null)
        // always falls through so the tab is cleared even if it was already empty.
        if (me?.Sub == _sub && me is not null) return Task.CompletedTask; // same sign-in, nothing to reset
        _sub = me?.Sub;
        if (me is null)
        {
            // Cancels any reload in flight so its late result cannot repaint the tab of a
            // signed-out user.
            _load?.Cancel();
            // Zone names are cached per location id; dropping them on sign-out makes the next
            // sign-in fetch fresh ones.
            lock (_lock) _zoneCache.Clear();
            Update(_ => new MyShiftUi { Today = ShiftLogic.TodayIn(TimeZoneInfo.Local, Now) });
            return Task.CompletedTask;
        }
        Update(u => u with { IsOwner = me.Role == "owner" });
        return RefreshAsync();
    }

    /// <summary>Reloads the shifts, the policy and the location zone.</summary>
    public async Task RefreshAsync()
    {
        var me = staff();
        if (me is null) return;
        // Each refresh replaces the previous token, so only the newest load can write its result;
        // an older one ends in the cancellation catch below.
        _load?.Cancel();
        var cts = _load = new CancellationTokenSource();
        var ct = cts.Token;
        Update(u => u with { Loading = true });
        try
        {
            ClockPolicy? policy = null;
            // A failed policy fetch keeps the last known gate and radius rather than failing the
            // whole load.
            try { policy = await api.ClockPolicyAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { policy = null; }
            var zone = await ResolveZoneAsync(policy?.LocationId, ct).ConfigureAwait(false);
            var today = ShiftLogic.TodayIn(zone, Now);
            var months = ShiftLogic.ClockMonths(today);
            // The first month is required: if it throws, the load is marked failed. Later months
            // are added only when they succeed.
            var all = new List<StaffShift>(await api.ListShiftsAsync(months[0], ct).ConfigureAwait(false));
            foreach (var m in months.Skip(1))
                try { all.AddRange(await api.ListShiftsAsync(m, ct).ConfigureAwait(false)); }
                catch (Exception ex) when (ex is not OperationCanceledException) { /* previous month is best-effort */ }
            var open = ShiftLogic.OpenShiftOf(all, me.Sub);
            Update(u =>
            {
                return u with
                {
                    Loaded = true, Loading = false, LoadFailed = false,
                    Status = ShiftLogic.StatusOf(open, Now),
                    PlannedToday = ShiftLogic.PlannedFor(all, me.Sub, today),
                    Gate = policy is null ? u.Gate : ShiftLogic.ParseGate(policy.ClockGate),
                    RadiusM = policy?.ClockGateRadiusM ?? u.RadiusM,
                    Zone = zone, Today = today,
                };
            });
            // Totals and the reminder depend on the status and day just written, so they are
            // recomputed after the update.
            RecomputeDerived();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception) { Update(u => u with { Loading = false, LoadFailed = true }); }
    }

    /// <summary>The main clock button: checks the proof-of-presence gate first. When a location grant
    /// is still needed the action is remembered so it can run after the sheet is answered.</summary>
    public Task RequestClockAsync(ClockAction action)
    {
        var ui = Ui;
        if (ui.Busy is not null) return Task.CompletedTask;
        // A fresh terminal proof counts as presence, which can lower the location need for this
        // request.
        var needGeo = ShiftLogic.GeoNeedOf(ui.Gate, ui.ActiveProof(Now.ToUnixTimeMilliseconds()) is not null);
        // Without a geo service the location grant is never asked for, and the server decides.
        if (needGeo == GeoNeed.Required && geo is not null && !geo.Granted)
        {
            Update(x => x with { GeoAsk = action, Error = null });
            return Task.CompletedTask;
        }
        return PerformAsync(action);
    }

    /// <summary>After the sheet is answered: clears it and retries what was pending.</summary>
    public Task OnGeoDecidedAsync()
    {
        if (Ui.GeoAsk is not { } action) return Task.CompletedTask;
        Update(x => x with { GeoAsk = null });
        return PerformAsync(action);
    }

    public void DismissGeoAsk() => Update(x => x with { GeoAsk = null });

    public void ClearMessage() => Update(x => x with { Error = null, Done = null });

    /// <summary>"Clock out anyway" on the server's open-checks sheet: repeat the clock-out with the
    /// override. No-op when no confirmable open-checks error is shown or another request is already flying.</summary>
    public Task ConfirmClockOutAsync()
    {
        var ui = Ui;
        if (ui.Error is not ClockError.OpenChecks { CanConfirm: true } || ui.Busy is not null)
            return Task.CompletedTask;
        return PerformAsync(ClockAction.Out, confirmOpenChecks: true);
    }

    /// <summary>Accepts a scanned terminal code; a malformed one keeps what is on file.</summary>
    public bool OnTerminalQr(string raw)
    {
        var proof = ShiftLogic.ParseTerminalProof(raw);
        if (proof is null)
        {
            Update(x => x with { Error = new ClockError.InvalidTerminal() });
            return false;
        }
        Update(x => x with { TerminalProof = proof, TerminalProofAt = Now.ToUnixTimeMilliseconds(), Error = null });
        return true;
    }

    public void DismissReminderToday()
    {
        prefs.ReminderDismissedOn = Ui.Today;
        Update(x => x with { Reminder = false });
    }

    private async Task PerformAsync(ClockAction action, bool confirmOpenChecks = false)
    {
        // Captured before Busy is set, so gate, zone and proof come from the view the user pressed
        // on, not from a later refresh.
        var issued = Ui;                                   // the view being acted on
        var proof = issued.ActiveProof(Now.ToUnixTimeMilliseconds());

        Update(x => x with { Busy = action, Error = null, Done = null, LastAttempt = action });
        ClockGeo? coords = null;
        if (ShiftLogic.GeoNeedOf(issued.Gate, proof is not null) != GeoNeed.None && geo is not null)
            try { coords = await geo.CurrentAsync().ConfigureAwait(false); }
            catch (Exception) { coords = null; } // one miss: the server decides

        var day = ShiftLogic.TodayIn(issued.Zone, Now);
        try
        {
            await api.ClockAsync(action, day, coords, proof, confirmOpenChecks: confirmOpenChecks).ConfigureAwait(false);
            // A proof that was sent is kept; with none sent the stored one is cleared as well.
            Update(x => x with { Busy = null, Done = action, TerminalProof = proof is null ? null : x.TerminalProof });
            await RefreshAsync().ConfigureAwait(false);
        }
        catch (StaffApiException ex)
        {
            var err = ShiftLogic.ParseClockError(ex.Status, ex.Body);
            Update(cur => cur with
            {
                Busy = null, Error = err,
                Gate = err switch
                {
                    ClockError.OutsideLocation => cur.Gate == ClockGate.Terminal ? cur.Gate : ClockGate.Strict,
                    ClockError.TerminalRequired => ClockGate.Terminal,
                    _ => cur.Gate,
                },
                RadiusM = (err as ClockError.OutsideLocation)?.RadiusM ?? cur.RadiusM,
                TerminalProof = err is ClockError.InvalidTerminal ? null : cur.TerminalProof,
            });
            // The server tells us the truth when we disagree with it; one reload and we are back in sync.
            if (err is ClockError.AlreadyIn or ClockError.NotIn or ClockError.AlreadyOnBreak or ClockError.NotOnBreak)
                await RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            Update(x => x with { Busy = null, Error = new ClockError.Network() });
        }
    }

    /// <summary>Recomputes the totals since clock-in (else since the start of today), the clock-in
    /// reminder and the currency from what is on hand.</summary>
    public void RecomputeDerived()
    {
        var ui = Ui;
        var o = orders();
        var me = staff();
        var zone = ui.Zone;
        var day = ui.Today;
        // "Since you clocked in" for an open shift, else midnight today.
        var now = Now;
        // Both the on-shift and on-break states count from their own Since value; any other state
        // counts from midnight in the location's zone, or from now when the day cannot be read.
        var since = ui.Status switch
        {
            ShiftStatus.OnShift onShift => onShift.Since,
            ShiftStatus.OnBreak onBreak => onBreak.Since,
            _ => SafeStartOfDay(day, zone) ?? now,
        };
        var totals = ShiftTotalsLogic.Compute(o.Orders, me?.Sub, since, now);
        var remind = ShiftLogic.ShouldRemind(ui.Loaded, ui.Status, ShiftTotalsLogic.MyOpenOrders(o.Orders, me?.Sub),
            ui.PlannedToday.Count > 0, ui.Gate, ui.Today, prefs.ReminderDismissedOn, ui.IsOwner);
        // Passing no hint picks the lone location or the first one; with no locations the last
        // currency is kept.
        var currency = PickLocation(o.Locations, null)?.Currency ?? ui.Currency;
        Update(x => x with { Totals = totals, Reminder = remind, Currency = currency });
    }

    private static DateTimeOffset? SafeStartOfDay(string today, TimeZoneInfo zone)
    {
        // An empty or unparsable day yields null, so the caller falls back to now instead of
        // throwing.
        try { return string.IsNullOrEmpty(today) ? null : ShiftLogic.StartOfDay(today, zone); }
        catch (FormatException) { return null; }
    }

    /// <summary>The location the device sits at: the hinted id against the cached list, else the
    /// lone location, else the first one listed.</summary>
    private static LocationInfo? PickLocation(IReadOnlyList<LocationInfo> locations, string? hint)
    {
        // With a null hint this matches only a location whose id is null.
        var picked = locations.FirstOrDefault(l => l.Id == hint);
        if (picked is null) return locations.Count == 1 ? locations[0] : locations.FirstOrDefault();
        return picked;
    }

    /// <summary>The zone of the picked location (else of the policy's location id), else the device's.
    /// A name, once fetched, is cached per location.</summary>
    private async Task<TimeZoneInfo> ResolveZoneAsync(string? hint, CancellationToken ct)
    {
        // A hint that is missing from the cached list is still used as the id for the zone lookup.
        var id = PickLocation(orders().Locations, hint)?.Id ?? hint;
        if (id is null) return TimeZoneInfo.Local;
        string? name;
        bool cached;
        lock (_lock) cached = _zoneCache.TryGetValue(id, out name);
        if (!cached)
        {
            try
            {
                name = await timezoneOf(id, ct).ConfigureAwait(false);
                // Only successful lookups are cached, so a failed one is retried on the next
                // refresh.
                lock (_lock) _zoneCache[id] = name;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                name = null;
            }
        }
        // A null or unknown name falls back to the device's zone.
        return ShiftLogic.ZoneOf(name, TimeZoneInfo.Local);
    }
}

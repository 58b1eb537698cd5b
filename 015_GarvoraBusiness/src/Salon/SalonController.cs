/*
 * Runs the salon board and keeps one immutable SalonUi snapshot that every change replaces under a
 * lock before raising Changed. StartAsync loads services, the specialist roster and the journal at
 * the same time. It also starts refreshes once: live-feed messages or a polling loop trigger
 * ReloadAsync. Reservation and roster edits patch the snapshot first and then call the repository.
 * A failure restores the earlier value only if nothing newer has replaced the patch. Unconfirmed
 * outcomes are then passed to Settled.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Signal;
using Garvora.Orders.State;

namespace Garvora.Business.Salon;

/// <summary>
/// Salon board controller: status and roster changes reach the UI as optimistic patches that
/// REVERT on failure, and every change resolves to a real <see cref="SignalResult"/>.
/// </summary>
public sealed partial class SalonController : IAsyncDisposable
{
    /// <summary>
    /// Wait between polling reloads; it is read on every tick, so a change takes effect from the
    /// next delay.
    /// </summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(20);

    private readonly AppointmentsRepository _repo;
    private readonly Func<Action<IReadOnlyList<ServiceItem>>, CancellationToken, Task> _loadServices;
    private readonly IOrdersLiveFeed? _feed;
    private readonly TimeProvider _clock;
    private readonly TimeZoneInfo _zone;

    /// <summary>
    /// Guards every read and replacement of _ui, so Update's read-modify-write never loses a
    /// concurrent patch.
    /// </summary>
    private readonly object _lock = new();
    private SalonUi _ui;
    private bool _started;
    private CancellationTokenSource? _poll;

    public SalonController(
        AppointmentsRepository repo,
        Func<Action<IReadOnlyList<ServiceItem>>, CancellationToken, Task> loadServices,
        IOrdersLiveFeed? feed,
        TimeProvider? clock = null,
        TimeZoneInfo? zone = null)
    {
        _repo = repo;
        _loadServices = loadServices;
        _feed = feed;
        _clock = clock ?? TimeProvider.System;
        _zone = zone ?? TimeZoneInfo.Local;
        _ui = new SalonUi { Day = Today() };
        // Subscribed for the controller's whole life; DisposeAsync removes the handler before
        // stopping.
        if (_feed is not null) _feed.MessageReceived += OnMessage;
    }

    public SalonUi Ui { get { lock (_lock) return _ui; } }
    public event Action<SalonUi>? Changed;
    public event Action<SignalResult>? Settled;

    /// <summary>
    /// The calendar day in _zone, not in UTC, taken from the injected clock so tests can control
    /// it.
    /// </summary>
    public DateOnly Today() =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(_clock.GetUtcNow(), _zone).DateTime);

    /// <summary>
    /// Applies f to the current snapshot and stores the result inside the lock, but raises Changed
    /// outside it, so a handler that reads Ui or calls Update does not deadlock.
    /// </summary>
    private SalonUi Update(Func<SalonUi, SalonUi> f)
    {
        SalonUi next;
        lock (_lock) next = _ui = f(_ui);
        Changed?.Invoke(next);
        return next;
    }

    /// <summary>Every unconfirmed outcome reaches the toast surface.</summary>
    private void Settle(SignalResult r)
    {
        // Confirmed results stay silent; any other outcome, failures included, goes to Settled
        // listeners.
        if (!SignalResults.IsConfirmed(r)) Settled?.Invoke(r);
    }

    public async Task StartAsync(string locationId, string? domain, CancellationToken ct = default)
    {
        // Error is cleared and Loading is set before any of the three loads begins.
        Update(u => u with { Loading = true, LocationId = locationId, Domain = domain, Error = null });
        var services = LoadServicesAsync(ct);
        var roster = LoadRosterAsync(locationId, ct);
        var journal = ReloadAsync(ct);
        // Only the first start connects the feed or starts polling; later calls just reload.
        if (!_started)
        {
            _started = true;
            if (_feed is not null) _feed.Connect();
            else StartPolling();
        }
        await Task.WhenAll(services, roster, journal).ConfigureAwait(false);
    }

    public async Task SelectLocationAsync(string locationId, string? domain, CancellationToken ct = default)
    {
        Update(u => u with { LocationId = locationId, Domain = domain });
        // The journal and roster reload together for the newly selected location.
        await Task.WhenAll(ReloadAsync(ct), LoadRosterAsync(locationId, ct)).ConfigureAwait(false);
    }

    public async Task StopAsync()
    {
        if (!_started) return;
        _started = false;
        // Cancelling the token ends the polling loop at its next delay or reload.
        _poll?.Cancel(); _poll?.Dispose(); _poll = null;
        if (_feed is not null) await _feed.DisconnectAsync().ConfigureAwait(false);
    }

    public void SetDay(DateOnly d) => Update(u => u with { Day = d });

    private void OnMessage(WsMessage msg)
    {
        // Fire-and-forget: the feed handler does not wait for the reload to finish.
        if (msg.Type == "reservation:update") _ = ReloadAsync();
    }

    private void StartPolling()
    {
        var cts = new CancellationTokenSource();
        _poll = cts;
        _ = Task.Run(async () =>
        {
            // The delay comes first, so the first poll happens one PollInterval after start.
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(PollInterval, _clock, cts.Token).ConfigureAwait(false);
                    await ReloadAsync(cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch { /* next tick retries */ }
            }
        });
    }

    private async Task LoadServicesAsync(CancellationToken ct)
    {
        try
        {
            // The loader may call back more than once, and each call replaces Services in the
            // snapshot.
            await _loadServices(s => Update(u => u with { Services = s }), ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException) { }
    }

    /// <summary>
    /// The board lane roster. A stale snapshot that comes back empty keeps the roster already
    /// shown rather than collapse the columns.
    /// </summary>
    private async Task LoadRosterAsync(string locationId, CancellationToken ct)
    {
        try
        {
            await _repo.LoadRosterAsync(locationId, snap =>
            {
                // If the user switched locations while this roster was loading, the response
                // belongs to the old location and is dropped.
                if (Ui.LocationId != locationId) return;            // a switch raced this response
                if (snap.IsStale && snap.Value.Count == 0) return;  // keep the roster already shown
                Update(u => u with { Specialists = snap.Value });
            }, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException) { }
    }

    // ── Status changes (the useful work) ──────────────────────────────────
    // Every change carries a REAL outcome and reaches the UI as an optimistic patch that REVERTS
    // on failure.

    public async Task<SignalResult?> BookAsync(NewReservationInput input, CancellationToken ct = default)
    {
        var ui = Ui;
        // A blank domain or empty location means there is nowhere to book, so nothing is sent and
        // the result is null.
        if (ui.Domain is not { Length: > 0 } || ui.LocationId.Length == 0) return null;
        // Doctor mode must never create, edit, arrive, or board a visit.
        if (ui.DoctorMode) return null;

        var (record, result) = await _repo
            .CreateReservationAsync(ui.Domain, ui.LocationId, input, ct)
            .ConfigureAwait(false);
        if (result.Success)
        {
            // The new record is added only if the board still shows the location it was booked
            // for.
            Update(u => u.LocationId != ui.LocationId
                ? u
                : u with { Reservations = new Dictionary<string, Reservation>(u.Reservations) { [record.Id] = record } });
        }
        Settle(result);
        return result;
    }

    public async Task<SignalResult?> SetStatusAsync(string rsvId, string status, CancellationToken ct = default)
    {
        var ui = Ui;
        if (ui.Domain is not { Length: > 0 }) return null;
        // before stays null for an ID not on the board; the request is still sent, but there is
        // nothing to patch or revert.
        ui.Reservations.TryGetValue(rsvId, out var before);

        // Doctor mode only marks the statuses the board allows on the visit.
        if (ui.DoctorMode && (before is null || !ui.AllowsStatus(before, status)))
            return null;

        // Optimistic patch — reverted if the request doesn't succeed.
        if (before is not null)
            Update(u => u with { Reservations = Replace(u.Reservations, rsvId, before with { Status = status }) });

        var result = await _repo.UpdateReservationAsync(
            ui.Domain, rsvId, new JsonObject { ["status"] = status }, ui.LocationId, ct)
            .ConfigureAwait(false);

        if (!result.Success && before is not null)
        {
            // The revert runs only if the row still shows the optimistic status. If a reload or
            // later change replaced it, that newer value is kept.
            Update(u => u.Reservations.TryGetValue(rsvId, out var cur) && cur.Status == status
                ? u with { Reservations = Replace(u.Reservations, rsvId, before) }
                : u);
        }
        Settle(result);
        return result;
    }

    /// <summary>
    /// Returns a copy with the one entry set, so snapshots already handed to listeners never
    /// change.
    /// </summary>
    private static Dictionary<string, Reservation> Replace(
        IReadOnlyDictionary<string, Reservation> map, string id, Reservation r) =>
        new(map) { [id] = r };

    // ── Specialists (onAdd/onUpdate/onDelete) ──────────────────────────────

    private async Task<SignalResult?> PersistRosterAsync(
        IReadOnlyList<SalonSpecialist> specialists, CancellationToken ct)
    {
        var ui = Ui;
        if (ui.DoctorMode) return null; // read-only
        // The roster before the change is kept for the revert if saving fails.
        var before = ui.Specialists;
        Update(u => u with { Specialists = specialists });

        var result = await _repo.SaveRosterAsync(ui.LocationId, specialists, ct)
            .ConfigureAwait(false);
        // Reverts only if the location is unchanged and the roster is still this exact list
        // instance, so a newer edit is never undone.
        if (!result.Success)
            Update(u => u.LocationId == ui.LocationId && ReferenceEquals(u.Specialists, specialists)
                ? u with { Specialists = before }
                : u);
        Settle(result);
        return result;
    }

    public Task<SignalResult?> AddSpecialistAsync(string name, CancellationToken ct = default)
    {
        var current = Ui.Specialists;
        // Derive the swatch from the roster position so a row never sits swatch-less.
        var added = new SalonSpecialist(
            SalonRules.NewSpecialistId(), name.Trim(), SalonRules.SpecialistColor(current.Count));
        // Doctor mode turns this into a no-op returning null, because PersistRosterAsync refuses
        // it.
        return PersistRosterAsync([.. current, added], ct);
    }

    public Task<SignalResult?> UpdateSpecialistAsync(SalonSpecialist updated, CancellationToken ct = default) =>
        PersistRosterAsync(Ui.Specialists.Select(s => s.Id == updated.Id ? updated : s).ToList(), ct);

    public Task<SignalResult?> RemoveSpecialistAsync(string id, CancellationToken ct = default) =>
        PersistRosterAsync(Ui.Specialists.Where(s => s.Id != id).ToList(), ct);

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first stops feed messages from starting reloads during or after the stop.
        if (_feed is not null) _feed.MessageReceived -= OnMessage;
        await StopAsync().ConfigureAwait(false);
    }
}

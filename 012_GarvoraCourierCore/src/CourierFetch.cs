using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Courier.Core;

/// <summary>
///     The per-user feed load, run off-thread. Each front calls one method and lets
///     signals carry the result: load the location map and the deliveries, apply
///     and publish the feed, then refresh the locations and apply the network feed.
///     A refresh that outlives its account, or whose ticket has been superseded,
///     applies nothing and settles silently.
/// </summary>
public sealed class CourierFetch
{
    /// <summary>
    /// Clock in Unix milliseconds, injectable so the location TTL can be driven by a fixed time;
    /// defaults to UTC wall time.
    /// </summary>
    private readonly Func<long> _now;

    /// <summary>
    ///     The signal that sets the fetch moving. The host-side fetch is launched
    ///     through here; the default runs it immediately.
    /// </summary>
    private readonly Func<Func<Task>, Task> _launch;
    private readonly CourierSession _session;
    private readonly CourierDeepLink.Controller _deepLink;
    private readonly ICourierFetchPorts _ports;

    public CourierFetch(
        CourierSession boundary,
        CourierDeepLink.Controller deepLink,
        ICourierFetchPorts ports,
        Func<long>? nowMs = null,
        Func<Func<Task>, Task>? launch = null)
    {
        _session = boundary;
        _deepLink = deepLink;
        _ports = ports;
        // Defaults to UTC now in milliseconds, the same unit LocationsFetchedAtMs stores.
        _now = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The default launch runs the work inline, so RunAsync starts on the caller's thread until
        // its first await.
        _launch = launch ?? (run => run());
    }

    /// <summary>The session's deep-link seam.</summary>
    public CourierDeepLink.Controller DeepLink => _deepLink;

    /// <summary>
    ///     The deep-link intent on the signal path. Records the id and fetches when
    ///     signed in, but deliberately fetches nothing while signing out so a late
    ///     signal cannot revive the dashboard.
    /// </summary>
    public bool OnOrderIntent(string orderId)
    {
        // While leaving, the intent is neither recorded nor synced, so the deep link state stays
        // as sign-out left it.
        if (_session.IsLeaving)
        {
            return false;
        }

        var accepted = _deepLink.OnIntent(orderId);
        // Ports are synced even when the intent is rejected, since OnIntent may still have changed
        // the pending effect.
        _ports.SyncDeepLinkEffect();
        if (accepted && _ports.IsSignedIn())
        {
            Refresh(false);
        }

        return accepted;
    }

    /// <summary>The one effect read; the ports are synced after every read.</summary>
    public CourierDeepLink.Effect ConsumeDeepLinkEffect()
    {
        var effect = _deepLink.ConsumeEffect();
        _ports.SyncDeepLinkEffect();
        return effect;
    }

    /// <summary>The composer's gate: consume only when its panel can own the outcome.</summary>
    public CourierDeepLink.Effect ConsumeForPresentation(bool busy)
    {
        var effect = _deepLink.ConsumeForPresentation(busy);
        // A null effect means nothing was consumed, so there is no state change to sync.
        if (effect is not null)
        {
            _ports.SyncDeepLinkEffect();
        }

        return effect;
    }

    /// <summary>Sign-out begin. Closes the boundary and forgets the intent.</summary>
    public void BeginSignOut()
    {
        // Session first: the epoch advances before the intent is forgotten, so any load already
        // running fails its next Current check.
        _session.BeginSignOut();
        _deepLink.OnSignOut();
        _ports.SyncDeepLinkEffect();
    }

    /// <summary>Sign-out finish: reopens the boundary when the sign-in continues in place.</summary>
    public void FinishSignOut()
    {
        _session.FinishSignOut();
    }

    /// <summary>Reopen the boundary for a signal that signs in without a sign-out.</summary>
    public void OnSignedIn()
    {
        _session.OnSignedIn();
    }

    /// <summary>
    ///     Start a feed load for the current account. Returns the handle the caller
    ///     may track and cancel, or null when nothing can start (leaving, signed
    ///     out, or no account id). The work itself is launched through the signal.
    /// </summary>
    public CourierFetchJob? Refresh(bool forceLocations = false)
    {
        // CurrentSub is read again for the ticket; a whitespace id never reaches NewTicket.
        if (_session.IsLeaving || !_ports.IsSignedIn() || string.IsNullOrWhiteSpace(_ports.CurrentSub()))
        {
            return null;
        }

        // Taking the ticket bumps the latest seq, which makes every earlier load stale at its next
        // check.
        var ticket = _session.NewTicket(_ports.CurrentSub());
        var cts = new CancellationTokenSource();

        Task work;
        try
        {
            // A launch that throws synchronously becomes a faulted task, so the caller still gets
            // a job and the token source is still disposed.
            work = _launch(() => RunAsync(ticket, forceLocations, cts.Token));
        }
        catch (Exception ex)
        {
            work = Task.FromException(ex);
        }

        // Dispose the token source once the work settles; the caller's handle
        // awaits the same task.
        _ = work.ContinueWith(
            _ => cts.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // The job carries the same task the disposal continuation watches; cancelling after it
        // settles touches a disposed source.
        return new CourierFetchJob(work, cts);
    }

    private async Task RunAsync(CourierSession.Ticket ticket, bool forceLocations, CancellationToken ct)
    {
        // Re-evaluated after every await: signed in, same epoch, same account id, no newer ticket
        // and not leaving.
        bool Current()
        {
            return _ports.IsSignedIn() && _session.IsCurrent(ticket, _ports.CurrentSub());
        }

        if (!Current())
        {
            return;
        }

        // Cancellation propagates as an exception out of the job task; staleness instead returns
        // quietly.
        ct.ThrowIfCancellationRequested();

        // The recovery load. Every phase below re-checks its own data too.
        _ports.OnFetchStart();
        try
        {
            var locations = _ports.CurrentLocations();
            // An empty map counts as not yet loaded, so the recovery load fetches it rather than
            // seeding with no locations.
            if (locations.Count == 0)
            {
                locations = await _ports.LoadLocationsAsync(true, ct);
            }

            ct.ThrowIfCancellationRequested();
            if (!Current())
            {
                return;
            }

            // The seeded load may return null, which means nothing to apply.
            var seeded = await _ports.LoadDeliveriesAsync(locations, true, ct);

            ct.ThrowIfCancellationRequested();
            if (seeded is not null && Current())
            {
                _ports.ApplyFeed(seeded, true);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this job's own token escapes; a cancellation from inside a port
            // with another token falls through as a plain failure.
            throw;
        }
        catch (Exception)
        {
            // A failed recovery is silent, and must not masquerade as a network failure.
        }

        // Checked again because the recovery phase may have swallowed an error after the account
        // changed.
        if (!Current())
        {
            return;
        }

        try
        {
            var now = _now();
            IReadOnlyDictionary<string, LocationInfo> locations;
            // Forced refreshes and a null fetch time, as after sign-out, both lead to a reload.
            if (LocationsFreshness.ShouldReload(_session.LocationsFetchedAtMs, now, forceLocations))
            {
                // The location map is refetched on its own TTL clock so addresses
                // track edits, and always when a refresh forces it.
                var loaded = await _ports.LoadLocationsAsync(false, ct);
                ct.ThrowIfCancellationRequested();
                // An empty result does not reset the TTL clock, so the next refresh tries again; a
                // stale load never stamps the time either.
                if (loaded.Count > 0 && Current())
                {
                    _session.NoteLocationsFetched(now);
                }

                // An empty network map falls back to the map already held instead of wiping it.
                locations = loaded.Count > 0 ? loaded : _ports.CurrentLocations();
            }
            else
            {
                locations = _ports.CurrentLocations();
                if (locations.Count == 0)
                {
                    locations = await _ports.LoadLocationsAsync(false, ct);
                    ct.ThrowIfCancellationRequested();
                }
            }

            if (!Current())
            {
                return;
            }

            // A null network result is treated as an empty order list over the current map, so the
            // feed is still applied and read.
            var data = await _ports.LoadDeliveriesAsync(locations, false, ct)
                       ?? new CourierData(Array.Empty<Garvora.Delivery.Models.CourierOrder>(), locations, false);

            ct.ThrowIfCancellationRequested();
            if (Current())
            {
                _ports.ApplyFeed(data, false);
                // The read time is taken after applying, not the time the load started.
                _ports.OnNetworkFeedRead(data, _now());
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A failure for a superseded or signed-out load is dropped so it cannot show an error
            // on another account's screen.
            if (Current())
            {
                _ports.ApplyFetchFailure(ex);
            }
        }
    }
}

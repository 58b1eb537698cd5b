using System.Text.Json.Nodes;
using Garvora.Auth.Aws;
using Garvora.Core.Models;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Orders.Confirm;
using Garvora.Orders.Logic;

namespace Garvora.Orders.State;

/// <summary>
/// Host-agnostic orders domain engine. Owns the state and orchestrates
/// polling/cloud-feed/confirmation I/O through injected ports; publishes
/// <see cref="OrdersUi"/> and <see cref="DetailUi"/> snapshots plus typed
/// outcome events. Pure rules live in <c>Garvora.Orders.Logic</c>/<c>Garvora.Core</c>
/// and are reused, not reimplemented.
/// </summary>
public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    // ===================== acceptance settlement seam =====================

    /// <summary>
    ///   Arm a wake for the moment a held order's acceptance verdict can
    ///   change without any list/WS event: the moment an acceptance window
    ///   closes by TIME. Once the deadline has passed, the current orders
    ///   snapshot is re-published so the verdict is evaluated again.
    ///
    ///   Re-arming for the deadline already armed is a no-op; any other
    ///   deadline replaces the armed one.
    /// </summary>
    private void ScheduleAcceptanceTick(DateTimeOffset at)
    {
        CancellationTokenSource? cts;
        lock (_lock)
        {
            if (_acceptanceTickAt is { } at0 && at0 == at) return;  // idempotent
            _acceptanceTickAt = at;
            _acceptanceTick?.Cancel();
            // Linked to the lifetime source, so teardown cancels the pending tick too.
            cts = _acceptanceTick = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        }
        // Rounds up to whole milliseconds and adds 50 ms so the republish reads a clock strictly
        // past the deadline. A deadline 1200.3 ms away waits 1201 + 50 = 1251 ms, and one already
        // passed waits 50 ms.
        var waitMs = Math.Max(0L, (long)Math.Ceiling((at - _time.GetUtcNow()).TotalMilliseconds)) + 50L;
        // Uses the local source, not the field, so a replaced or cleared tick stays cancelled. The
        // check after the delay stops a superseded tick from republishing if the delay returns
        // without throwing.
        Launch(async _ => { await _delay(waitMs, cts.Token); cts.Token.ThrowIfCancellationRequested(); SetOrders(u => u); });
    }

    /// <summary>
    ///   An accept dispatch just answered OK: remember the id for
    ///   <see cref="AcceptAttemptTtlMs"/>, so a foreign same-ws accept-conflict
    ///   naming it within that window is recognised as OURS. It is a hint,
    ///   not authority.
    /// </summary>
    private void NoteAcceptAttempt(string orderId)
    {
        // Another OK accept for the same id renews the window.
        lock (_lock) _acceptAttempts[orderId] = NowMs + AcceptAttemptTtlMs;
    }

    /// <summary>
    ///   A cloud accept-conflict arrived on the shared ws:
    ///   <c>data = {orderId, acceptedBy?}</c>. It only changes anything if WE
    ///   attempted that accept; most conflicts are the lost race of ANOTHER
    ///   client, seen by every other idle list-holder, and must stay silent.
    /// </summary>
    internal void HandleAcceptConflictFrame(JsonObject data)
    {
        var orderId = Str(data?["orderId"]);
        if (orderId is not { Length: > 0 }) return;
        AcceptedBy? by = data?["acceptedBy"] is JsonObject ab && Str(ab["sub"]) is { Length: > 0 } sub
            ? new AcceptedBy(sub, Str(ab["name"]), Str(ab["app"]))
            : null;

        string? mySub;
        lock (_lock)
        {
            mySub = _acceptancePolicy?.Me.Sub;
            // Removal consumes the attempt, so a repeated conflict frame for the same order raises
            // nothing.
            if (!_acceptAttempts.Remove(orderId)) return;   // not ours → foreign noise, silence
        }
        // A conflict without acceptedBy is still reported as lost, with an unknown acceptor.
        if (by is not null && SameSub(by.Sub, mySub)) return;   // our own accept echoed on ws
        // The order number is 0 when the order is in neither list.
        var from = Orders.Orders.Concat(Orders.AwaitingAcceptance)
                          .FirstOrDefault(o => o.OrderId == orderId);
        OnAcceptLost(new AcceptConflict(orderId, from?.OrderNumber ?? 0, by));
    }

    /// <summary>
    ///   Our accept lost the race: drop the accept's own status override,
    ///   confirm job and notice, publish the conflict, THEN read the list once
    ///   while monitoring is active.
    /// </summary>
    private void OnAcceptLost(AcceptConflict c)
    {
        CancellationTokenSource? job;
        lock (_lock)
        {
            _statusOverrides.Remove(c.OrderId);
            // The key is built from the order id alone. The same key identifies the notice removed
            // below.
            _confirmJobs.Remove(new ConfirmTarget.OrderStatus(c.OrderId, null, "").Key, out job);
        }
        // Cancelled outside the lock.
        job?.Cancel();
        RemoveNotice(new ConfirmTarget.OrderStatus(c.OrderId, null, "").Key);
        _log.Warn("orders", $"accept: заказ {c.OrderId} уже принят другим ({c.AcceptedBy?.App ?? "?"})");
        // Published before the event, so handlers already see LastAcceptConflict.
        SetOrders(u => u with { LastAcceptConflict = c });
        AcceptConflictRaised?.Invoke(c);
        // The list read already in flight usually started BEFORE the conflict,
        // so a trailing settle read is what reveals the order moved on.
        if (_wantActive) ScheduleTrailingListRead();
    }

    // ===================== snapshot publication =====================

    private void SetDetail(Func<DetailUi, DetailUi> f)
    {
        // The update function runs under the lock. The event gets the captured snapshot and runs
        // outside the lock.
        DetailUi snap; lock (_lock) snap = _detail = f(_detail);
        DetailChanged?.Invoke(snap);
    }

    private void SetNotices(Func<IReadOnlyList<UnconfirmedNotice>, IReadOnlyList<UnconfirmedNotice>> f)
    {
        IReadOnlyList<UnconfirmedNotice> snap; lock (_lock) snap = _notices = f(_notices);
        NoticesChanged?.Invoke(snap);
    }

    private void SetTrust(WriterTrust t)
    {
        lock (_lock) _trust = t;
        WriterTrustChanged?.Invoke(t);
    }

    /// <summary>Fire-and-forget work on the thread pool, cancelled at
    /// teardown — never blocking Dispose.</summary>
    private void Launch(Func<CancellationToken, Task> work)
    {
        var ct = _life.Token;
        // Started with CancellationToken.None so the work always reaches its own catch.
        // Cancellation of the captured lifetime token is silent, and any other
        // OperationCanceledException is logged.
        _ = Task.Run(async () =>
        {
            try { await work(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex) { _log.Warn("orders", "background task failed", ex); }
        }, CancellationToken.None);
    }

    // ===================== feed lifecycle (owns both) =====================

    /// <summary>
    /// Start monitoring. Awaits an immediate authoritative fetch (drawing the
    /// cached snapshot first), so the screen is never blank while the live
    /// feed warms up. The cloud feed comes up unless <c>_cloudWsEnabled</c>
    /// says no; when it can't, HTTP polling drives if
    /// <see cref="OrdersMonitorOptions"/> allows it.
    /// </summary>
    public async Task StartAsync(string locale = "en")
    {
        _locale = locale;
        _wantActive = true;
        // ClearAsync cancels the lifetime source. Without a fresh one, every task launched after a
        // restart would be cancelled at once.
        if (_life.IsCancellationRequested) _life = new CancellationTokenSource();
        // Awaited so the list read completes before the feed is connected.
        await RefreshAsync();       // immediate authoritative snapshot
        LoadMenuNames();            // grey till loaded — never the object ids

        // Trust is about NOW: ask at the gate every arrow will be decided at.
        await ProbeWriterTrustAsync();

        bool wantWs;
        // A throwing predicate counts as enabled.
        try { wantWs = _cloudWsEnabled(); } catch (Exception) { wantWs = true; }  // advisory — fault → connect

        if (!wantWs || _feed is null)
        {
            // PollingMode mirrors whether polling is allowed, even though polling is only started
            // when it is.
            SetOrders(u => u with { PollingMode = Options.PollWhenNoLiveFeed });
            if (Options.PollWhenNoLiveFeed) StartPolling();
            return;
        }

        // Handlers are attached once per controller, so a start after a stop does not subscribe
        // twice.
        if (!_feedWired)
        {
            _feedWired = true;
            _feed.MessageReceived += m => HandleWs(m, retry: false);
            _feed.StateChanged += s => FeedStateChanged?.Invoke(s);
        }
        _feed.Connect();
    }

    /// <summary>Stop monitoring: cancel polling and close the feed.</summary>
    public async Task StopAsync()
    {
        // Cleared first so a lost accept during shutdown schedules no trailing read.
        _wantActive = false;
        _poll?.Cancel();
        if (_feed is not null) await _feed.DisconnectAsync();
    }

    /// <summary>Tear everything down and reset state (transport/store gone).</summary>
    public async Task ClearAsync()
    {
        await StopAsync();
        // Cancelled after the feed is closed. The acceptance tick is linked to this source and
        // stops with it.
        _life.Cancel();
        _pollBaselined = false;
        lock (_lock)
        {
            _statusOverrides.Clear(); _tableOverrides.Clear(); _waiterOverrides.Clear(); _servedMarks.Clear();
            // Each confirm job is cancelled before the map is dropped, so none keeps running
            // detached.
            foreach (var j in _confirmJobs.Values) j.Cancel();
            _confirmJobs.Clear(); _lastItemStatus.Clear();
            _reasonBackfillAttempted.Clear();
            _acceptAttempts.Clear();
            _acceptanceTick?.Cancel(); _acceptanceTick = null; _acceptanceTickAt = null;
            _trust = null;
        }
        _deduper.Clear();
        _menuNamesLoaded = false; _menuNamesLocale = null;
        // Empty snapshots are published so every view clears.
        SetOrders(_ => new OrdersUi());
        SetDetail(_ => new DetailUi());
        SetNotices(_ => []);
        // Raised directly because _trust was already nulled under the lock above.
        WriterTrustChanged?.Invoke(null);
    }

    public async ValueTask DisposeAsync()
    {
        await ClearAsync();
        // Disposed only after ClearAsync has cancelled it.
        _life.Dispose();
    }

    // ===================== view filters =====================

    public void SetMySub(string sub) => SetOrders(u => u with { MySub = sub });

    public void SetMyTableCodeIds(IReadOnlySet<string> ids) => SetOrders(u => u with { MyTableCodeIds = ids });

    public void SetPresetStatusFilter(IReadOnlyList<string> list) => SetOrders(u => u with { PresetStatusFilter = list });

    public void SetLocationFilter(string id) => SetOrders(u => u with { LocationFilter = id });

    public void SetStatusFilter(string status) => SetOrders(u => u with { StatusFilter = status });

    public void SetMineOnly(bool mine) => SetOrders(u => u with { MineOnly = mine });

    /// <summary>Host concern: whether the app is in the foreground.</summary>
    public void SetForeground(bool value)
    {
        TaskCompletionSource? wake = null;
        lock (_lock)
        {
            // A repeat of the current state neither releases nor replaces the wake.
            if (_foreground == value) return;
            _foreground = value;
            // Swaps in a fresh wake before completing the old one. Waiters already queued are
            // released, and later waiters block until the next return to the foreground. Going to
            // the background only records the flag. Continuations run asynchronously, so they do
            // not run inline on the caller.
            if (value) { wake = _foregroundWake; _foregroundWake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); }
        }
        wake?.TrySetResult();   // background → foreground: release the waiters
    }

    /// <summary>Home-app optimistic overlay (never per-host code).</summary>
    public void SetPendingOverlay(Func<IReadOnlyList<OrderSummary>, IReadOnlyList<OrderSummary>>? overlay)
    {
        _pendingOverlay = overlay;
        var canon = _lastCanon;
        // Re-presents the last raw list with the new overlay without a fetch. Before the first
        // list arrives, the overlay only takes effect on the next one.
        if (canon is not null) SetOrders(u => WithFeed(u, Present(canon, u.Locations)));
    }

    /// <summary>One canon's feed and history: overlay + marks + statuses →
    /// the policy-computed split.</summary>
    private (IReadOnlyList<OrderSummary> Orders, IReadOnlyList<OrderSummary> AwaitingAcceptance) Present(
        IReadOnlyList<OrderSummary> list, IReadOnlyList<LocationInfo> locations)
    {
        // Compute the split on the same overlaid canon the acceptance hold reads.
        var canon = WithServedMarks(WithStatusOverrides(WithPendingOverlay(list)));
        // When awaiting orders are shown, everything stays in the feed and the second pile is
        // empty.
        if (Options.ShowsOrdersAwaitingAcceptance) return (canon, []);

        // No policy: pure status. History holds the awaiting rows the gate hides.
        if (AcceptancePolicy is null)
        {
            // Without a policy, every awaiting row is hidden, since IsHiddenAwaitingAcceptance
            // returns true for all of them.
            var feed = OrderStatuses.WithoutAwaitingAcceptance(canon, locations);
            var history = new List<OrderSummary>();
            history.AddRange(canon.Where(o => IsHiddenAwaitingAcceptance(o, locations)));
            return (feed, history);
        }
        // Rows are split by id with ordinal comparison, so rows sharing one id land on the same
        // side.
        var hidden = canon.Where(o => IsHiddenAwaitingAcceptance(o, locations)).Select(o => o.OrderId)
                          .ToHashSet(StringComparer.Ordinal);
        var feedList = new List<OrderSummary>();
        feedList.AddRange(canon.Where(o => !hidden.Contains(o.OrderId)));
        var foreignList = new List<OrderSummary>();
        foreignList.AddRange(canon.Where(o => hidden.Contains(o.OrderId)));
        return (feedList, foreignList);
    }

    private static OrdersUi WithFeed(OrdersUi u, (IReadOnlyList<OrderSummary> Orders, IReadOnlyList<OrderSummary> AwaitingAcceptance) feed)
        => u with { Orders = feed.Orders, AwaitingAcceptance = feed.AwaitingAcceptance };

    /// <summary>A row belongs in the status-routed history pile iff it awaits
    /// acceptance and the acceptance verdict would hide it.</summary>
    private bool IsHiddenAwaitingAcceptance(OrderSummary o, IReadOnlyList<LocationInfo> locations)
    {
        if (Options.ShowsOrdersAwaitingAcceptance
            || !OrderStatuses.IsAwaitingAcceptance(o.Status, OrderStatuses.GuestOrdersBeforeAcceptanceFor(locations, o.LocationId))) return false;
        var policy = AcceptancePolicy;
        if (policy is null) return true;
        var verdict = OrderAcceptanceInputs.VerdictFor(policy, o, locations, _time.GetUtcNow());
        // The row is hidden when the verdict does not apply or does not let this user see it.
        return !verdict.Applies || !verdict.Sees;
    }

    /// <summary>Pending-action overlay (archive restore) — the VIEW's rule.
    /// Applied to every canonical feed. A throwing overlay = identity + a
    /// warning (the peers must not die).</summary>
    private IReadOnlyList<OrderSummary> WithPendingOverlay(IReadOnlyList<OrderSummary> list)
    {
        // Records the list before any overlay, so SetPendingOverlay can rerun the whole pipeline
        // without overlaying twice.
        _lastCanon = list;   // re-Present target only — not yet overlaid
        var overlay = _pendingOverlay;
        if (overlay is null) return list;
        // A throwing overlay falls back to the list as given.
        try { return overlay(list); }
        catch (Exception ex) { _log.Warn("orders", "pending overlay failed", ex); return list; }
    }

    /// <summary>Served marks lifted into the feed: TTL-pruned; applied to
    /// every canonical list.</summary>
    private IReadOnlyList<OrderSummary> WithServedMarks(IReadOnlyList<OrderSummary> list)
    {
        lock (_lock)
        {
            if (_servedMarks.Count == 0) return list;
            // Expired marks are dropped from the stored list as they are applied.
            var (withMarks, alive) = ServedOverlay.Apply(list, [.. _servedMarks], NowMs);
            _servedMarks.Clear(); _servedMarks.AddRange(alive);
            return withMarks;
        }
    }

    /// <summary>Optimistic per-order status overlay (TTL-pruned) re-applied to
    /// EVERY canonical list, on top of the waiter and table overlays — the
    /// authoritative WS frame and an immediate HTTP refresh can arrive
    /// back-to-back after a write; unconditionally re-reading the list would
    /// otherwise flash the pre-change status. Expired entries fall through to
    /// the fresh value.</summary>
    private IReadOnlyList<OrderSummary> WithStatusOverrides(IReadOnlyList<OrderSummary> list)
    {
        // Waiter, then table, then status overrides are applied, so a status override sits on top
        // of the other two.
        var overlaid = WithTableOverrides(WithWaiterOverrides(list));
        using var overlayLock = _lock.EnterScope();
        if (_statusOverrides.Count == 0) return overlaid;
        var now = NowMs;
        // Only entries with expiry strictly before now are pruned, so an entry expiring at exactly
        // now still applies.
        foreach (var k in _statusOverrides.Where(kv => kv.Value.Item2 < now).Select(kv => kv.Key).ToList()) _statusOverrides.Remove(k);
        if (_statusOverrides.Count == 0) return overlaid;
        return overlaid.Select(o => _statusOverrides.TryGetValue(o.OrderId, out var s) ? o with { Status = s.Item1 } : o).ToList();
    }

    /// <summary>Optimistic assignment overlay — same rule as status/waiter: no
    /// canonical feed wins for a TTL after a per-order assignment write.</summary>
    private IReadOnlyList<OrderSummary> WithTableOverrides(IReadOnlyList<OrderSummary> list)
    {
        using var overlayLock = _lock.EnterScope();
        if (_tableOverrides.Count == 0) return list;
        var now = NowMs;
        foreach (var k in _tableOverrides.Where(kv => kv.Value.Expiry < now).Select(kv => kv.Key).ToList()) _tableOverrides.Remove(k);
        return list.Select(o => _tableOverrides.TryGetValue(o.OrderId, out var t) ? o with { QrCode = t.Code, QrCodeName = t.Name } : o).ToList();
    }

    /// <summary>Optimistic claim overlay: a fresh accept/decline must not be
    /// stomped by the immediate authoritative refresh triggered by that same
    /// action.</summary>
    private IReadOnlyList<OrderSummary> WithWaiterOverrides(IReadOnlyList<OrderSummary> list)
    {
        using var overlayLock = _lock.EnterScope();
        if (_waiterOverrides.Count == 0) return list;
        var now = NowMs;
        foreach (var k in _waiterOverrides.Where(kv => kv.Value.Expiry < now).Select(kv => kv.Key).ToList()) _waiterOverrides.Remove(k);
        return list.Select(o => _waiterOverrides.TryGetValue(o.OrderId, out var w)
            ? o with { WaiterSub = w.Waiter.Sub, WaiterName = w.Waiter.Name } : o).ToList();
    }

    /// <summary>
    /// Draw the stale cache (if any) immediately, then load menu names.
    /// Initial/manual load: sets <c>Loading</c> so the component can show a
    /// spinner over emptiness.
    /// </summary>
    public async Task ShowSnapshotAsync(string? locale = null)
    {
        if (locale is not null) _locale = locale;
        SetOrders(u => u with { Loading = true, Error = null });
        await ApplySnapshotAsync();
        LoadMenuNames();
    }

    /// <summary>
    /// One-shot refresh (pull-to-refresh / fallback): draw the cache, then
    /// read the orders feed plus remote locations and update the UI.
    /// </summary>
    public async Task RefreshAsync()
    {
        SetOrders(u => u with { Loading = true, Error = null });
        await ApplySnapshotAsync();

        // The two downloads run concurrently. A locations failure keeps the
        // last list; an orders failure surfaces Error.
        var locsRead = _locations.FetchAsync();
        var ordersRead = _orders.FetchOrdersAsync();       // authoritative

        IReadOnlyList<LocationInfo> locs;
        try { locs = await locsRead; }
        catch (Exception ex) { _log.Warn("orders", "fetch locations failed — keeping previous", ex); locs = Orders.Locations; }
        // An empty locations answer is treated like a failed one while a non-empty list is shown.
        if (locs.Count == 0 && Orders.Locations.Count > 0) locs = Orders.Locations;

        IReadOnlyList<OrderSummary>? fresh = null; Exception? error = null;
        try { fresh = await ordersRead; }
        catch (Exception ex) { error = ex; _log.Warn("orders", "fetchOrders failed", ex); }

        SetOrders(u =>
        {
            // Starts as the current pile, so that pile is kept unchanged whenever AfterFetch does
            // not call the presenter.
            var awaiting = u.AwaitingAcceptance;
            // Presentation first (overlay+marks+statuses → policy split), then
            // the map/Error replacement over the result untouched.
            return u.AfterFetch(fresh, error,
                locs, l => { var f = Present(l, locs); awaiting = f.AwaitingAcceptance; return f.Orders; }, ErrorText)
                   with { AwaitingAcceptance = awaiting };
        });

        // The gate every arrow will be decided at.
        await ProbeWriterTrustAsync();

        // Only a successful read settles the list; a transport failure must not.
        if (error is null) OnListSynced();
    }

    private async Task ApplySnapshotAsync()
    {
        IReadOnlyList<LocationInfo>? cachedLocs = null;
        // A failed location peek is ignored and leaves the cached locations null.
        try { cachedLocs = await _locations.PeekAsync(); } catch (Exception) { }   // device cache — instant

        try
        {
            if (await _orders.PeekOrdersAgedAsync() is var (cached, aged))   // device cache
            {
                ApplyCachedSnapshot(cachedLocs, (cached, aged));
            }
            else if (cachedLocs is not null && cachedLocs.Count > 0 && Orders.Locations.Count == 0)
                SetOrders(u => u with { Locations = cachedLocs });
        }
        catch (Exception) { }
    }
}

/*
 * Keeps the orders list and detail view in step with storage and lays short-lived local overrides
 * over every fetched list. Served marks, waiter, table and status overrides each carry an expiry
 * and are pruned on read, so a local change stays visible until the server catches up. Refresh
 * shows cached data first and then loads live data, while a polling loop backs off on quiet or
 * failing rounds and raises new-order, waiter-call and item-ready alerts. State shared with other
 * threads is read under `_lock`, and `_wsMutex` stops two polls from overlapping.
 */
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using Garvora.Orders.Data;
using Garvora.Orders.Logic;

namespace Garvora.Orders.State;

public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    /** Mark overlay: drop marks for items the order no longer has, stamp items by id. */
    private IReadOnlyList<OrderSummary> WithServedMarks(IReadOnlyList<OrderSummary> list)
    {
        // The lock covers both reading and replacing `_servedMarks`. `Apply` gets a copied
        // snapshot, and its `kept` result replaces the stored marks, so marks it drops are gone
        // for later calls too.
        using (_lock.EnterScope())
        {
            if (_servedMarks.Count == 0) return list;
            var (next, kept) = ServedOverlay.Apply(list, [.. _servedMarks], NowMs);
            _servedMarks.Clear();
            _servedMarks.AddRange(kept);
            return next;
        }
    }

    /// <summary>
    /// The overlays run in a fixed order: waiter, then table, then status. An entry expires only
    /// when `ExpiresAt &lt; now`. For example, an override with ExpiresAt 1000 still applies at
    /// NowMs 1000 and is removed at 1001.
    /// </summary>
    private IReadOnlyList<OrderSummary> WithStatusOverrides(IReadOnlyList<OrderSummary> list)
    {
        var withT = WithTableOverrides(WithWaiterOverrides(list));
        using (_lock.EnterScope())
        {
            if (_statusOverrides.Count == 0) return withT;
            var now = NowMs;
            // The expired keys are copied with ToList before any are removed, because removing
            // from a dictionary while enumerating it throws.
            foreach (var id in _statusOverrides.Where(kv => kv.Value.ExpiresAt < now).Select(kv => kv.Key).ToList())
                _statusOverrides.Remove(id);
            // Checking again after pruning avoids building a new list when every override has just
            // expired.
            if (_statusOverrides.Count == 0) return withT;
            // Only `Status` is replaced through `with`, so every other fetched field is kept.
            return withT.Select(o => _statusOverrides.TryGetValue(o.OrderId, out var ov) ? o with { Status = ov.Status } : o).ToList();
        }
    }

    /** The table the guest assigned at the QR code; mirrors statusOverrides. */
    private IReadOnlyList<OrderSummary> WithTableOverrides(IReadOnlyList<OrderSummary> list)
    {
        using (_lock.EnterScope())
        {
            if (_tableOverrides.Count == 0) return list;
            var now = NowMs;
            foreach (var id in _tableOverrides.Where(kv => kv.Value.ExpiresAt < now).Select(kv => kv.Key).ToList())
                _tableOverrides.Remove(id);
            // The guest's table replaces both the code and its display name together.
            return list.Select(o => _tableOverrides.TryGetValue(o.OrderId, out var ov) ? o with { QrCode = ov.Qrc, QrCodeName = ov.Name } : o).ToList();
        }
    }

    /** The waiter claimed via WAITER_CALL_ACCEPT; mirrors statusOverrides. */
    private IReadOnlyList<OrderSummary> WithWaiterOverrides(IReadOnlyList<OrderSummary> list)
    {
        using (_lock.EnterScope())
        {
            if (_waiterOverrides.Count == 0) return list;
            var now = NowMs;
            foreach (var id in _waiterOverrides.Where(kv => kv.Value.ExpiresAt < now).Select(kv => kv.Key).ToList())
                _waiterOverrides.Remove(id);
            // Both the waiter's sub and name come from the stored override, so the two never come
            // from different sources.
            return list.Select(o => _waiterOverrides.TryGetValue(o.OrderId, out var ov)
                ? o with { WaiterSub = ov.Waiter.Sub, WaiterName = ov.Waiter.Name }
                : o).ToList();
        }
    }


    // MARK: Transitions

    public async Task RefreshAsync()
    {
        // Loading is set and the error cleared before any await, so the view shows progress during
        // the cached read.
        SetOrders(u => u with { Loading = true, Error = null });
        // Stale-while-revalidate; every failure falls through to the live load below.
        System.Collections.Generic.IReadOnlyList<LocationInfo>? cachedLocs = null;
        try { var c = await _locations.PeekAsync(); if (c != null) cachedLocs = c; } catch (Exception) { }
        try
        {
            // The cached list is shown with served marks only. Location tagging and the other
            // overrides wait for the live load, and the cache's age becomes `SyncedAtMs`.
            if (await _orders.PeekOrdersAgedAsync() is (var cached, var ms))
                SetOrders(u => u with
                {
                    SyncedAtMs = ms,
                    Loading = false,
                    Error = null,
                    Orders = _servedMarks.Count == 0 ? cached : WithServedMarks(cached),
                });
        }
        catch (Exception) { }
        // Refresh locations first so orders get tagged with filter labels.
        System.Collections.Generic.IReadOnlyList<LocationInfo>? locs;
        // If the fetch fails, the previous locations are kept so filter labels survive an outage.
        try { var l = await _locations.FetchAsync(); locs = l; }
        catch (Exception e)
        {
            _log.Warn("orders", "fetch locations failed — keeping previous", e);
            locs = Orders.Locations;
        }
        // An empty reply is also treated as no data when locations were already known, so the
        // filters are not wiped.
        if (locs.Count == 0 && Orders.Locations.Count > 0) locs = Orders.Locations;
        var fresh = default(IReadOnlyList<OrderSummary>);
        Exception? error = null;
        // `fresh` stays null on failure, and the update below then keeps the current orders
        // instead of clearing them.
        try { var o = await _orders.FetchOrdersAsync(); fresh = o; }
        catch (Exception e) { error = e; _log.Warn("orders", "fetchOrders failed", e); }
        // The live list is tagged with locations, then served marks, then the waiter, table and
        // status overrides.
        SetOrders(u => u with
        {
            Locations = locs,
            Orders = fresh is null ? u.Orders : WithStatusOverrides(WithServedMarks(Present(fresh, locs))),
            Loading = false,
            Error = error is null ? null : ErrorText(error),
        });
        // The writer-trust probe runs even after a failed load. `OnListSynced` runs only on
        // success, so `SyncedAtMs` is not stamped for a failed fetch.
        await ProbeWriterTrustAsync();
        if (error is null) OnListSynced();
    }

    /// <summary>
    /// Auth and offline failures get localized text. Any other failure shows its message, or the
    /// exception's type name when the message is blank.
    /// </summary>
    private string ErrorText(Exception e) => StorageReadFailures.Classify(e) switch
    {
        StorageReadFailure.NotAuthorized => Strings["AuthFailed"],
        StorageReadFailure.Offline => Strings["Offline"],
        _ => string.IsNullOrWhiteSpace(e.Message) ? e.GetType().Name : e.Message,
    };

    /// <summary>
    /// Any earlier loop is cancelled, and the baseline flag is reset so the first poll of the new
    /// loop seeds state instead of alerting. The token is linked to `_life`, so disposal also stops
    /// the loop.
    /// </summary>
    private void StartPolling()
    {
        _poll?.Cancel();
        _pollBaselined = false;
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _poll = cts;
        Launch(async _ =>
        {
            var ct = cts.Token;
            int errors = 0; long lastChangeAt = NowMs;
            while (_wantActive && !ct.IsCancellationRequested)
            {
                // The wait grows with time since the last change and with consecutive errors, and
                // it depends on whether any order still has open work.
                var wait = LivePolling.NextDelayMs(NowMs - lastChangeAt, errors, LivePolling.HasOpenWork(Orders.Orders));
                Task wake;
                // The wake task is read under the lock so that going to the foreground can cut the
                // wait short.
                using (_lock.EnterScope()) { wake = _foregroundWake.Task; }
                await Task.WhenAny(_delay(wait, ct), wake);
                ct.ThrowIfCancellationRequested();
                // While the app is in the background, the loop parks on the wake task.
                // `Task.Delay(-1, ct)` only ends on cancellation. The wake task is read again on
                // each pass because it may have been replaced.
                while (true) { bool fg; using (_lock.EnterScope()) { fg = _foreground; wake = _foregroundWake.Task; } if (fg) break; await Task.WhenAny(wake, Task.Delay(-1, ct)); ct.ThrowIfCancellationRequested(); }
                if (!_wantActive) break;
                // A null result counts as an error and lengthens the backoff. True resets errors
                // and records the change time. False only resets errors.
                var changed = await PollOnceAsync(ct);
                if (changed == null) errors++;
                else if (changed == true) { errors = 0; lastChangeAt = NowMs; }
                else errors = 0;
            }
        });
    }

    /// <summary>
    /// Returns null when the fetch fails, true when the visible list differs from the previous one,
    /// and false otherwise.
    /// </summary>
    internal async Task<bool?> PollOnceAsync(CancellationToken ct = default)
    {
        await _wsMutex.WaitAsync(ct);
        try
        {
            var prev = Orders.Orders;
            IReadOnlyList<OrderSummary> list;
            // A cancellation caused by `ct` propagates. Any other failure, including a
            // cancellation from another source, is logged and reported as null.
            try { var l = await _orders.FetchOrdersAsync(ct); list = l; }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            { _log.Warn("orders", "poll: fetchOrders failed", e); return null; }
            var visible = WithStatusOverrides(WithServedMarks(Present(list, Orders.Locations)));

            // First observation only seeds the dedup — the alert describes a change.
            var baseline = !_pollBaselined;
            // `ShouldAnnounce` below is still called during the baseline pass, so the deduper is
            // seeded then too.
            _pollBaselined = true;
            var previousIds = prev.Select(o => o.OrderId).ToHashSet();
            foreach (var o in visible)
            {
                var isNew = !baseline && !previousIds.Contains(o.OrderId);
                var callAlert = _deduper.ShouldAnnounce(o.OrderId, o.WaiterCallActive);
                if (baseline)
                    // Seed the ready-detection cursor so an item already ready in the first
                    // poll doesn't fire a spurious "ready" alert on the next tick.
                    lock (_lock)
                    {
                        // Item keys combine the id with its position. For example, ItemIds [A, A]
                        // give "A#0" and "A#1", so each entry gets its own status cursor.
                        for (int i = 0; i < o.ItemIds.Count; i++)
                            if (o.ItemIds[i].S is { } s0) OrdersStateLogic.DetectReadyTransition(_lastItemStatus, o.OrderId, $"{o.ItemIds[i].Id}#{i}", s0);
                    }
                else
                {
                    // The sound fires once per order, even when the order is both new and calling
                    // a waiter.
                    if (isNew || callAlert) Alert?.Invoke();
                    if (isNew) OrderAlertRaised?.Invoke(new OrderAlert(OrderAlert.AlertKind.NewOrder, o.OrderId, o.OrderNumber, o.QrCode, o.QrCodeName, o.WaiterSub));
                    // The reason comes from the current waiter-call map and may be null until
                    // backfill fills it in.
                    if (callAlert) OrderAlertRaised?.Invoke(new OrderAlert(OrderAlert.AlertKind.WaiterCall, o.OrderId, o.OrderNumber, o.QrCode, o.QrCodeName, o.WaiterSub, Orders.WaiterCalls.GetValueOrDefault(o.OrderId)?.Reason));
                    // One call per itemIds entry — duplicate ids stay distinct.
                    for (int i = 0; i < o.ItemIds.Count; i++)
                    {
                        var r = o.ItemIds[i]; var status = r.S;
                        if (status is null) continue;
                        var key = $"{r.Id}#{i}";
                        ReadyTransition? ready;
                        // The call records the status under the key and returns a value only on a
                        // transition to ready.
                        lock (_lock) ready = OrdersStateLogic.DetectReadyTransition(_lastItemStatus, o.OrderId, key, status);
                        if (ready != null)
                            ItemEventRaised?.Invoke(new ItemEvent(o.OrderId, o.OrderNumber, o.LocationId, o.QrCode, o.QrCodeName, key, r.Id, null, status, o.WaiterSub));
                    }
                }
            }

            // The comparison must happen before `SetOrders` replaces `prev`.
            var changed = !SameList(visible, prev);
            SetOrders(u => u with { Orders = visible, Loading = false, Error = null });
            OnListSynced();
            // The open detail is refetched only when the list changed. It is applied only if the
            // same order is still open and the fetched revision is not older.
            if (changed && Detail.Order is { OrderId: { } oid } cur)
                try
                {
                    var f = await _orders.FetchOrderDetailsAsync(OrderFolder(cur.LocationId ?? ""), oid, ct);
                    var prunedOverrides = OrdersStateLogic.PrunedOverrides(f, Detail.ItemOverrides, NowMs);
                    var at = Detail.Order;
                    if (at?.OrderId == f.OrderId && !CanonIsOlder(f, at))
                        SetDetail(d => d with { Order = OrdersStateLogic.WithItemOverrides(f, prunedOverrides), ItemOverrides = prunedOverrides });
                }
                catch (Exception e) when (e is not OperationCanceledException) { }
            return changed;
        }
        finally { _wsMutex.Release(); }
    }

    /// <summary>
    /// Lists are compared position by position: first by reference, then by serialized JSON. The
    /// same orders in a different order count as a change.
    /// </summary>
    private static bool SameList(IReadOnlyList<OrderSummary> a, IReadOnlyList<OrderSummary> b) =>
        a.Count == b.Count && a.Zip(b).All(p => p.First == p.Second || GarvoraJson.Serialize(p.First) == GarvoraJson.Serialize(p.Second));

    /// <summary>
    /// True only when the ids match ignoring case and both revisions are known with incoming lower.
    /// For example, incoming 3 and current 5 gives true, and a missing revision gives false.
    /// </summary>
    public static bool CanonIsOlder(OrderFile incoming, OrderFile? current) =>
        current is not null
        && string.Equals(incoming.OrderId ?? "", current.OrderId ?? "", StringComparison.OrdinalIgnoreCase)
        && incoming.OrderRevision is { } ri && current.OrderRevision is { } rc && ri < rc;

    /// <summary>
    /// Reconcile lines the waiter-call map up with the orders that now show an active call.
    /// </summary>
    private void OnListSynced()
    {
        SetOrders(u => u with
        {
            SyncedAtMs = NowMs,
            WaiterCalls = Logic.WaiterCalls.Reconcile(u.WaiterCalls, u.Orders)
        });
        // Retry the reason-backfill for calls that survived reconcile.
        var callIds = Orders.Orders.Where(o => o.WaiterCallActive).Select(o => o.OrderId).ToHashSet();
        // Attempt marks are dropped for orders whose call is no longer active, so a later call
        // from them is backfilled again.
        lock (_lock) _reasonBackfillAttempted.IntersectWith(callIds);   // let retries through
        BackfillWaiterCallReasons();
    }

    private void SetWaiterCall(string orderId, bool active, WaiterCallInfo info) => SetOrders(u =>
    {
        // Key by the list's casing so a re-call over a different case can't
        // leave two entries for one guest.
        var lookup = u.WaiterCalls;
        // An existing key that differs only in case is reused.
        var key = lookup.Keys.FirstOrDefault(k => string.Equals(k, orderId, StringComparison.OrdinalIgnoreCase)) ?? orderId;
        var calls = new Dictionary<string, WaiterCallInfo>(lookup);
        if (active)
        {
            // Epoch known on both sides: differ → a newer event; equal → a
            // refetch of the same one. Unknown: a repeat call keeps its
            // reason, else it would lose it until the next backfill pass.
            lookup.TryGetValue(key, out var existing);
            // For example, with an existing reason "water" at timestamp 10: a refetch with a null
            // reason at 10 keeps "water"; a new event at 12 clears it; a null timestamp keeps
            // "water" and 10.
            bool newerEpoch = existing is not null && info.Timestamp != null && existing.Timestamp != null && existing.Timestamp != info.Timestamp;
            calls[key] = new WaiterCallInfo(info.Reason ?? (newerEpoch ? null : existing?.Reason), info.Timestamp ?? existing?.Timestamp);
        }
        else
        {
            // Clearing the attempt mark lets a future call from this order be backfilled.
            lock (_lock) _reasonBackfillAttempted.Remove(key);
            calls.Remove(key);
        }
        return u with { WaiterCalls = calls };
    });

    private void BackfillWaiterCallReasons()
    {
        System.Collections.Generic.IReadOnlyList<OrderSummary> todo;
        lock (_lock)
        {
            // Each pass handles at most 5 orders. They are marked as attempted before the fetch
            // starts, so overlapping passes skip them.
            todo = Logic.WaiterCalls.ToBackfill(_ui.Orders, _ui.WaiterCalls, _reasonBackfillAttempted, 5);
            foreach (var o in todo) _reasonBackfillAttempted.Add(o.OrderId);
        }
        if (todo.Count == 0) return;
        Launch(async ct =>
        {
            foreach (var o in todo)
            {
                OrderFile f;
                try { f = await _orders.FetchOrderDetailsAsync(OrderFolder(o.LocationId), o.OrderId, ct); }
                catch (Exception e) when (e is not OperationCanceledException) { continue; }
                // A fetched reason is applied only if the file still says active and the current
                // list still shows that order's call.
                if (f.WaiterCall is { } wc && Orders.Orders.Any(x => x is { OrderId: var id, WaiterCallActive: true } && id == o.OrderId)
                    && wc.Active)
                    SetWaiterCall(o.OrderId, true, new WaiterCallInfo(wc.Reason, wc.Timestamp));
            }
        });
    }

    /** Menu-item and option display names; best-effort, never affects the error state. */
    private void LoadMenuNames()
    {
        if (_menuNamesLoaded) return;
        // The flag is set before the launch, so repeated calls start only one load.
        _menuNamesLoaded = true;
        Launch(async ct =>
        {
            if (await _menuNames.PeekAsync(_locale, ct) is { } cached)
                SetOrders(u => u with { MenuNames = cached });
            var fresh = await _menuNames.FetchAsync(_locale, ct);
            // An empty fetch does not overwrite names already shown; it applies only when nothing
            // is loaded yet.
            if ((fresh.Items.Count > 0 || fresh.Options.Count > 0) || Orders.MenuNames.Items.Count == 0)
                SetOrders(u => u with { MenuNames = fresh });
        });
    }

    private void OverrideStatus(string orderId, string status)
    {
        // The override is kept until `StatusOverrideTtlMs` passes, so polls that bring stale data
        // keep showing the new status.
        lock (_lock) _statusOverrides[orderId] = (status, NowMs + StatusOverrideTtlMs);
        SetOrders(u => u with
        {
            Orders = u.Orders.Select(o => o.OrderId == orderId ? o with { Status = status } : o).ToList()
        });
        if (Detail.Order is { } d && string.Equals(d.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
            SetDetail(dtl => dtl with { Order = dtl.Order with { Status = status } });
    }

    /// <summary>
    /// Falls back to the location id itself when no location matches or its prefix is null.
    /// </summary>
    public string OrderFolder(string locationId) =>
        Orders.Locations.FirstOrDefault(l => l.Id == locationId)?.S3Prefix ?? locationId;

    private int _openGen;

    public void OpenOrder(OrderSummary order)
    {
        // Each open takes a new generation. A response whose generation is no longer current is
        // dropped, so a slow earlier open cannot replace a later one.
        var gen = Interlocked.Increment(ref _openGen);
        SetDetail(_ => new DetailUi { Loading = true });
        Launch(async ct =>
        {
            try
            {
                var file = await _orders.FetchOrderDetailsAsync(OrderFolder(order.LocationId ?? ""), order.OrderId, ct);
                if (gen != Volatile.Read(ref _openGen)) return;
                // Item overrides are pruned against the fetched file before they are stored.
                SetDetail(d => d with { Order = file, ItemOverrides = OrdersStateLogic.PrunedOverrides(file, d.ItemOverrides, NowMs) });
                LoadPhoneHistory(file);
            }
            catch (Exception e)
            {
                if (e is OperationCanceledException) return;
                if (gen != Volatile.Read(ref _openGen)) return;
                SetDetail(d => d with { Error = ErrorText(e) });
            }
        });
    }

    /** The per-phone history panel; best-effort, never fails the detail view. */
    private void LoadPhoneHistory(OrderFile order)
    {
        var phone = order.Customer?.Phone;
        var loc = order.LocationId;
        // Without a phone and a location there is nothing to look up.
        if (phone is null || loc is null) return;
        Launch(async ct =>
        {
            var history = await _orders.FetchPhoneOrdersAsync(loc, phone, ct);
            // History is applied only if the same order is still open.
            if (Detail.Order is { } cur && cur.OrderId == order.OrderId)
                SetDetail(d => d with { PhoneHistory = history });
        });
    }

    public void CloseDetail() => SetDetail(_ => new DetailUi());
    public void ClearFlash() => SetDetail(d => d with { Flash = null });
    public void ShowFlash(string text) => SetDetail(d => d with { Flash = text });

    /// <summary>
    /// On success with any delivery status other than "success", a pending note in parentheses is
    /// added. On failure, the text shows the returned error.
    /// </summary>
    public string HandleResult(SignalResult r, string successFlash) =>
        r.Success
            ? (r.DeliveryStatus == "success" ? successFlash : successFlash + " (" + Strings["FlashPending"] + ")")
            : Strings["FlashActionFailed"] + ": " + r.Error;

    public Task SendToKitchenAsync(OrderSummary o) =>
        RunOrderActionAsync(o, "in_progress", false, () => _orders.SendToKitchenAsync(o.OrderId));

    public Task MarkCompletedAsync(OrderSummary o) =>
        RunOrderActionAsync(o, "completed", false, () => _orders.MarkCompletedAsync(o.OrderId));
}

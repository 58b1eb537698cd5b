/*
 * Runs the orders screen's background refresh and the staff actions taken on orders. StartPolling
 * launches a loop tied to the controller's lifetime token. Each pass waits an adaptive delay,
 * which a foreground wake can cut short, pauses while the app is backgrounded, then calls
 * PollOnceAsync under _wsMutex. That call fetches summaries, diffs them against the previous list,
 * raises new-order, waiter-call and item-ready alerts, and refreshes the open detail. Detail
 * opening, phone history, menu names and waiter-call reason backfill run as launched tasks that
 * re-check after each await that their order or locale is still current. Accept and dismiss apply
 * an optimistic change first and undo it when the write is not sent or fails.
 */
using Garvora.Auth.Canon;
using Garvora.Core.Storage;
using Garvora.Core.Models;
using Garvora.Core.Json;
using Garvora.Core.Support;
using Garvora.Orders.Confirm;
using Garvora.Orders.Data;
using Garvora.Orders.Logic;
using Garvora.Orders.Signals;

namespace Garvora.Orders.State;

public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    // Order-fetch failures never reach the view raw: offline / sign-in-again get
    // friendly text; anything else keeps the generic order-update copy that was already shown.
    private string ErrorText(Exception e)
    {
        // Only the two classified storage failures get specific text; every other classification
        // falls through to RefreshFailed.
        var failure = StorageReadFailures.Classify(e);
        return failure == StorageReadFailure.Denied ? Strings!["AuthFailed"]
            : failure == StorageReadFailure.Offline ? Strings!["Offline"]
            : Strings!["RefreshFailed"];
    }

    // --- Refresh channel (replaces start/pushUpdate/retryLoop/ws handling) ---

    private void StartPolling()
    {
            // Cancelling the previous source stops the earlier loop at its next cancellation
            // check, so a restart leaves one active loop.
            _poll?.Cancel();
            _pollBaselined = false;  // the first poll is the baseline sync: no alerts
            // Linking to _life means disposing the controller also stops the loop. The local cts
            // copy keeps this loop bound to its own source even after a later StartPolling
            // replaces _poll.
            var cts = _poll = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            Launch(async _ =>
            {
                var ct = cts.Token;
                var errors = 0;  // consecutive failed polls -> exponential backoff
                // Idle time is measured from loop start until the first poll that reports a
                // change, then from each later change.
                var lastChangeAt = NowMs;
                while (_wantActive && !ct.IsCancellationRequested)
                {
                    // The delay is recomputed every pass from the time since the last observed
                    // change, the consecutive error count and whether open work is listed;
                    // LivePolling decides how these map to milliseconds.
                    var delay = LivePolling.NextDelayMs(NowMs - lastChangeAt, errors, LivePolling.HasOpenWork(Orders.Orders));
                    Task wake;
                    lock (_lock) { wake = _foregroundWake.Task; }
                    // A foreground wake cuts the wait short
                    await System.Threading.Tasks.Task.WhenAny(_delay(delay, ct), wake);
                    // WhenAny does not throw when the delay is cancelled, so cancellation is
                    // checked explicitly; the resulting exception ends the launched loop.
                    ct.ThrowIfCancellationRequested();
                    // While not in the foreground the loop parks here instead of polling. Each
                    // wake re-reads the flag and the current wake task, so a wake that fires while
                    // still backgrounded just loops again.
                    while (true)
                    {
                        bool foreground;
                        lock (_lock) { foreground = _foreground; wake = _foregroundWake.Task; }
                        if (foreground)
                        {
                            break;
                        }
                        // Task.Delay(-1, ct) only completes on cancellation, which makes the wait
                        // on the wake task cancellable.
                        await System.Threading.Tasks.Task.WhenAny(wake, System.Threading.Tasks.Task.Delay(-1, ct));
                        ct.ThrowIfCancellationRequested();
                    }
                    // _wantActive may have been cleared during either wait, so it is re-checked
                    // before spending a fetch.
                    if (!_wantActive) { break; }
                    var changed = await PollOnceAsync(ct);
                    // A null result is a failed poll. For example, three failures in a row raise
                    // errors to 1, 2, 3, and the next success drops it back to 0.
                    if (changed is null) { errors++; continue; }
                    errors = 0;
                    // Only a real list change resets the idle clock; an unchanged successful poll
                    // lets idle time keep growing.
                    if (changed == true) { lastChangeAt = NowMs; }
                }
            });
        }

    /// <summary>
    /// Performs one refresh. It returns null when the summary fetch fails, true when the visible
    /// list differs from the one held before the call, and false otherwise. _wsMutex is held for
    /// the whole call, including the detail refetch, and is released in the finally block even on
    /// cancellation.
    /// </summary>
    internal async Task<bool?> PollOnceAsync(CancellationToken ct = default)
    {
            await _wsMutex.WaitAsync(ct);
            try
            {
                // The snapshot is taken before the fetch, so the diff compares against what was
                // shown when this poll began.
                var previousOrders = Orders.Orders;
                IReadOnlyList<OrderSummary> orders;
                // The filter rethrows only when this poll's own token was cancelled. An
                // OperationCanceledException from any other source is logged and counted as a
                // failed poll.
                try { orders = await _orders.FetchOrdersAsync(ct); }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    _log.Warn("orders", "poll: fetchOrders failed", ex);
                    return null;
                }
                // Present splits the fetched summaries, using the known locations, into the list
                // to show and the ones awaiting acceptance.
                var (visible, awaiting) = Present(orders, Orders.Locations);
                // The baseline flag flips only after a successful fetch, so a failed first fetch
                // leaves the next successful poll as the baseline.
                var firstSync = !_pollBaselined;   // first poll = session baseline; no alerts
                _pollBaselined = true;
                // Only ids are compared here, so a known order whose contents changed never counts
                // as new.
                var previousById = previousOrders.Select(o => o.OrderId).ToHashSet();

                foreach (var o in visible)
                {
                    // Orders awaiting this user's acceptance raise no new-order alert here.
                    var newOrder = !firstSync
                                   && !previousById.Contains(o.OrderId)
                                   && !AwaitsMyAcceptance(o, Orders.Locations);
                    // The deduper is called before the baseline check, so it also records baseline
                    // waiter-call state even though its answer is ignored then.
                    var newWaiterCall = _deduper.ShouldAnnounce(o.OrderId, o.WaiterCallActive, null);
                    if (firstSync)
                    {
                        // Still drive item-ready detection silently during baseline so the
                        // next poll's diff has the right "previous" snapshot. The transition
                        // ITSELF is swallowed too — it's snapshot staleness, not a real ready.
                        lock (_lock)
                        {
                            // Lines use the same "id#index" key as the alert loop below, so the
                            // baseline seeds exactly the entries that later polls diff against.
                            for (var i = 0; i < o.ItemIds.Count; i++)
                            {
                                var s = o.ItemIds[i].S;
                                // Lines without a status are skipped, so they neither seed a
                                // previous value nor alert.
                                if (s is null) { continue; }
                                OrdersStateLogic.DetectReadyTransition(_lastItemStatus, o.OrderId,
                                    $"{o.ItemIds[i].Id}#{i}", s);
                            }
                        }
                        // The baseline pass ends here for this order: no sound, no order alert and
                        // no item events.
                        continue;
                    }
                    // The sound fires once per order even when it is both new and calling a
                    // waiter. OrderAlertRaised then fires once for each kind.
                    if (newOrder || newWaiterCall) { Alert?.Invoke(); }
                    if (newOrder) { OrderAlertRaised?.Invoke(new OrderAlert(OrderAlert.AlertKind.NewOrder, o.OrderId, o.OrderNumber, o.QrCode, o.QrCodeName, o.WaiterSub)); }
                    // The reason comes from the current WaiterCalls map and may still be null
                    // until a backfill fills it in.
                    if (newWaiterCall) { OrderAlertRaised?.Invoke(new OrderAlert(OrderAlert.AlertKind.WaiterCall, o.OrderId, o.OrderNumber, o.QrCode, o.QrCodeName, o.WaiterSub, Orders.WaiterCalls.GetValueOrDefault(o.OrderId)?.Reason)); }
                    // Per-item status-change alerts
                    for (var i = 0; i < o.ItemIds.Count; i++)
                    {
                        var r = o.ItemIds[i];
                        var status = r.S;
                        if (status is null) { continue; }
                        // The index keeps repeated items apart. Item X at positions 0 and 2 gives
                        // the keys "X#0" and "X#2".
                        var lineId = $"{r.Id}#{i}";
                        ReadyTransition? change;
                        // DetectReadyTransition reads and updates _lastItemStatus, which is shared
                        // state, so the call runs under _lock.
                        lock (_lock) { change = OrdersStateLogic.DetectReadyTransition(_lastItemStatus, o.OrderId, lineId, status); }
                        if (change is not null)
                        {
                            ItemEventRaised?.Invoke(new ItemEvent(o.OrderId, o.OrderNumber, o.LocationId, o.QrCode, o.QrCodeName, lineId, r.Id, null, status, o.WaiterSub));
                        }
                    }
                }

                // changed is measured against the pre-fetch snapshot, and that value is what the
                // loop uses for idle timing.
                var changed = !SameList(visible, previousOrders);
                // The stored list keeps its old reference when the contents match. This compares
                // against u.Orders, which another writer may have replaced since the snapshot.
                SetOrders(u => u with { Orders = SameList(visible, u.Orders) ? u.Orders : visible, AwaitingAcceptance = awaiting, Loading = false, Error = null });
                // Runs after the list is stored, because reconciliation reads the updated
                // u.Orders.
                OnListSynced();
                // The open detail is refetched only when the list changed and a detail with an id
                // is showing.
                if (changed && Detail.Order is { OrderId: { } detailOrderId } detailOrder)
                {
                    try
                    {
                        // A null LocationId becomes "", and OrderFolder then returns "" unless a
                        // location has that id.
                        var fresh = await _orders.FetchOrderDetailsAsync(OrderFolder(detailOrder.LocationId ?? ""), detailOrderId, ct);
                        var overrides = OrdersStateLogic.PrunedOverrides(fresh, Detail.ItemOverrides, NowMs);
                        // Stale-drop only: the item poll for an order we
                        // already know is newer must not clobber the open detail.
                        var current = Detail.Order;
                        // Detail.Order is re-read after the await, so a detail that was closed or
                        // switched to another order is left alone. A fresh copy is dropped only
                        // when CanonIsOlder proves it older.
                        if (current?.OrderId == fresh.OrderId && !CanonIsOlder(fresh, current))
                        {
                            SetDetail(d => d with { Order = OrdersStateLogic.WithItemOverrides(fresh, overrides), ItemOverrides = overrides });
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    { /* keep the summary-derived overrides we already have */ }
                }
                return changed;
            }
            finally { _wsMutex.Release(); }
    }

    /// <summary>
    /// The comparison is order-sensitive. When == reports two entries as different, their JSON
    /// forms are compared, so separate instances with the same serialized content still count as
    /// equal. The same orders in a different sequence count as different.
    /// </summary>
    private static bool SameList(IReadOnlyList<OrderSummary> a, IReadOnlyList<OrderSummary> b)
    {
        if (a.Count != b.Count) { return false; }
        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i] && GarvoraJson.Serialize(a[i]) != GarvoraJson.Serialize(b[i])) { return false; }
        }
        return true;
    }

    /// <summary>
    /// This follows the same rules as SameList, applied to locations.
    /// </summary>
    private static bool SameLocations(IReadOnlyList<LocationInfo> a, IReadOnlyList<LocationInfo> b)
    {
        if (a.Count != b.Count) { return false; }
        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i] && GarvoraJson.Serialize(a[i]) != GarvoraJson.Serialize(b[i])) { return false; }
        }
        return true;
    }

    /// <summary>
    /// Returns true only when the ids match ignoring case, both revisions are present and the
    /// incoming one is lower. For example, incoming 4 against current 5 gives true, while equal
    /// revisions, a missing revision or different ids all give false.
    /// </summary>
    public static bool CanonIsOlder(OrderFile incoming, OrderFile current)
    {
        if (current is null) { return false; }
        if (!string.Equals(incoming.OrderId ?? "", current.OrderId ?? "", StringComparison.OrdinalIgnoreCase)) { return false; }
        if (incoming.OrderRevision is { } a && current.OrderRevision is { } b) { return a < b; }
        return false;
    }

    private void OnListSynced()
    {
            // Sync time is stamped, then waiter calls are reconciled against the list just stored.
            SetOrders(u => u with { SyncedAtMs = NowMs, WaiterCalls = WaiterCalls.Reconcile(u.WaiterCalls, u.Orders) });
            var activeCallIds = Orders.Orders.Where(o => o.WaiterCallActive).Select(o => o.OrderId).ToHashSet();
            // Orders whose call is no longer active lose their attempted mark, so a later call on
            // the same order can have its reason backfilled again.
            lock (_lock) { _reasonBackfillAttempted.IntersectWith(activeCallIds); }
            BackfillWaiterCallReasons();
    }

    private void SetWaiterCall(string orderId, bool active, WaiterCallInfo? info)
    {
            SetOrders(u =>
            {
                var calls = u.WaiterCalls;
                // An existing key is matched ignoring case and its stored casing is reused, so one
                // order never holds two entries. A new dictionary replaces the old one instead of
                // mutating it.
                var key = calls.Keys.FirstOrDefault(k => string.Equals(k, orderId, StringComparison.OrdinalIgnoreCase)) ?? orderId;
                var next = new Dictionary<string, WaiterCallInfo>(calls);
                if (active)
                {
                    calls.TryGetValue(key, out var existing);
                    // Calls count as the same when either timestamp is missing or both are equal.
                    // For example, existing reason "r" at ts 10 with an incoming null reason at ts
                    // 10 keeps "r", while an incoming ts 12 gives a null reason and ts 12.
                    var sameCall = existing is not null && (info!.Timestamp is null || existing.Timestamp is null || existing.Timestamp == info.Timestamp);
                    next[key] = new WaiterCallInfo(info!.Reason ?? (sameCall ? existing!.Reason : null), info.Timestamp ?? existing?.Timestamp);
                }
                else
                {
                    // Dismissed: reset so a later genuine re-press re-fetches its reason.
                    lock (_lock) { _reasonBackfillAttempted.Remove(key); }
                    next.Remove(key);
                }
                return u with { WaiterCalls = next };
            });
        }

    /// <summary>
    /// Picks orders whose waiter-call reason is unknown and fetches their details in the
    /// background.
    /// </summary>
    private void BackfillWaiterCallReasons()
    {
        IReadOnlyList<OrderSummary> todo;
        lock (_lock)
        {
            todo = WaiterCalls.ToBackfill(_ui.Orders, _ui.WaiterCalls, _reasonBackfillAttempted, 5);
            // Orders are marked attempted under the same lock that selected them, so a concurrent
            // call cannot pick them a second time.
            foreach (var o in todo) { _reasonBackfillAttempted.Add(o.OrderId); }
        }
        if (todo.Count == 0) { return; }
        Launch(async ct =>
        {
            foreach (var o in todo)
            {
                OrderFile full;
                // A failed fetch leaves the order marked, so it is not retried until the call ends
                // or is dismissed.
                try { full = await _orders.FetchOrderDetailsAsync(OrderFolder(o.LocationId), o.OrderId, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException) { continue; }  // attempted-once: never retry
                var c = full.WaiterCall;
                // Re-validate: the summary may have turned stale while the fetch was in flight
                if (c is not null && c.Active && Orders.Orders.Any(x => x.OrderId == o.OrderId && x.WaiterCallActive))
                {
                    // This goes through SetWaiterCall, which keeps the existing timestamp when the
                    // fetched one is null.
                    SetWaiterCall(o.OrderId, true, new WaiterCallInfo(c.Reason, c.Timestamp));
                }
            }
        });
    }

    private string? ShownItemName(OrderItem? item)
        => item is null ? null : Orders.MenuNames.ShownItemName(item.ItemId, item.ItemName);

    private void LoadMenuNames()
    {
            // The load is skipped only when names were already loaded for the current locale.
            if (_menuNamesLoaded && _menuNamesLocale == _locale) { return; }  // a locale change re-fetches (fresh or peeked)
            // The flags are set before launching, so a repeat call for the same locale starts no
            // second load.
            _menuNamesLoaded = true;
            var lang = _locale;
            _menuNamesLocale = lang;
            Launch(async ct =>
            {
                var cached = await _menuNames.PeekAsync(lang!, ct);  // warm open: names before any RTT
                // _locale is re-checked after the await, because SetLocale may have switched
                // language meanwhile.
                if (cached is not null && _locale == lang)
                {
                    SetOrders(u => u with { MenuNames = cached });
                }
                var fresh = await _menuNames.FetchAsync(lang!, ct);
                // A fresh read that arrives after a locale switch is discarded, so it never
                // overwrites the new language's names.
                if (_locale != lang) { return; }
                // Publish only a non-empty fresh read over a populated cache: a transient
                // empty/failed fetch must not wipe option names the peek (or an earlier
                // fresh read) already published. Deliberately NOT the
                // _menuNamesLoaded flag — that would block the refresh on any RTT blip.
                if (fresh.Items.Count > 0 || fresh.Options.Count > 0 || Orders.MenuNames.Items.Count == 0)
                {
                    SetOrders(u => u with { MenuNames = fresh });
                }
            });
        }

    // A language switch while the tab is open re-fetches the locale-scoped names caches
    // instead of leaving the opening language's maps shown.
    public void SetLocale(string locale)
    {
        // Blank or unchanged locales are ignored.
        if (string.IsNullOrWhiteSpace(locale) || locale == _locale) { return; }
        _locale = locale;
        // If names were never loaded, the first LoadMenuNames call picks up the new _locale on its
        // own.
        if (_menuNamesLoaded) { LoadMenuNames(); }
    }

    private void OverrideStatus(string orderId, string status)
    {
            // The override is stored with an expiry of NowMs plus StatusOverrideTtlMs under _lock.
            // The list and any matching open detail (ignoring case) show the new status at once.
            lock (_lock) { _statusOverrides[orderId] = (status, NowMs + StatusOverrideTtlMs); }
            SetOrders(u => WithStatus(u, orderId, status));
            if (Detail.Order is { } o && string.Equals(o.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
            {
                SetDetail(d => d with { Order = d.Order with { Status = status } });
            }
        }

    /// <summary>
    /// Returns the matching location's S3Prefix when one exists; otherwise the location id itself
    /// is used as the folder.
    /// </summary>
    public string OrderFolder(string locationId)
    {
        var loc = Orders.Locations.FirstOrDefault(l => l.Id == locationId);
        return loc?.S3Prefix ?? locationId;
    }

    /// <summary>
    /// Holds the order most recently requested by OpenOrder, so late results for an earlier request
    /// can be dropped.
    /// </summary>
    private string? _openingOrderId;

    public void OpenOrder(OrderSummary order)
    {
        _openingOrderId = order.OrderId;
        // The detail resets to a loading state, which clears the previous order, its flash and its
        // phone history.
        SetDetail(_ => new DetailUi { Loading = true });
        Launch(async ct =>
        {
            try
            {
                var locationId = order.LocationId ?? "";
                var folder = OrderFolder(locationId);
                var full = await _orders.FetchOrderDetailsAsync(folder, order.OrderId, ct);
                // Results are dropped when the detail was closed (no longer Loading) or another
                // order was opened during the fetch.
                if (!Detail.Loading || _openingOrderId != order.OrderId) { return; }
                var overrides = new Dictionary<string, ItemOverride>();
                SetDetail(d => d with { Loading = false, Order = full, ItemOverrides = overrides, Flash = null });
                // Phone history loads only after the detail is set, since its own guard checks
                // Detail.Order.
                LoadPhoneHistory(full);
            }
            catch
            {
                if (Detail.Loading && _openingOrderId == order.OrderId)
                {
                    // The update re-checks Loading. Error text is set only when the order is
                    // absent from the list and the list is still loading; otherwise the detail
                    // becomes an empty DetailUi.
                    SetDetail(d => d.Loading ? new DetailUi { Error = (Orders.Orders.Any(o => o.OrderId == order.OrderId) || !Orders.Loading) ? null : Strings!["DetailLoadFailed"] } : d);
                }
            }
        });
    }

    private void LoadPhoneHistory(OrderFile order)
    {
        // Both a customer phone and a location are required; without either, no history is
        // fetched.
        if (order.Customer?.Phone is not { } phone || order.LocationId is not { } loc) { return; }
        Launch(async ct =>
        {
            var history = await _orders.FetchPhoneOrdersAsync(loc, phone, ct);
            // History is applied only if the same order is still open.
            if (Detail.Order is { } current && current.OrderId == order.OrderId)
            {
                SetDetail(d => d with { PhoneHistory = history });
            }
        });
    }

    public void CloseDetail()
    {
        // Closing resets every detail field, including flash and phone history.
        SetDetail(_ => new DetailUi());
    }

    public void ClearFlash()
    {
        SetDetail(d => d with { Flash = null });
    }

    public void ShowFlash(string text)
    {
        SetDetail(d => d with { Flash = text });
    }

    // Success stays optimistic (delivered/pending); failures add a reason,
    // and pending deliveries say so.
    public string HandleResult(SignalResult r, string successFlash)
    {
        // For example, a success with DeliveryStatus "pending" returns the success text followed
        // by the pending text in parentheses; a failure returns the failure text plus a reason
        // when one exists.
        if (r.Success && r.DeliveryStatus == "success") { return successFlash; }
        if (!r.Success)
        {
            var reason = FailureReason(r.Error);
            return string.IsNullOrEmpty(reason) ? Strings!["FlashActionFailed"] : $"{Strings!["FlashActionFailed"]}: {reason}";
        }
        return $"{successFlash} ({Strings!["FlashPending"]})";
    }

    // NotifyResult sentinels and transport reasons → friendly text (keys mirror Vue orders.json)
    private string FailureReason(string? error)
    {
        // Network and Session failures map to text; other named failures give "" and therefore the
        // plain failure flash. Unrecognised strings are shown as they are.
        if (UserFailures.TryParseName(error, out var failure))
        {
            return failure switch { UserFailure.Network => Strings!["Offline"], UserFailure.Session => Strings!["AuthFailed"], _ => "" };
        }
        return error ?? "";
    }

    public Task SendToKitchenAsync(OrderSummary o) => RunOrderActionAsync(o, "in_progress", false, () => SendToKitchenActionAsync(o));

    public Task MarkCompletedAsync(OrderSummary o) => RunOrderActionAsync(o, "completed", false, () => MarkCompletedActionAsync(o));

    public Task MarkPaidAsync(OrderSummary o) => RunOrderActionAsync(o, "paid", true, () => MarkPaidActionAsync(o));

    public Task CancelOrderAsync(OrderSummary o, string? reason = null, CancelledBy? cancelledBy = null) =>
            CancelOrderAsync(o, reason, cancelledBy, expectStatus: null);

    // expectStatus carries the capture-time workflow state from the accept probe's ack
    // — NOT re-read from the current list, which may have advanced.
    private Task CancelOrderAsync(OrderSummary o, string? reason, CancelledBy? cancelledBy, string? expectStatus)
    {
        // With no explicit canceller, the acting staff member is recorded.
        var by = cancelledBy ?? ActingStaff;
        return RunOrderActionAsync(o, "cancelled", false, () =>
            CancelOrderActionAsync(o, reason, by, expectStatus ?? OrderQueries.ItemWorkflowStatus(Orders.Orders, o.OrderId)));
    }

    public Task RejectOrderAsync(OrderSummary o, string? reason = null)
    {
        // Slice-3 distinct-outcome: policy on stamps own subject; off degrades to
        // the existing attribute-only cancel-reject.
        var policy = AcceptancePolicy;
        // Without an acceptance policy, a reject is a plain cancel.
        if (policy is null) { return CancelOrderAsync(o, reason); }
        var mine = policy.AcceptedBy;
        // ActingStaff is preferred, falling back to the policy's AcceptedBy identity, and App is
        // always taken from the policy.
        var by = (ActingStaff ?? new CancelledBy(mine.Sub, mine.Name, null)) with { App = mine.App };
        NoteAcceptAttempt(o.OrderId);
        return CancelOrderAsync(o, reason, by, OrderAcceptanceInputs.ExpectStatusFor(o));
    }

    public async Task AcceptOrderAsync(OrderSummary o)
    {
        // Slice 3: open detail + every line (the reviewed envelope), stamping own subject
        OrderFile? open = Detail.Order is { OrderId: var id } && id == o.OrderId ? Detail.Order : null;
        if (open is not null)
        {
            // Exactly the envelope's lines.
            var lineIds = OrderAcceptance.LineIdsToAccept(open.Items).ToHashSet();
            // Accepted lines are applied to the open detail before sending, so the view updates at
            // once.
            ApplyAcceptedLines(open, lineIds);
        }
        var sent = await RunOrderActionAsync(o, "in_progress", false, () => AcceptOrderActionAsync(o, open));
        // A refused or unsent accept puts the open detail's status and lines back.
        if (!sent && open is not null)
            SetDetail(d => d.Order is { } cur && cur.OrderId == open.OrderId ? d with { Order = cur with { Status = open.Status, Items = open.Items } } : d);
    }

    /// <summary>Whole-order dismissal of a pending waiter call — verified
    /// write-then-read-back through the shared atomic primitive.</summary>
    public async Task DismissWaiterAsync(OrderSummary o)
    {
        // Repeated taps on an already acknowledged call do nothing.
        if (Orders.AcknowledgedWaiterCalls.Contains(o.OrderId)) { return; }
        SetOrders(u => WithWaiterAcknowledged(u, o.OrderId));
        // Without writer trust the acknowledgement is undone and the no-access note carries a
        // retry of this same dismissal.
        if (!await EnsureWriterTrustAsync()) { SetOrders(u => WithoutWaiterAcknowledged(u, o.OrderId)); NoteNoStaffAccess(o, () => _ = DismissWaiterAsync(o)); return; }
        var callInfo = Orders.WaiterCalls.GetValueOrDefault(o.OrderId);
        // The timestamp before dismissal comes from the waiter-call map, or else from the open
        // detail, and is passed to the confirm target.
        var beforeTs = callInfo?.Timestamp ?? (Detail.Order is { } d && string.Equals(d.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase) ? d.WaiterCall?.Timestamp : null);
        var result = await Actions.DismissWaiterCallAsync(OrderFolder(o.LocationId), o.OrderId);
        if (result.Success)
        {
            // Confirmation clears the call from the map and the open detail; the rollback removes
            // the acknowledgement.
            ConfirmByCanon(o, new ConfirmTarget.WaiterCallDismiss(o.OrderId, beforeTs),
                retry: () => _ = DismissWaiterAsync(o),
                rollback: _ => SetOrders(u => WithoutWaiterAcknowledged(u, o.OrderId)),
                onOutcome: outcome =>
                {
                    if (outcome != CanonOutcome.Confirmed) { return; }
                    SetWaiterCall(o.OrderId, false, null);
                    SetDetail(d => d.Order is { } f && f.OrderId == o.OrderId ? d with { Order = f with { WaiterCall = null } } : d);
                });
            // The list is also refetched right away. This path skips PollOnceAsync, so it raises
            // no alerts and does not take _wsMutex.
            Launch(async ct =>
            {
                var fresh = await _orders.FetchOrdersAsync(ct);
                var (visible, _) = Present(fresh, Orders.Locations);
                SetOrders(u => WithoutWaiterAcknowledged(u, o.OrderId) with { Orders = visible, SyncedAtMs = NowMs });
                if (Detail.Order?.OrderId == o.OrderId)
                {
                    SetDetail(d => d with { Order = d.Order! with { WaiterCall = null } });
                }
            });
            return;
        }
        // On failure the acknowledgement is undone. The notice key "dismiss:" plus the order id
        // carries a retry of the dismissal.
        SetOrders(u => WithoutWaiterAcknowledged(u, o.OrderId));
        var msg = HandleResult(result, "");
        SetDetail(d => d with { Flash = msg });
        AddNotice(new UnconfirmedNotice("dismiss:" + o.OrderId, o.OrderId, o.OrderNumber, msg, () => _ = DismissWaiterAsync(o)));
    }

    // Immutable set ops: only the changing line re-renders
    private static IReadOnlySet<string> Plus(IReadOnlySet<string> s, string v) { var n = new HashSet<string>(s); n.Add(v); return n; }
    /// <summary>
    /// Both helpers copy the set and return the copy; the input set is never mutated.
    /// </summary>
    private static IReadOnlySet<string> Minus(IReadOnlySet<string> s, string v) { var n = new HashSet<string>(s); n.Remove(v); return n; }
}

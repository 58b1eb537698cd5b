using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Aws;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Confirm;
using Garvora.Orders.Logic;
using Garvora.Orders.Signals;

namespace Garvora.Orders.State;

// One order's detail: the per-line and order-level writes (prep-ahead, course
// fire times, kitchen repeats, table schedules), the detail actions (take,
// status flips, close), the writer-trust checks and the notice list.
public sealed partial class OrdersMonitorController
{
    public async Task PrepAheadAsync(OrderSummary o, IReadOnlyList<string> lineIds)
    {
        var open = Detail.Order is { } d && string.Equals(d.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase)
            ? d
            : null;
        if (open is null) return;            // closed since the flip was asked — nothing to write
        var payload = CourseHold.PrepAheadPayload(open.Items, lineIds);
        if (payload is null) return;         // the prep already travelled with the fire
        // Only requested lines that are currently held are touched; duplicate ids in the request
        // collapse.
        var want = lineIds.ToHashSet();
        var ids = open.Items.Where(i => want.Contains(i.LineId) && Coursing.IsHeldLine(i))
            .Select(i => i.LineId).Distinct().ToList();
        var wanted = ids.ToHashSet();     // one item can occur twice (assignments moved into another line)
        // The first occurrence of each line id is what a failure restores.
        var previous = open.Items.Where(i => wanted.Contains(i.LineId))
            .GroupBy(i => i.LineId).ToDictionary(g => g.Key, g => g.First());
        // The override expires at NowMs plus ItemOverrideTtlMs, after which snapshots win again.
        var held = new ItemHeldOverride(false, NowMs + ItemOverrideTtlMs);
        SetDetail(d => d with
        {
            Order = open with { Items = open.Items
                .Select(i => wanted.Contains(i.LineId)
                    ? i with { Held = false, PrepAhead = true }
                    : i).ToList() },
            ItemOverrides = ids.Aggregate(d.ItemOverrides, (acc, id) => With(acc, id, held)),
            PendingItemActions = new HashSet<string>(d.PendingItemActions.Concat(ids)),
        });
        SignalResult res;
        if (await EnsureWriterTrustAsync())
        {
            res = await Actions.PrepAheadAsync(OrderFolder(o.LocationId), o.OrderId, payload);
        }
        else
        {
            // The retry reuses the filtered held ids, not the original request.
            NoteNoStaffAccess(o, () => _ = PrepAheadAsync(o, ids));
            res = new SignalResult(false, "failed", null, Strings["StaffAccessWarning"], null);
        }
        var flash = HandleResult(res, Strings["PrepAheadSent"]);
        if (res.Success)
        {
            SetDetail(d => d with { PendingItemActions = new HashSet<string>(d.PendingItemActions.Except(ids)), Flash = flash });
        }
        else
        {
            RevertItems(ids, previous, flash);
            // The lines get their hold back too, so a retry finds them held again.
            SetDetail(d => d.Order is { } cur && string.Equals(cur.OrderId, open.OrderId, StringComparison.OrdinalIgnoreCase)
                ? d with { Order = cur with { Items = cur.Items.Select(i => previous.TryGetValue(i.LineId, out var p) ? i with { Held = p.Held, PrepAhead = p.PrepAhead } : i).ToList() } }
                : d);
        }
    }

    private async Task RunOrderPatchAsync(OrderSummary o, string successFlash,
        Func<OrderFile, OrderFile> optimistic, Action? retry, Func<Task<SignalResult>> call)
    {
        var open = Detail.Order is { } d && string.Equals(d.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase)
            ? d
            : null;
        // When the detail shows another order, only the pending flag is set.
        SetDetail(d => d with { PendingOrderAction = true, Order = open is null ? d.Order : optimistic(open) });
        SignalResult res;
        if (await EnsureWriterTrustAsync())
        {
            res = await call();
        }
        else
        {
            NoteNoStaffAccess(o, retry);
            res = new SignalResult(false, "failed", null, Strings["StaffAccessWarning"], null);
        }
        var flash = HandleResult(res, successFlash);
        // Pending clears whatever the result; the flash carries the outcome.
        SetDetail(d => d with
        {
            PendingOrderAction = false,
            Flash = flash,
        });
    }

    public Task SetCourseFireAtAsync(OrderSummary o, int course, long? atMs)
    {
        // Course numbers below 1 are clamped, so 0 or -2 become course 1; the retry passes the raw
        // value and clamps again.
        var c = Math.Max(1, course);
        var iso = atMs is { } a ? Coursing.ScheduleIso(a) : null;
        var flash = atMs is { } t
            ? Strings["FlashFireAtSaved"].Replace("{n}", c.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{time}", Coursing.ScheduleClock(t, NowMs))
            : Strings["FlashScheduleCleared"];
        return RunOrderPatchAsync(o, flash,
            order =>
            {
                // Cloned so the optimistic edit never mutates the node held by the current state;
                // a non-object value is replaced by an empty object.
                var merged = order.KitchenFireAt is JsonObject ex
                    ? (JsonObject)ex.DeepClone()
                    : new JsonObject();
                // An empty string marks the course as cleared.
                merged[c.ToString(System.Globalization.CultureInfo.InvariantCulture)] = iso ?? "";
                return order with { KitchenFireAt = merged };
            },
            retry: () => _ = SetCourseFireAtAsync(o, course, atMs),
            call: () => Actions.SetCourseFireAtAsync(OrderFolder(o.LocationId), o.OrderId, c, iso));
    }

    public Task RepeatToKitchenAsync(OrderSummary o, string by)
    {
        // Each tap is a fresh repeat: the body holds the WHOLE current state,
        // never a flag edit — a body that only toggles `held` can never be
        // undone, so one stray second tap would silently withdraw it.
        var open = Detail.Order is { } d && string.Equals(d.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase) ? d : null;
        // The same next body is painted and sent; a retry builds a fresh one from whatever reprint
        // is current then.
        var next = Coursing.NextKitchenReprint(Coursing.KitchenReprintOf(open?.KitchenReprint), by, NowMs);
        return RunOrderPatchAsync(o, Strings["FlashKitchenReprint"],
            order => order with { KitchenReprint = Coursing.KitchenReprintBody(next) },
            retry: () => _ = RepeatToKitchenAsync(o, by),
            call: () => Actions.RepeatToKitchenAsync(OrderFolder(o.LocationId), o.OrderId, next));
    }

    public Task SetTableScheduleAsync(OrderSummary o, long? atMs)
    {
        var iso = atMs is { } a ? Coursing.ScheduleIso(a) : null;
        var flash = atMs is { } t
            ? Strings["FlashTableScheduled"].Replace("{time}", Coursing.ScheduleClock(t, NowMs))
            : Strings["FlashScheduleCleared"];
        return RunOrderPatchAsync(o, flash,
            // DineIn may be null until the file first loads.
            order => order with { DineIn = (order.DineIn ?? new OrderPickup()) with { ScheduledFor = iso ?? "" } },
            retry: () => _ = SetTableScheduleAsync(o, atMs),
            call: () => Actions.SetTableScheduleAsync(OrderFolder(o.LocationId), o.OrderId, iso));
    }

    public async Task TakeOrderAsync(OrderSummary o, string sub, string name)
    {
        var waiter = new OrderWaiter { Sub = sub, Name = name, Source = "orders" };
        var before = Orders.Orders.FirstOrDefault(x => x.OrderId == o.OrderId);
        var beforeDetail = Detail.Order is { } od && od.OrderId == o.OrderId ? od.Waiter : null;
        // The override outlives this call until its TTL so snapshots arriving meanwhile don't undo
        // the take.
        lock (_lock) _waiterOverrides[o.OrderId] = (waiter, NowMs + StatusOverrideTtlMs);
        SetOrders(u => WithWaiter(u, o.OrderId, waiter));
        var open = Detail.Order;             // closed since the tap — the waiter override still lands
        if (open is not null && open.OrderId == o.OrderId)
            SetDetail(d => d with { Order = open with { Waiter = waiter } });
        // No new status, so no canon read-back and no close follow the take.
        var sent = await RunOrderActionAsync(o, null, false,
            async () =>
            {
                var res = await Actions.TakeOrderAsync(OrderFolder(o.LocationId), o.OrderId, sub, name);
                return (res, $"{o.OrderNumber} · {name}");
            });
        // A refused or unsent take drops its override and shows the earlier waiter again, unless a
        // later take replaced it.
        if (sent) return;
        lock (_lock)
        {
            if (!_waiterOverrides.TryGetValue(o.OrderId, out var pinned) || !ReferenceEquals(pinned.Waiter, waiter)) return;
            _waiterOverrides.Remove(o.OrderId);
        }
        if (before is not null) SetOrders(u => u with { Orders = [.. u.Orders.Select(x => x.OrderId == o.OrderId ? x with { WaiterSub = before.WaiterSub, WaiterName = before.WaiterName } : x)] });
        if (open is not null && open.OrderId == o.OrderId)
            SetDetail(d => d.Order is { } f && f.OrderId == o.OrderId ? d with { Order = f with { Waiter = beforeDetail } } : d);
    }

    /// <summary>True once the write was sent and succeeded.</summary>
    public async Task<bool> RunOrderActionAsync(OrderSummary o, string? newStatus, bool closeOnSuccess,
        Func<Task<(SignalResult Res, string Message)>> block,
        Action<CanonOutcome>? onCanon = null, Action<string>? onNotSent = null)
    {
        SetDetail(d => d with { PendingOrderAction = true });
        if (!await EnsureWriterTrustAsync())
        {
            // No write left, so the pending flag is cleared before noting the refusal.
            SetDetail(d => d with { PendingOrderAction = false });
            NoteNoStaffAccess(o, retry: () => _ = RunOrderActionAsync(o, newStatus, closeOnSuccess, block, onCanon, onNotSent));
            onNotSent?.Invoke(Strings["NoStaffAccess"]);
            return false;
        }
        // `before` is snapshotted before the (await) write lands — the user may
        // flip again meanwhile, and the canon revert must roll back what was
        // there when THIS write fired, not what a later flip set.
        var before = (Detail.Order is { } dd && string.Equals(dd.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase) ? dd.Status : null)
                     ?? Orders.Orders.FirstOrDefault(x => x.OrderId == o.OrderId)?.Status
                     ?? o.Status;
        var (res, message) = await block();
        // The override is placed only on success, so a failed write leaves the row as the snapshot
        // shows it.
        if (res.Success && newStatus is not null) OverrideStatus(o.OrderId, newStatus);
        // A rejected notice is kept only when the option is on and the caller gave no onNotSent
        // handler to report it.
        var rejected = ActionConfirm.RejectedActionNotice(Options.PersistRejectedActions && onNotSent is null,
            sent: true, res,
            id: newStatus is not null ? new ConfirmTarget.OrderStatus(o.OrderId, before, newStatus).Key : o.OrderId + ":action",
            o, HandleResult(res, message),
            retry: () => _ = RunOrderActionAsync(o, newStatus, closeOnSuccess, block, onCanon, onNotSent));
        if (rejected is not null) AddNotice(rejected);
        // When a notice was raised its message is not also flashed; close is requested only on
        // success.
        SetDetail(d => d with { PendingOrderAction = false, Flash = rejected is not null ? null : HandleResult(res, message), CloseRequested = res.Success && closeOnSuccess });
        if (res.Success && newStatus is not null)
            ConfirmByCanon(o, new ConfirmTarget.OrderStatus(o.OrderId, before, newStatus), retry: () => _ = RunOrderActionAsync(o, newStatus, closeOnSuccess, block, onCanon, onNotSent),
                rollback: fresh => RevertOrderStatus(o.OrderId, fresh?.Status ?? before), onOutcome: onCanon);
        return res.Success;
    }

    // True when staff access may be attempted. With the option off, or when
    // no trust check is wired, returns true so actions proceed.
    public async Task<bool> EnsureWriterTrustAsync()
    {
        if (!Options.CheckWriterTrust || _writerTrust is null) return true;
        WriterTrust trust;
        // Any failure other than cancellation becomes Unknown; a cancellation propagates.
        try { trust = await _writerTrust(true, CancellationToken.None); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn("orders", "writerTrust: проверка не удалась — действие не блокируем", e);
            trust = default;
        }
        SetTrust(trust);
        return WriterTrustResolver.AllowsPrivilegedWrite(trust);
    }

    // Re-check only when stale — never on every keystroke.
    public void RecheckWriterTrust()
    {
        // With the option on, the recheck schedule is assumed to exist.
        if (!Options.CheckWriterTrust || !_trustRecheck!.ShouldRecheck(WriterTrust, NowMs)) return;
        Launch(async _ => await EnsureWriterTrustAsync());
    }

    private async Task ProbeWriterTrustAsync()
    {
        if (!Options.CheckWriterTrust || _writerTrust is null) return;
        // A failed probe leaves the stored trust unchanged.
        try { SetTrust(await _writerTrust(false, CancellationToken.None)); }
        catch (Exception e) when (e is not OperationCanceledException) { }
    }

    // An action that cannot even leave the tablet is recorded the same way a
    // refused one is: as an unconfirmed notice, with the retry that lands once
    // the trust check does — nothing held in memory, nothing silent.
    private void NoteNoStaffAccess(OrderSummary o, Action? retry)
    {
        _log.Warn("orders", $"writerTrust: нет брокерских кредов — действие по {o.OrderId} не отправлено");
        AddNotice(new UnconfirmedNotice($"trust:{o.OrderId}", o.OrderId,
            o.OrderNumber, Strings["NoStaffAccess"], retry!));
    }

    // Re-read after a write and compare against the target. A newer check for
    // the same target cancels the older one.
    // `rollback` repaints what the canon shows on a disagreement — each write
    // knows its own row shape — and receives the canon file when the write was
    // actually read back.
    private void ConfirmByCanon(OrderSummary o, ConfirmTarget target, Action retry, Action<OrderFile?> rollback, string? itemName = null, Action<CanonOutcome>? onOutcome = null, OrderItem? item = null)
    {
        if (!Options.ConfirmWithCanon) return;
        CancellationTokenSource? cts;
        lock (_lock)
        {
            // A newer check for the same key cancels the older one before replacing it, so only
            // one check per target ever runs.
            if (_confirmJobs.Remove(target.Key, out cts))
                cts.Cancel();
            // Linked to the controller lifetime token, so shutdown also cancels the check.
            cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            _confirmJobs[target.Key] = cts;
        }
        // A notice left by an earlier attempt at this target is cleared while the new check runs.
        RemoveNotice(target.Key);
        Launch(async _ =>
        {
            var ct = cts.Token;
            try
            {
                // A wrong verdict yanks a tile off the board, so one read never
                // fails on its own: every miss re-reads before conflicting, and
                // only three misses in a row escalate to a notice.
                var misses = 0;
                for (var attempt = 0; attempt < 4 && !ct.IsCancellationRequested; attempt++)
                {
                    // Waits before each read are 0, 700, 1400 and 2100 ms, so four reads span
                    // about 4.2 s; a cancel during a wait ends the loop through the catch below.
                    if (attempt > 0) await Task.Delay(700 * attempt, ct);
                    var file = await CanonCheck.ReadAsync(o.LocationId, o.OrderId);
                    var outcome = CanonCheck.Evaluate(file, target, NowMs);
                    onOutcome?.Invoke(outcome);
                    if (outcome == CanonOutcome.Confirmed)
                    {
                        ApprovePending(o, target);
                        return;
                    }
                    if (outcome == CanonOutcome.Unconfirmed) misses++;
                }
                // Only Conflict outcomes and still-applying confirmations count as misses; Unknown
                // reads do not, so three of the four reads must miss.
                if (misses >= 3 && !ct.IsCancellationRequested) ConflictFor(o, target, itemName, retry, rollback, file: null);
            }
            // An in-flight check that outlives the source (path switch, controller
            // shutdown) ends inside its own catch — no orphan canon read writing
            // nobody's state, and no false unknown reported to a dead caller.
            catch (OperationCanceledException) { }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                onOutcome?.Invoke(CanonOutcome.Unknown);
                _log.Warn("orders", $"canon: проверка не удалась — {o.OrderId} {target.Key}", e);
            }
        });
    }

    // Applies the status to the row and moves it between the delivered list
    // and awaiting-acceptance when the new status hides or shows it there.
    private OrdersUi WithStatus(OrdersUi u, string orderId, string status)
    {
        var orders = new List<OrderSummary>();
        orders.AddRange(u.Orders.Select(o => o.OrderId == orderId ? o with { Status = status } : o));
        var all = orders;
        var awaiting = u.AwaitingAcceptance.FirstOrDefault(o => o.OrderId == orderId);
        if (awaiting != null)
        {
            var moved = awaiting with { Status = status };
            // A row the new status still hides stays where it is and the state is returned
            // unchanged.
            if (IsHiddenAwaitingAcceptance(moved, u.Locations))
                return u;
            // The accepted row joins the end of the orders list.
            return u with { Orders = [.. all, moved], AwaitingAcceptance = [.. u.AwaitingAcceptance.Where(o => o.OrderId != orderId)] };
        }

        var delivered = all.FirstOrDefault(o => o.OrderId == orderId);
        // A listed row that the new status hides moves to the end of awaiting-acceptance.
        if (delivered is not null && IsHiddenAwaitingAcceptance(delivered, u.Locations))
            return u with { Orders = [.. all.Where(o => o.OrderId != orderId)], AwaitingAcceptance = [.. u.AwaitingAcceptance, delivered] };
        return u with { Orders = all };
    }

    // Restores the row and clears the override so the next snapshot wins again.
    private void RevertOrderStatus(string orderId, string? status)
    {
        // A rejected write is no promise: drop its override entirely.
        lock (_lock) _statusOverrides.Remove(orderId);
        // The override is dropped even when there is no status to restore.
        if (status is null) return;          // nothing applied — the row never left
        SetOrders(u => WithStatus(u, orderId, status));
        if (Detail.Order is { } d && string.Equals(d.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
            SetDetail(det => det with { Order = det.Order with { Status = status } });
    }

    private void AddNotice(UnconfirmedNotice n) =>
        SetNotices(l => [.. l.Where(x => x.Id != n.Id), n]);

    private void RemoveNotice(string id)
    {
        // Skips the state update when no notice has this id.
        if (Notices.Any(x => x.Id == id))
            SetNotices(l => [.. l.Where(x => x.Id != id)]);
    }

    public void DismissNotice(string id) => RemoveNotice(id);

    public void RetryNotice(string id)
    {
        if (Notices.FirstOrDefault(x => x.Id == id) is not { } n) return;
        // Removed before the retry runs, so a retry that is refused again adds a fresh notice
        // under the same id.
        RemoveNotice(id);
        n.Retry?.Invoke();
    }

    private void RevertItems(IReadOnlyList<string> ids, IReadOnlyDictionary<string, OrderItem> previous, string flash)
    {
        // Each line goes back to its earlier workflow status, or loses its override if it had
        // none.
        SetDetail(d => d with
        {
            PendingItemActions = d.PendingItemActions.Except(ids).ToHashSet(),
            Flash = flash,
            ItemOverrides = ids.Aggregate(d.ItemOverrides,
                (acc, id) => previous.TryGetValue(id, out var prev) && prev.WorkflowStatus is { } ws && !string.IsNullOrWhiteSpace(ws)
                    ? With(acc, id, new ItemStatusOverride(ws, ws is not ("new" or "rejected" or "cancelled"), ws is "served" or "paid", NowMs + ItemOverrideTtlMs))
                    : Without(acc, [id])),
        });
    }
}

/*
 * Carries out staff actions on orders: status changes, waiter-call dismissal, sending held lines
 * ahead to the kitchen, and writes of order fields such as course fire times, kitchen reprints,
 * table time and waiter. Most actions follow one pattern: change the Orders or Detail state at
 * once, check writer trust through EnsureWriterTrustAsync, send through Actions, then on failure
 * restore the captured snapshot and post a notice with a retry closure. A successful status change
 * or waiter dismissal is passed to ConfirmByCanon, which starts one cancellable background check
 * per target key. _lock guards the shared override maps and confirmation jobs, and notices are
 * replaced by Id, so repeated failures do not pile up.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Auth.Aws;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Confirm;
using Garvora.Orders.Logic;
using Garvora.Orders.Signals;

namespace Garvora.Orders.State;

public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    // ==================================================================
    // Статусы
    // ==================================================================

    public Task MarkPaidAsync(OrderSummary o) =>
        RunOrderActionAsync(o, "paid", closeOnSuccess: true, async () =>
            (await Actions.SetOrderStatusAsync(OrderFolder(o.LocationId), o.OrderId, "paid"), "Отмечен оплаченным"));

    public Task CancelOrderAsync(OrderSummary o, string? reason = null, CancelledBy? cancelledBy = null)
    {
        // The actor is fixed before the block is built, so a retry replayed from a notice sends
        // the same actor.
        var by = cancelledBy ?? ActingStaff;
        return RunOrderActionAsync(o, "cancelled", closeOnSuccess: false, async () =>
            (await Actions.CancelOrderAsync(OrderFolder(o.LocationId), o.OrderId, reason, by), Strings["OrderCancelledMessage"]));
    }

    /// <summary>
    /// Rejection is a cancel with no explicit actor, so ActingStaff is recorded.
    /// </summary>
    public Task RejectOrderAsync(OrderSummary o, string? reason = null) =>
        CancelOrderAsync(o, reason);

    public async Task AcceptOrderAsync(OrderSummary o)
    {
        // The open detail is used only when it shows this order; otherwise only the network call
        // happens.
        var open = Detail.Order is { } od && od.OrderId == o.OrderId ? od : null;
        if (open is not null)
        {
            // Lines chosen by OrderAcceptance are shown as accepted before the server answers.
            var lineIds = OrderAcceptance.LineIdsToAccept(open.Items).ToHashSet();
            SetDetail(d => d with
            {
                Order = open with
                {
                    Items = open.Items.Select(i =>
                        lineIds.Contains(i.LineId)
                            ? i with { WorkflowStatus = AcceptedStatus }
                            : i).ToList(),
                },
            });
        }
        // sent stays false both when the call fails and when the trust check stops the block from
        // running, and both cases restore the items.
        var sent = false;
        await RunOrderActionAsync(o, "in_progress", false, async () =>
        {
            var r = await Actions.SetOrderStatusAsync(OrderFolder(o.LocationId), o.OrderId, "in_progress");
            sent = r.Success;
            return (r, "Кухня получила заказ");
        });
        // The pre-accept item list is put back only if the detail still shows the same order.
        if (!sent && open is not null)
            SetDetail(d => d.Order is { } cur && cur.OrderId == open.OrderId
                ? d with { Order = cur with { Items = open.Items } }
                : d);
    }

    // ==================================================================
    // Вызов официанта
    // ==================================================================

    public async Task DismissWaiterAsync(OrderSummary o)
    {
        // A call that is already acknowledged is not dismissed twice.
        if (Orders.AcknowledgedWaiterCalls.Contains(o.OrderId)) return;
        // Acknowledging first hides the call at once; every failure branch below removes the id
        // again.
        SetOrders(u => u with { AcknowledgedWaiterCalls = Plus(u.AcknowledgedWaiterCalls, o.OrderId) });
        if (!await EnsureWriterTrustAsync())
        {
            SetOrders(u => u with { AcknowledgedWaiterCalls = Minus(u.AcknowledgedWaiterCalls, o.OrderId) });
            // The retry re-enters this method, which repeats the acknowledgment and the trust
            // check.
            NoteNoStaffAccess(o, () => _ = DismissWaiterAsync(o));
            return;
        }
        var callInfo = Orders.WaiterCalls.GetValueOrDefault(o.OrderId);
        // The call timestamp comes from the waiter-call map, or else from the open detail, and
        // goes into the confirmation target.
        var beforeTs = callInfo?.Timestamp
            ?? (Detail.Order is { } od && string.Equals(od.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase)
                ? od.WaiterCall?.Timestamp : null);
        var res = await Actions.DismissWaiterCallAsync(OrderFolder(o.LocationId), o.OrderId);
        if (res.Success)
        {
            // On retry the call is removed from the map. On rollback the acknowledgment is dropped
            // and, if the fresh file still has a call, the entry is rebuilt with the fresh
            // timestamp and the old media count and note flag.
            ConfirmByCanon(o, new ConfirmTarget.WaiterCallDismiss(o.OrderId, beforeTs),
                retry: () => SetOrders(u => u with { WaiterCalls = u.WaiterCalls.WithoutKey(o.OrderId) }),
                rollback: fresh =>
                {
                    SetOrders(u => u with { AcknowledgedWaiterCalls = Minus(u.AcknowledgedWaiterCalls, o.OrderId) });
                    if (fresh?.WaiterCall is { } call)
                        SetOrders(u => u with { WaiterCalls = u.WaiterCalls.With(o.OrderId, new WaiterCallInfo(call.Timestamp, callInfo?.MediaCount ?? 0, !string.IsNullOrWhiteSpace(callInfo?.Note))) });
                });
            // After 8 seconds the acknowledgment is removed whatever the confirmation found; the
            // delay stops if the Launch token is cancelled.
            Launch(async ct =>
            {
                await Task.Delay(8000, ct);
                SetOrders(u => u with { AcknowledgedWaiterCalls = Minus(u.AcknowledgedWaiterCalls, o.OrderId) });
            });
        }
        else
        {
            SetOrders(u => u with { AcknowledgedWaiterCalls = Minus(u.AcknowledgedWaiterCalls, o.OrderId) });
            var msg = HandleResult(res, "");
            SetDetail(x => x with { Flash = msg });
            // The notice id "dismiss:{orderId}" makes a repeated failure replace the earlier
            // notice.
            AddNotice(new UnconfirmedNotice($"dismiss:{o.OrderId}", o.OrderId, o.OrderNumber, msg,
                () => _ = DismissWaiterAsync(o)));
        }
    }

    /// <summary>
    /// Returns a new set, so the set already held in state is never changed, even when v is already
    /// present.
    /// </summary>
    private static IReadOnlySet<string> Plus(IReadOnlySet<string> s, string v) => new HashSet<string>(s) { v };
    private static IReadOnlySet<string> Minus(IReadOnlySet<string> s, string v)
    {
        var x = new HashSet<string>(s);
        x.Remove(v);
        return x;
    }

    // ==================================================================
    // Позиции
    // ==================================================================

    /// <summary>Снять удержание с позиций и отправить их на кухню с готовкой вперёд.</summary>
    public async Task PrepAheadAsync(OrderSummary o, IReadOnlyList<string> lineIds)
    {
        // Works only on the order open in the detail view; otherwise nothing happens.
        if (Detail.Order is not { } open || !string.Equals(open.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase))
            return;
        JsonObject? payload = CourseHold.PrepAheadPayload(open.Items, lineIds);
        // A null payload means there is nothing to send, and state is left as it was.
        if (payload is null) return;
        var want = lineIds.ToHashSet();
        // Only requested lines that are currently held are changed, and each line id appears once,
        // though the payload is built from every requested id.
        var ids = open.Items.Where(i => want.Contains(i.LineId) && Coursing.IsHeldLine(i))
            .Select(i => i.LineId).Distinct().ToList();
        var all = ids.ToHashSet();
        // Keeps the first item for each changed line id, so failure can restore its Held and
        // PrepAhead values.
        var previous = open.Items.Where(i => all.Contains(i.LineId)).GroupBy(i => i.LineId).ToDictionary(g => g.Key, g => g.First());
        // One override object marks each changed line as not held until NowMs + ItemOverrideTtlMs.
        var held = new ItemHeldOverride(false, NowMs + ItemOverrideTtlMs);
        SetDetail(d => d with
        {
            Order = open with
            {
                Items = open.Items.Select(i => all.Contains(i.LineId)
                    ? i with { Held = false, PrepAhead = true }
                    : i).ToList(),
            },
            ItemOverrides = ids.Aggregate(d.ItemOverrides, (acc, id) => With(acc, id, held)),
            PendingItemActions = d.PendingItemActions.Concat(ids).ToHashSet(),
        });
        SignalResult r;
        if (await EnsureWriterTrustAsync())
            r = await Actions.PrepAheadAsync(OrderFolder(o.LocationId), o.OrderId, payload);
        else
        {
            // The retry is given the filtered held ids, not the original lineIds.
            NoteNoStaffAccess(o, () => _ = PrepAheadAsync(o, ids));
            // A made-up failed result sends the no-access case down the same failure path as a
            // rejected call.
            r = new SignalResult(false, "failed", null, Strings["StaffAccessWarning"], null);
        }
        var flash = HandleResult(r, Strings["PrepAheadSent"]);
        if (r.Success)
        {
            SetDetail(d => d with
            {
                PendingItemActions = d.PendingItemActions.Except(ids).ToHashSet(),
                Flash = flash,
            });
        }
        else
        {
            // After RevertItems, the detail items get back their old Held and PrepAhead, but only
            // if the same order is still open.
            RevertItems(ids, previous, flash);
            SetDetail(d => d.Order is { } cur && string.Equals(cur.OrderId, open.OrderId, StringComparison.OrdinalIgnoreCase)
                ? d with
                {
                    Order = cur with
                    {
                        Items = cur.Items.Select(i => previous.TryGetValue(i.LineId, out var p)
                            ? i with { Held = p.Held, PrepAhead = p.PrepAhead }
                            : i).ToList(),
                    },
                }
                : d);
        }
    }

    // ==================================================================
    // Запись полей заказа
    // ==================================================================

    /// <summary>Общий путь записи поля заказа: оптимистичная правка сразу, запись, итог.</summary>
    private async Task RunOrderPatchAsync(
        OrderSummary o, string successFlash, Func<OrderFile, OrderFile> optimistic,
        Action retry, Func<Task<SignalResult>> call)
    {
        // Snapshot of the open order, used both for the optimistic edit and to restore it on
        // failure.
        var open = Detail.Order is { } od && string.Equals(od.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase) ? od : null;
        SetDetail(d => d with
        {
            PendingOrderAction = true,
            Order = open is null ? d.Order : optimistic(open),
        });
        SignalResult res;
        if (await EnsureWriterTrustAsync())
            res = await call();
        else
        {
            NoteNoStaffAccess(o, retry);
            res = new SignalResult(false, "failed", null, Strings["StaffAccessWarning"], null);
        }
        var flash = HandleResult(res, successFlash);
        SetDetail(d => d with
        {
            PendingOrderAction = false,
            Flash = flash,
            Order = res.Success || open is null ? d.Order : open,
        });
    }

    /// <summary>Записать время подачи курса на кухню или снять его (<c>atMs == null</c>).</summary>
    public Task SetCourseFireAtAsync(OrderSummary o, int course, long? atMs)
    {
        // Courses below 1 are clamped: course 0 or -2 writes key "1", and the flash says course 1.
        var n = Math.Max(1, course);
        var iso = atMs is { } at ? Coursing.ScheduleIso(at) : null;
        var flash = atMs is { } fireAt
            ? Strings["FlashFireAtSaved"]
                .Replace("{n}", n.ToString(CultureInfo.InvariantCulture))
                .Replace("{time}", Coursing.ScheduleClock(fireAt, NowMs))
            : Strings["FlashScheduleCleared"];
        return RunOrderPatchAsync(o, flash,
            order =>
            {
                // The existing schedule object is deep-cloned so the snapshot kept for rollback is
                // not changed.
                var schedule = order.KitchenFireAt is JsonObject existing
                    ? existing.DeepClone().AsObject()
                    : new JsonObject();
                // Clearing writes an empty string under the course key rather than removing the
                // key.
                schedule[n.ToString(CultureInfo.InvariantCulture)] = iso ?? "";
                return order with { KitchenFireAt = schedule };
            },
            () => _ = SetCourseFireAtAsync(o, course, atMs),
            () => Actions.SetCourseFireAtAsync(OrderFolder(o.LocationId), o.OrderId, n, iso));
    }

    public Task RepeatToKitchenAsync(OrderSummary o, string? by)
    {
        var current = Detail.Order is { } od && string.Equals(od.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase) ? od : null;
        // The next reprint is built from the open detail's current value, or from null if the
        // order is not open. The retry calls this method again and so builds a fresh reprint.
        var reprint = Coursing.NextKitchenReprint(
            Coursing.KitchenReprintOf(current?.KitchenReprint), by, NowMs);
        return RunOrderPatchAsync(o, Strings["FlashKitchenReprint"],
            order => order with { KitchenReprint = Coursing.KitchenReprintBody(reprint) },
            () => _ = RepeatToKitchenAsync(o, by),
            () => Actions.RepeatToKitchenAsync(OrderFolder(o.LocationId), o.OrderId, reprint));
    }

    /// <summary>Записать время подачи заказа к столу или снять его (<c>atMs == null</c>).</summary>
    public Task SetTableScheduleAsync(OrderSummary o, long? atMs)
    {
        var iso = atMs is { } at ? Coursing.ScheduleIso(at) : null;
        var flash = atMs is { } tableAt
            ? Strings["FlashTableScheduled"].Replace("{time}", Coursing.ScheduleClock(tableAt, NowMs))
            : Strings["FlashScheduleCleared"];
        return RunOrderPatchAsync(o, flash,
            order => order with { DineIn = (order.DineIn ?? new OrderPickup()) with { ScheduledFor = iso ?? "" } },
            () => _ = SetTableScheduleAsync(o, atMs),
            () => Actions.SetTableScheduleAsync(OrderFolder(o.LocationId), o.OrderId, iso));
    }

    public async Task TakeOrderAsync(OrderSummary o, string sub, string name)
    {
        var waiter = new OrderWaiter { Sub = sub, Name = name, Source = "orders" };
        var before = Orders.Orders.FirstOrDefault(x => x.OrderId == o.OrderId);
        // The list waiter and the detail waiter are captured separately, so each can be restored.
        var beforeDetail = Detail.Order is { } od && od.OrderId == o.OrderId ? od.Waiter : null;
        lock (_lock)
            _waiterOverrides[o.OrderId] = (waiter, NowMs + StatusOverrideTtlMs);
        SetOrders(u => u with
        {
            Orders = u.Orders.Select(x => x.OrderId == o.OrderId ? x with { Waiter = waiter } : x).ToList(),
        });
        if (Detail.Order is { } open && open.OrderId == o.OrderId)
            SetDetail(d => d with { Order = d.Order with { Waiter = waiter } });
        var ran = false;
        await RunOrderActionAsync(o, null, closeOnSuccess: false, async () =>
        {
            ran = true;
            var r = await Actions.TakeOrderAsync(OrderFolder(o.LocationId), o.OrderId, waiter);
            // Revert only if the override still holds this same object; a later TakeOrderAsync
            // replaces it, so an older failure cannot undo a newer assignment.
            if (!r.Success &&
                _waiterOverrides.TryGetValue(o.OrderId, out var taken) && ReferenceEquals(taken.Item1, waiter))
            {
                RevertWaiter(o.OrderId, before?.Waiter, beforeDetail);
            }
            var msg = r.Success ? Strings["WaiterTakenOrder"] : HandleResult(r, "");
            return (r, msg);
        });
        // ran stays false when the trust check blocked the block, and then the optimistic waiter
        // is reverted here.
        if (!ran &&
            _waiterOverrides.TryGetValue(o.OrderId, out var pinned) && ReferenceEquals(pinned.Item1, waiter))
        {
            RevertWaiter(o.OrderId, before?.Waiter, beforeDetail);
        }
    }

    // ==================================================================
    // Общий путь действия
    // ==================================================================

    public async Task RunOrderActionAsync(
        OrderSummary o, string? newStatus, bool closeOnSuccess,
        Func<Task<(SignalResult Res, string Msg)>> block,
        Action<CanonOutcome>? onCanon = null, Action<string>? onNotSent = null)
    {
        SetDetail(d => d with { PendingOrderAction = true });
        if (!await EnsureWriterTrustAsync())
        {
            SetDetail(d => d with { PendingOrderAction = false });
            // The retry replays the whole call with the same block and callbacks.
            NoteNoStaffAccess(o, () => _ = RunOrderActionAsync(o, newStatus, closeOnSuccess, block, onCanon, onNotSent));
            // Callers that pass onNotSent learn about a blocked action; such calls also never get
            // a persisted rejection notice.
            onNotSent?.Invoke(Strings["NoStaffAccess"]);
            return;
        }
        var open = Detail.Order is { } od && string.Equals(od.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase) ? od : null;
        // The prior status is taken from the open detail, then the list, then the summary, and
        // goes into both the confirmation target and the rollback.
        var before = open?.Status ?? Orders.Orders.FirstOrDefault(x => x.OrderId == o.OrderId)?.Status ?? o.Status;
        var (res, msg) = await block();
        if (res.Success && newStatus is not null) OverrideStatus(o.OrderId, newStatus);
        // A persisted notice is made only when PersistRejectedActions is set and there is no
        // onNotSent. Its key is the status target key, or "{orderId}:action" when no status is
        // set.
        var rejected = ActionConfirm.RejectedActionNotice(Options.PersistRejectedActions && onNotSent is null,
            canonConfirmed: true, res,
            newStatus is null
                ? $"{o.OrderId}:action"
                : new ConfirmTarget.OrderStatus(o.OrderId, before, newStatus).Key,
            o, HandleResult(res, msg), () =>
                _ = RunOrderActionAsync(o, newStatus, closeOnSuccess, block, onCanon, onNotSent));
        if (rejected is not null) AddNotice(rejected);
        // When a notice is created the flash is cleared, so the message is shown in one place
        // only.
        SetDetail(d => d with
        {
            PendingOrderAction = false,
            Flash = rejected is null ? HandleResult(res, msg) : null,
            CloseRequested = res.Success && closeOnSuccess,
        });
        // Canon confirmation runs only for successful status changes; on rollback the status
        // becomes the fresh file's status, or else the captured prior one.
        if (res.Success && newStatus is not null)
            ConfirmByCanon(o, new ConfirmTarget.OrderStatus(o.OrderId, before, newStatus),
                retry: () => _ = RunOrderActionAsync(o, newStatus, closeOnSuccess, block, onCanon, onNotSent),
                rollback: fresh => RevertOrderStatus(o.OrderId, fresh?.Status ?? before),
                onOutcome: onCanon);
    }

    // ==================================================================
    // Доверие к записи
    // ==================================================================

    public async Task<bool> EnsureWriterTrustAsync()
    {
        // With the check turned off or no trust delegate, every write is allowed.
        if (!Options.CheckWriterTrust || _writerTrust is null) return true;
        WriterTrust trust;
        try
        {
            // Passes true here, while ProbeWriterTrustAsync passes false.
            trust = await _writerTrust(true, CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates. Any other error stores default(WriterTrust), which
            // AllowsPrivilegedWrite then judges like any other value.
            _log.Warn("orders", "writerTrust: проверка не удалась — действие не блокируем", ex);
            trust = default;
        }
        SetTrust(trust);
        return WriterTrustResolver.AllowsPrivilegedWrite(trust);
    }

    public void RecheckWriterTrust()
    {
        if (!Options.CheckWriterTrust) return;
        // _trustRecheck limits how often this runs; the check itself happens in the background.
        if (!_trustRecheck.ShouldRecheck(WriterTrust, NowMs)) return;
        Launch(async _ => { await EnsureWriterTrustAsync(); });
    }

    private async Task ProbeWriterTrustAsync()
    {
        if (!Options.CheckWriterTrust || _writerTrust is null) return;
        try
        {
            // Probe errors are ignored and the stored trust stays as it was.
            SetTrust(await _writerTrust(false, CancellationToken.None));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    private void NoteNoStaffAccess(OrderSummary o, Action retry)
    {
        _log.Warn("orders", $"writerTrust: нет брокерских кредов — действие по {o.OrderId} не отправлено", null);
        // One notice per order, "trust:{orderId}", replaced on each blocked attempt.
        AddNotice(new UnconfirmedNotice($"trust:{o.OrderId}", o.OrderId, o.OrderNumber, Strings["NoStaffAccess"], retry));
    }

    private void ConfirmByCanon(
        OrderSummary o, ConfirmTarget target, Action retry, Action<OrderFile?> rollback,
        string? itemName = null, Action<CanonOutcome>? onOutcome = null)
    {
        // With canon confirmation turned off, the optimistic state stands and rollback is never
        // called.
        if (!Options.ConfirmWithCanon) return;
        CancellationTokenSource cts;
        lock (_lock)
        {
            // A new job for the same key cancels the older one, so only the latest check runs.
            // Jobs are linked to _life, so disposal cancels them all.
            if (_confirmJobs.Remove(target.Key, out var previous))
                previous.Cancel();
            cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            _confirmJobs[target.Key] = cts;
        }
        // Any notice left from an earlier attempt for this target is cleared before the new check
        // starts.
        RemoveNotice(target.Key);
        Launch(_ => RunCanonConfirmationAsync(o, target, retry, rollback, itemName, onOutcome, cts));
    }

    private void RevertOrderStatus(string orderId, string? status)
    {
        // The status override is dropped even when status is null, so later data from the server
        // is no longer masked.
        lock (_lock)
            _statusOverrides.Remove(orderId);
        if (status is null) return;
        SetOrders(u => u with
        {
            Orders = u.Orders.Select(o => o.OrderId == orderId ? o with { Status = status } : o).ToList(),
        });
        if (Detail.Order is { } od && string.Equals(od.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
            SetDetail(d => d with { Order = d.Order with { Status = status } });
    }

    /// <summary>
    /// A notice with the same Id is removed and the new one is added at the end.
    /// </summary>
    private void AddNotice(UnconfirmedNotice n) =>
        SetNotices(l => [.. l.Where(x => x.Id != n.Id), n]);
}

// Left out of the build: members of OrdersMonitorController that stand again, in the form the
// build uses, in another of its files (or are another version of them). Moved here from the
// files named above each block so that each member is built once.
namespace Garvora.Orders.State;

public sealed partial class OrdersMonitorController
{
    // ---- moved from OrdersMonitorController.PollingAndActions.cs: repeat of ChangeItemStatusAsync in OrdersMonitorController.ItemStatus.cs (this form would call itself through ChangeItemsStatusAsync)

    public async Task ChangeItemStatusAsync(OrderSummary o, string lineId, string workflowStatus)
        => await ChangeItemsStatusAsync(o, [lineId], workflowStatus);

    // ---- moved from OrdersMonitorController.LiveUpdatesAndTransfer.cs: repeats of RemoveNotice, DismissNotice, RetryNotice in OrdersMonitorController.DetailWrites.cs
    /// <summary>
    /// Returning early when the id is absent skips SetNotices, so no change is published for an
    /// unknown id.
    /// </summary>
    private void RemoveNotice(string id)
    {
        if (!Notices.Any(x => x.Id == id))
        {
            return;
        }
        SetNotices(l => l.Where(x => x.Id != id).ToList());
    }

    public void DismissNotice(string id) => RemoveNotice(id);

    /// <summary>Remove this notice, then re-run its recorded retry.</summary>
    public void RetryNotice(string id)
    {
        // The notice is captured before removal because its Retry is still needed after it leaves
        // the list.
        UnconfirmedNotice? n = Notices.FirstOrDefault(x => x.Id == id);
        if (n is null)
        {
            return;
        }
        // Removal happens before the retry, so a notice that the retry raises again is not removed
        // straight away.
        RemoveNotice(id);
        n.Retry?.Invoke();
    }


    // ---- moved from OrdersMonitorController.CourierAndDetail.cs: repeat of PatchOpenCourier in OrdersMonitorController.WritesAndLoads.cs
    /// <summary>Sets status and courier on the open detail when it shows the given order.</summary>
    private void PatchOpenCourier(string orderId, string sub, string name, string status) =>
        SetDetail(d =>
        {
            var held = d.Order;
            // When the open detail shows a different order, or none, the state is returned
            // unchanged.
            if (held is null || !string.Equals(held.OrderId, orderId, StringComparison.OrdinalIgnoreCase))
                return d;
            return d with
            {
                Order = held with
                {
                    Status = status,
                    Courier = sub.Length != 0 ? new OrderCourier { Sub = sub, Name = name } : new OrderCourier()
                }
            };
        });

    // ---- moved from OrdersMonitorController.CourierAndDetail.cs: repeats of SendToKitchenAsync, MarkCompletedAsync, MarkPaidAsync, CancelOrderAsync in OrdersMonitorController.PollingAndActions.cs
    /// <summary>Sends the order to the kitchen and flashes the result.</summary>
    public Task SendToKitchenAsync(OrderSummary o) =>
        RunOrderActionAsync(o, "active", optimistic: false, async () =>
            (await Actions.SendToKitchenAsync(OrderFolder(o.LocationId), o.OrderId), Strings["FlashSentToKitchen"]));

    /// <summary>Marks the order completed / paid and flashes the result.</summary>
    public Task MarkCompletedAsync(OrderSummary o) =>
        RunOrderActionAsync(o, "completed", optimistic: false, async () =>
            (await Actions.MarkCompletedAsync(OrderFolder(o.LocationId), o.OrderId), Strings["FlashMarkedCompleted"]));

    /// <summary>
    /// Marks the order paid and flashes the result.
    /// </summary>
    public Task MarkPaidAsync(OrderSummary o) =>
        RunOrderActionAsync(o, "paid", optimistic: false, async () =>
            (await Actions.MarkPaidAsync(OrderFolder(o.LocationId), o.OrderId), Strings["FlashMarkedPaid"]));

    /// <summary>Cancels the order with the given reason and canceller, and flashes the result.</summary>
    public Task CancelOrderAsync(OrderSummary o, string reason, CancelledBy by) =>
        RunOrderActionAsync(o, "cancelled", optimistic: false, async () =>
            (await Actions.CancelOrderAsync(OrderFolder(o.LocationId), o.OrderId, reason, by), Strings["FlashOrderCancelled"]));


    // ---- moved from OrdersMonitorController.Options.cs: other version of FireCourseAsync in OrdersMonitorController.FireCourse.cs (on a DetailUi.Held model nothing declares)
    public async Task FireCourseAsync(OrderSummary o, IReadOnlyList<string> lineIds)
    {
        // Duplicate ids collapse; an empty selection returns before anything is marked or sent.
        var ids = lineIds.Distinct().ToList();
        if (ids.Count == 0) return;

        var set = ids.ToHashSet();
        var open = Detail.Order is { } held
            && string.Equals(held.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase)
            ? held : null;
        // Captured before the held mark is applied, keyed by line id with the first item kept on
        // duplicates; empty when another order is open, leaving the revert nothing to restore
        // from.
        var before = open?.Items.Where(i => set.Contains(i.LineId))
            .GroupBy(i => i.LineId).ToDictionary(g => g.Key, g => g.First())
            ?? new Dictionary<string, OrderItem>();
        // The held mark carries an expiry of now plus the override TTL, so a request that never
        // settles cannot leave lines held indefinitely.
        var held0 = new ItemHeldOverride(false, NowMs + ItemOverrideTtlMs);
        SetDetail(c => c with { Held = c.Held with { Items = c.Held.Items with { Items = c.Held.Items.SetMany(set, held0) } } });

        SignalResult res;
        if (!await EnsureWriterTrustAsync())
        {
            // Without staff sign-in the request is never sent; the callback strips the held marks
            // and a failed result carries the warning.
            NoteNoStaffAccess(o, () => SetDetail(c => c with { Held = c.Held with { Items = c.Held.Items with { Items = c.Held.Items.RemoveMany(set) } } }));
            res = new SignalResult(false, "failed", null, Strings["StaffAccessWarning"], null);
        }
        else
        {
            res = await Actions.FireCourseAsync(OrderFolder(o.LocationId), o.OrderId, ids);
        }

        var flash = HandleResult(res, Strings["FlashCourseFired"]);
        // On success the expiring mark is swapped for one built without the TTL argument.
        if (res.Success) SetDetail(c => UntilLifted(c with { Held = c.Held with { Items = c.Held.Items with { Items = c.Held.Items.SetMany(set, static () => new ItemHeldOverride(false)) } } }, o, false));
        else RevertItems(ids, before, flash);
    }

    // ---- moved from OrdersMonitorController.ItemStatus.cs: other version of ReadAfterWsAsync in OrdersMonitorController.WsReread.cs (on MessageEvent/WaiterCallRow/WaiterItemChange, which nothing declares)
    /// <summary>Follow-up to a realtime frame: re-reads the order list under the write-socket
    /// mutex, announces the order, refreshes an open detail for it, then either retries the
    /// frame later or schedules the trailing list read, and finally clears the highlight.</summary>
    async Task FetchOrderDetailsAfterWs(
        MessageEvent msg,
        string? orderId,
        bool retry,
        WaiterCallRow? wsCall,
        long? waiterCallTs,
        IReadOnlyList<WaiterItemChange> wsItems,
        long? arrivedAt,
        CancellationToken ct)
    {
        var retryLater = false;
        // The mutex is held across the list read and the detail refresh, so a second frame cannot
        // interleave its list snapshot or detail merge with this one; it is released before any
        // delay so a retry never waits on itself.
        await _wsMutex.WaitAsync(ct);
        try
        {
            // Captured before the list read, so an order that first appears in this fetch counts
            // as new and gets the baseline alert treatment.
            var knownIds = Orders.Orders.Select(o => o.OrderId).ToHashSet();
            var (fresh, error) = await _wsListFetch.FetchForAsync(arrivedAt, ct);
            if (error is null && fresh is not null)
            {
                var locs = Orders.Locations;
                var row = fresh.FirstOrDefault(o => o.OrderId == orderId);
                var listMiss = WsList.Miss(orderId, row is not null, retry);
                retryLater = listMiss == WsListMiss.RetryLater;
                if (listMiss == WsListMiss.None)
                {
                    // Orders hidden while awaiting acceptance still update the list but raise no
                    // alert and no item transitions.
                    var hide = row is not null && IsHiddenAwaitingAcceptance(row, locs);
                    var announce = hide ? null : row;
                    var baseline = !hide && orderId is not null && !knownIds.Contains(orderId);
                    if (orderId is not null && wsCall is not null)
                        SetWaiterCall(orderId, wsCall.Active && (announce?.WaiterCallActive ?? true), wsCall.Info);
                    var wsDecision = WaiterCalls.ClassicWsAlerts(_deduper, announce, baseline, waiterCallTs);
                    if (wsDecision.Vibrate) Alert?.Invoke();
                    if (announce is not null)
                        EmitOrderAlerts(announce, wsDecision, wsCall?.Info.Reason);
                    if (!hide && orderId is not null && wsItems.Count > 0)
                        EmitItemTransitions(orderId, wsItems, announce);
                }
                // The list is replaced even when the order was missing, so the fresh snapshot
                // always wins and the pushed order is highlighted.
                SetOrders(u => u with
                {
                    Orders = Present(fresh, locs),
                    HighlightedOrders = orderId is null ? u.HighlightedOrders : Plus(u.HighlightedOrders, orderId),
                    Loading = false, Error = null,
                });
                OnListSynced();
            }

            // Only a first pass refreshes the open detail; a retried frame skips it. The id match
            // ignores case.
            if (!retry && Detail.Order is { } open && open.OrderId is { } openId
                && string.Equals(openId, orderId, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var patient = await _orders.FetchOrderDetailsAsync(OrderFolder(open.LocationId ?? ""), openId, ct);
                    // A detail older than the one on screen is dropped, so a slow response cannot
                    // roll back newer state.
                    if (!CanonIsOlder(patient, Detail.Order))
                    {
                        var overrides = OrdersStateLogic.PrunedOverrides(patient, Detail.ItemOverrides, NowMs);
                        string? pushed;
                        // A pushed status still within its expiry outranks the fetched status
                        // until the server catches up.
                        lock (_lock) pushed = _statusOverrides.TryGetValue(openId, out var o) && o.Expires >= NowMs ? o.Status : null;
                        var merged = OrdersStateLogic.WithItemOverrides(patient, overrides);
                        if (pushed is not null)
                            merged = merged with { Status = pushed };
                        SetDetail(d => d with { Order = merged, ItemOverrides = overrides });
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException) { }
            }
        }
        finally { _wsMutex.Release(); }

        if (retryLater)
        {
            // The pending trailing read is cancelled because the retry will re-read the list
            // itself after 3.5 seconds.
            _trailing?.Cancel();
            await _delay(3500, ct);
            // The retry runs unawaited with retry set, so it cannot schedule another retry,
            // refresh the detail or re-clear the highlight.
            _ = HandleWs(msg, true);
        }
        else if (!retry && orderId is not null)
        {
            ScheduleTrailingListRead();
        }

        // Only the first pass owns the highlight and clears it after five seconds.
        if (retry || orderId is null) return;
        await _delay(5000, ct);
        SetOrders(u => u with { HighlightedOrders = Minus(u.HighlightedOrders, orderId) });
    }


    // ---- moved from OrdersMonitorController.AcceptAndWaiterCall.cs: other version of the item-status commands of OrdersMonitorController.ItemStatus.cs (role kinds, Emit, RunOptimisticTailAsync and an item-status write OrderActionsRepository does not have)
    // Заказ, раскрытый в карточке на экране.
    private OrderFile? _open;

    public void ChangeItemStatus(OrderSummary o, string lineId, string workflowStatus)
    {
        // A delivery role marking a line delivered gets no optimistic update. The request goes
        // straight out and the card changes only when the server answers.
        if (_role.Kind == RoleKind.Delivery && workflowStatus == "delivered")
        {
            ChangeItemStatusAsync(o, lineId, workflowStatus);
            return;
        }
        // Reads _open once, so the optimistic edit and the served handling both work on the same
        // snapshot.
        var open = _open;
        var (locked, completed) = StatusFlagsOf(workflowStatus);
        bool becameServed = workflowStatus == "served";
        // The order moves to in_progress only for "served", and only when a card is open.
        var shouldTransitionOrder = becameServed && open is not null;
        if (becameServed && _role.Kind != RoleKind.Delivery) ApplyUserServed(o, open);
        var ov = new ItemStatusOverride(workflowStatus, locked, completed, NowMs() + OverrideTtlMs);
        // With no card open, Order stays as it was, but the override and the pending mark are
        // still recorded under lineId.
        SetDetail(d => d with
        {
            Order = open is not null ? open with
            {
                Items = open.Items.Select(i => i.LineId == lineId
                    ? i with { WorkflowStatus = workflowStatus, Locked = locked, Completed = completed }
                    : i).ToList(),
                Status = shouldTransitionOrder ? "in_progress" : open.Status,
            } : d.Order,
            ItemOverrides = With(d.ItemOverrides, lineId, ov),
            PendingItemActions = Plus(d.PendingItemActions, lineId),
        });
        // Emits before the request, so the screen shows the new status at once.
        Emit();
        ChangeItemStatusAsync(o, lineId, workflowStatus);
    }

    public void ChangeItemsStatus(OrderSummary o, IReadOnlyList<string> ids, string workflowStatus)
    {
        if (_role.Kind == RoleKind.Delivery && workflowStatus == "delivered")
        {
            ChangeItemsStatusAsync(o, ids, workflowStatus);
            return;
        }
        var open = _open;
        var (locked, completed) = StatusFlagsOf(workflowStatus);
        // Used for lookup only. Duplicate ids collapse here and in PendingItemActions, and the
        // last one wins in ItemOverrides.
        var set = new HashSet<string>(ids);
        var expires = NowMs() + OverrideTtlMs;
        // Unlike the single-line path, a batch "served" neither changes the order status nor calls
        // ApplyUserServed.
        SetDetail(d => d with
        {
            Order = open is not null ? open with
            {
                Items = open.Items.Select(i => set.Contains(i.LineId)
                    ? i with { WorkflowStatus = workflowStatus, Locked = locked, Completed = completed }
                    : i).ToList(),
            } : d.Order,
            ItemOverrides = ids.Aggregate(d.ItemOverrides,
                (acc, id) => With(acc, id, new ItemStatusOverride(workflowStatus, locked, completed, expires))),
            PendingItemActions = new HashSet<string>(d.PendingItemActions.Concat(ids)),
        });
        Emit();
        ChangeItemsStatusAsync(o, ids, workflowStatus);
    }

    /// <summary>
    /// Отправляет смену статуса позиции и сводит карточку с ответом сервера:
    /// при подтверждении берёт позицию из свежего заказа, при отказе возвращает прежнюю.
    /// </summary>
    public async Task ChangeItemStatusAsyncCore(
        OrderSummary o, string lineId, string workflowStatus, Func<Task<OrderFile>>? post)
    {
        var open = _open;
        // Taken before the await, so a rejection restores the line as it was. It is null when no
        // card is open or the line is absent.
        var previousItem = open?.Items.FirstOrDefault(i => i.LineId == lineId);
        var res = await Actions.ChangeItemStatusAsync(
            OrderFolder(o.LocationId), o.OrderId, lineId, workflowStatus,
            CancellationToken.None, _edit(), ExpectStatusFor(o), ExpectUpdatedAtFromOrder(o));
        var label = $"{o.TableTitle}: «{previousItem?.Title ?? lineId}» — {StatusLabel(workflowStatus)}";
        var shouldTransitionOrder = workflowStatus == "served"
            && open is not null;
        if (post is not null)
            await RunOptimisticTailAsync(o, lineId, pendingWorkflowStatus: workflowStatus, post,
                onConfirmed: fresh =>
                {
                    if (workflowStatus == "served") UnnoteServed(o.OrderId, previousItem?.ItemId);
                    // Falls back to the pre-request line when the fresh order lacks it or is null.
                    var canonItem = fresh?.Items.FirstOrDefault(i => i.LineId == lineId) ?? previousItem;
                    SetDetail(d => d with
                    {
                        ItemOverrides = Without(d.ItemOverrides, [lineId]),
                        Order = d.Order is { } current && canonItem is not null
                            ? current with { Items = current.Items.Select(i => i.LineId == lineId ? canonItem : i).ToList() }
                            : d.Order,
                    });
                },
                onFailed: rejected => SetDetail(d => d with
                {
                    PendingItemActions = Minus(d.PendingItemActions, lineId),
                    ItemOverrides = Without(d.ItemOverrides, [lineId]),
                    Flash = rejected is not null ? null : HandleResult(res, label),
                    Order = d.Order is { } canon && previousItem is not null
                        ? canon with { Items = canon.Items.Select(i => i.LineId == lineId ? previousItem : i).ToList() }
                        : d.Order,
                }));
        // Runs after the optimistic tail, using the snapshot taken before the request.
        if (shouldTransitionOrder && open is not null) ApplyServedTransitionOrder(o, open);
        // Runs whether or not post was given, so the pending mark is always dropped once the
        // request returns.
        SetDetail(d => d with
        {
            PendingItemActions = Minus(d.PendingItemActions, lineId),
            Flash = HandleResult(res, label),
        });
    }

}

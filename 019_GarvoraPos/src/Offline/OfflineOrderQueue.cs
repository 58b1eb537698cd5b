/*
 * Holds orders taken offline in a pending-order store and later sends each one to the cloud
 * through a caller-supplied send function: first as a create, then as a separate payment update if
 * a payment arrived after that create was sent. Every store read-modify-write goes through the _op
 * semaphore, and each public mutation ends with a recount so the Count, Quarantined and
 * OthersWaiting cells match the store as the current actor sees it. Filling a placeholder or
 * attaching a payment raises a record's Revision. Draining sends outside the lock and compares
 * revisions afterwards to detect edits made while a send was in flight. OfflineOrderSync supplies
 * the JSON parsing and outcome mapping for a typical drain.
 */
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Orders;

namespace Garvora.Pos.Offline;

/// <summary>Keeps offline orders in order and walks them into the cloud when one is reachable.</summary>
public sealed class OfflineOrderQueue
{
    private readonly IPendingOrderStore _store;
    private readonly string _devicePrefix;
    private readonly IOfflineSeqCounter _seq;
    /// <summary>
    /// Called afresh on every recount, read, enqueue and drain, so visibility follows whoever is
    /// current at that moment; the constructor's default yields a null actor.
    /// </summary>
    private readonly Func<ValueTask<QueueActor?>> _actorProvider;
    /// <summary>
    /// Passed only to JournalAccess.MayTransport during a drain; viewing and counting ignore it.
    /// </summary>
    private readonly bool _delegatedTransport;
    private readonly Func<long> _now;
    /// <summary>
    /// 1 while a drain runs and 0 otherwise; DrainAsync sets it by compare-exchange so a second
    /// concurrent drain returns at once instead of walking the store again.
    /// </summary>
    private int _draining;
    /// <summary>
    /// Guards every read-modify-write on the store, including those made from inside a drain; it is
    /// never held across a call to send, which is why the revision checks exist.
    /// </summary>
    private readonly SemaphoreSlim _op = new(1, 1);

    /// <summary>
    /// Viewable records that are not quarantined, empty-payload placeholders included; written only
    /// by RecountAsync.
    /// </summary>
    public StateCell<int> Count { get; } = new(0);
    public StateCell<int> Quarantined { get; } = new(0);

    /// <summary>Journal orders the current actor may not view: they are counted here,
    /// apart from <see cref="Count"/> and <see cref="Quarantined"/>.</summary>
    public StateCell<int> OthersWaiting { get; } = new(0);

    public OfflineOrderQueue(IPendingOrderStore store, string devicePrefix,
                             IOfflineSeqCounter seq,
                             Func<ValueTask<QueueActor?>>? actorProvider = null,
                             bool delegatedTransport = false, Func<long>? now = null)
    {
        _store = store; _devicePrefix = devicePrefix; _seq = seq;
        _actorProvider = actorProvider ?? (() => ValueTask.FromResult<QueueActor?>(null));
        _delegatedTransport = delegatedTransport;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public Task RefreshAsync() => RecountAsync();

    /// <summary>
    /// Example: 10 stored records, 7 viewable by the actor, 2 of those quarantined, gives
    /// Quarantined 2, Count 5, OthersWaiting 3.
    /// </summary>
    private async Task RecountAsync()
    {
        var all = await _store.AllAsync().ConfigureAwait(false);
        var actor = await _actorProvider().ConfigureAwait(false);
        var mine = all.Where(o => JournalAccess.MayView(o, actor)).ToList();
        var quarantined = mine.Count(o => o.IsQuarantined);
        Quarantined.Value = quarantined;
        Count.Value = mine.Count - quarantined;
        OthersWaiting.Value = all.Count - mine.Count;
    }

    /// <summary>
    /// Returns null both for a missing id and for a record the actor may not view, so callers
    /// cannot tell these apart.
    /// </summary>
    public async Task<PendingOrder?> GetAsync(string orderId)
    {
        var rec = await _store.GetAsync(orderId).ConfigureAwait(false);
        if (rec is null) return null;
        var actor = await _actorProvider().ConfigureAwait(false);
        return JournalAccess.MayView(rec, actor) ? rec : null;
    }

    public async Task<PendingOrder> EnqueueAsync(string orderId, string domainFolder,
                                                 string locationId, Func<string, string> buildPayload)
    {
        await _op.WaitAsync().ConfigureAwait(false);
        try
        {
            var existing = await _store.GetAsync(orderId).ConfigureAwait(false);
            // A record that already has a payload is returned unchanged, without calling
            // buildPayload or drawing a sequence number, so repeated calls for one orderId are
            // harmless.
            if (existing is not null && existing.PayloadJson.Length > 0) return existing;
            // A payment-pending placeholder keeps its offline reference and gains the create payload.
            if (existing is not null)
            {
                var filled = existing with { PayloadJson = buildPayload(existing.OfflineRef), Revision = existing.Revision + 1 };
                await _store.UpsertAsync(filled).ConfigureAwait(false);
                await RecountAsync().ConfigureAwait(false);
                return filled;
            }

            // Only a brand-new record consumes an ordinal; buildPayload receives the resulting
            // offline reference so the payload can carry it.
            var ordinal = await _seq.NextAsync().ConfigureAwait(false);
            var offlineRef = OfflineNumbering.OfflineRef(_devicePrefix, ordinal);
            // Revision is not set here, unlike the placeholder in AttachPaymentAsync, which starts
            // at 1.
            var order = new PendingOrder(orderId, domainFolder, locationId,
                                         buildPayload(offlineRef), offlineRef,
                                         _now(), 0, null, null)
            { Actor = await _actorProvider().ConfigureAwait(false) };
            await _store.UpsertAsync(order).ConfigureAwait(false);
            await RecountAsync().ConfigureAwait(false);
            return order;
        }
        finally { _op.Release(); }
    }

    public async Task<PendingOrder> AttachPaymentAsync(string orderId, string domainFolder,
                                                       string locationId, string offlineRef,
                                                       string? paymentJson,
                                                       Func<string, string> foldIntoCreate)
    {
        await _op.WaitAsync().ConfigureAwait(false);
        try
        {
            var prior = await _store.GetAsync(orderId).ConfigureAwait(false);
            // A payment with no prior record starts a placeholder with an empty payload, owned by
            // the current actor.
            var next = prior is null
                ? new PendingOrder(orderId, domainFolder, locationId, "", offlineRef, _now(), 0, null,
                                   paymentJson, Revision: 1)
                  { Actor = await _actorProvider().ConfigureAwait(false) }
                : prior.CreateDelivered || prior.IsQuarantined
                    ? prior with { PaymentJson = paymentJson, Revision = prior.Revision + 1 }
                    : prior with { PayloadJson = foldIntoCreate(prior.PayloadJson), PaymentJson = paymentJson, Revision = prior.Revision + 1 };
            await _store.UpsertAsync(next).ConfigureAwait(false);
            await RecountAsync().ConfigureAwait(false);
            return next;
        }
        finally { _op.Release(); }
    }

    public async Task<IReadOnlyList<PendingOrder>> SnapshotAsync()
    {
        var actor = await _actorProvider().ConfigureAwait(false);
        return (await _store.AllAsync().ConfigureAwait(false))
            .Where(o => JournalAccess.MayView(o, actor)).ToList();
    }

    /// <summary>
    /// Returns false only when the record exists but the actor may not view it; a missing id still
    /// reaches DeleteAsync and returns true.
    /// </summary>
    public async Task<bool> RemoveAsync(string orderId)
    {
        await _op.WaitAsync().ConfigureAwait(false);
        try
        {
            var row = await _store.GetAsync(orderId).ConfigureAwait(false);
            if (row is not null && !JournalAccess.MayView(row, await _actorProvider().ConfigureAwait(false))) return false;
            await _store.DeleteAsync(orderId).ConfigureAwait(false);
            await RecountAsync().ConfigureAwait(false);
            return true;
        }
        finally { _op.Release(); }
    }

    public async Task<DrainResult> DrainAsync(Func<PendingOp, Task<SyncOutcome>> send,
                                              Func<SyncOutcome.Retry, bool>? stopOn = null)
    {
        // A drain already in progress gets zero delivered and the last known Count, with no store
        // access.
        if (Interlocked.CompareExchange(ref _draining, 1, 0) != 0) return new DrainResult(0, Count.Value);
        // The default predicate stops the walk at the first Retry.
        var stopWhen = stopOn ?? (_ => true);
        try
        {
            var delivered = 0; var quarantined = 0; var stop = false;
            var actor = await _actorProvider().ConfigureAwait(false);
            // The list is read once; records enqueued meanwhile wait for the next drain, and each
            // entry may be stale, which is why the confirm and note helpers re-read the store.
            foreach (var e in await _store.AllAsync().ConfigureAwait(false))
            {
                if (stop) break;
                // Skips quarantined records, payment-only placeholders with no create payload yet,
                // and records this actor may not transport.
                if (e.IsQuarantined || e.PayloadJson.Length == 0 || !JournalAccess.MayTransport(e, actor, _delegatedTransport)) continue;
                var order = e;

                if (!order.CreateDelivered)
                {
                    switch (await send(new PendingOp.Create(order)).ConfigureAwait(false))
                    {
                        case SyncOutcome.Delivered:
                            // A returned record means a payment was attached during the send, so
                            // it falls through to the payment step with the fresh copy; null means
                            // the order is finished.
                            if (await ConfirmCreateAsync(order).ConfigureAwait(false) is PendingOrder kept) order = kept;
                            else { delivered++; continue; }
                            break;

                        case SyncOutcome.Retry r:
                            await NoteRetryAsync(order, r.Error).ConfigureAwait(false);
                            // When stopWhen returns false the walk moves to the next record;
                            // otherwise stop is set and the check at the loop's top ends it.
                            if (!stopWhen(r)) continue;
                            stop = true; continue;

                        case SyncOutcome.Quarantine q:
                            await QuarantineAsync(order, q.Error).ConfigureAwait(false);
                            quarantined++; continue;
                    }
                }

                var patch = order.PaymentJson;
                // A create delivered in an earlier drain with no payment has nothing left to send,
                // so the record is simply deleted and counted.
                if (patch is null) { await LockedAsync(() => _store.DeleteAsync(order.OrderId)).ConfigureAwait(false); delivered++; continue; }
                switch (await send(new PendingOp.Payment(order, patch)).ConfigureAwait(false))
                {
                    case SyncOutcome.Delivered:
                        // A payment edited during the send leaves the record in place, uncounted,
                        // for the next drain.
                        if (await ConfirmPaymentAsync(order).ConfigureAwait(false)) delivered++;
                        break;
                    case SyncOutcome.Retry r2:
                        await NoteRetryAsync(order, r2.Error).ConfigureAwait(false);
                        if (!stopWhen(r2)) continue;
                        // This break leaves only the switch; the stop check at the top of the loop
                        // ends the walk.
                        stop = true; break;
                    case SyncOutcome.Quarantine q2:
                        await QuarantineAsync(order, q2.Error).ConfigureAwait(false);
                        quarantined++;
                        break;
                }
            }
            await RecountAsync().ConfigureAwait(false);
            // Count here is what remains pending after this drain.
            return new DrainResult(delivered, Count.Value, quarantined);
        }
        finally { Volatile.Write(ref _draining, 0); }
    }

    /// <summary>After a delivered create: drop the record, unless a payment was attached after
    /// it was sent; then keep it, marked delivered, so the payment goes next.</summary>
    private async Task<PendingOrder?> ConfirmCreateAsync(PendingOrder sent)
    {
        await _op.WaitAsync().ConfigureAwait(false);
        try
        {
            var cur = await _store.GetAsync(sent.OrderId).ConfigureAwait(false);
            if (cur is null) return null;
            // Example: sent at Revision 2; if it is still 2, any payment was already folded into
            // the delivered payload and the record is deleted. If a payment raised it to 3, the
            // record is kept, marked delivered.
            if (cur.Revision == sent.Revision || cur.PaymentJson is null)
            { await _store.DeleteAsync(sent.OrderId).ConfigureAwait(false); return null; }
            var next = cur with { CreateDelivered = true, LastError = null };
            await _store.UpsertAsync(next).ConfigureAwait(false);
            return next;
        }
        finally { _op.Release(); }
    }

    /// <summary>After a delivered payment: remove only if the record is still the one
    /// we sent (a cashier may have edited it meanwhile).</summary>
    private async Task<bool> ConfirmPaymentAsync(PendingOrder sent)
    {
        await _op.WaitAsync().ConfigureAwait(false);
        try
        {
            var cur = await _store.GetAsync(sent.OrderId).ConfigureAwait(false);
            // A record already gone counts as delivered.
            if (cur is null) return true;
            if (cur.Revision != sent.Revision) return false;
            await _store.DeleteAsync(sent.OrderId).ConfigureAwait(false);
            return true;
        }
        finally { _op.Release(); }
    }

    private Task NoteRetryAsync(PendingOrder order, string error) => LockedAsync(async () =>
    {
        // Re-reads the current record so concurrent edits survive; Revision stays unchanged, so
        // the confirm checks still match.
        var cur = await _store.GetAsync(order.OrderId).ConfigureAwait(false);
        if (cur is not null)
            await _store.UpsertAsync(cur with { Attempts = cur.Attempts + 1, LastError = error }).ConfigureAwait(false);
    });

    private Task QuarantineAsync(PendingOrder order, string error) => LockedAsync(async () =>
    {
        // Sets the Quarantine text, which takes the record out of later drains once IsQuarantined
        // reflects it, and counts the attempt.
        var cur = await _store.GetAsync(order.OrderId).ConfigureAwait(false);
        if (cur is not null)
            await _store.UpsertAsync(cur with { Quarantine = error, LastError = error, Attempts = cur.Attempts + 1 }).ConfigureAwait(false);
    });

    /// <summary>
    /// Runs body under the same _op lock as the public mutations, for the drain's store writes.
    /// </summary>
    private async Task LockedAsync(Func<Task> body)
    {
        await _op.WaitAsync().ConfigureAwait(false);
        try { await body().ConfigureAwait(false); } finally { _op.Release(); }
    }
}

/// <summary>The small shared "parse the payload, call the import, decide outcome" mechanics
/// used to drain the queue.</summary>
public static class OfflineOrderSync
{
    /// <summary>Parse a pending import body into a JSON object. Returns the error text instead when
    /// the body is not a JSON object.</summary>
    public static (JsonObject?, string?) ParseBody(string body)
    {
        try
        {
            // Valid JSON that is not an object, such as an array, a number or null, yields the
            // fixed error text; malformed JSON yields the parser's message.
            return JsonNode.Parse(body) is JsonObject obj
                ? (obj, null)
                : (null, "payload is not a JSON object");
        }
        catch (System.Text.Json.JsonException e)
        {
            return (null, e.Message);
        }
    }

    /// <summary>Drain an OfflineOrderQueue: Create → <paramref name="createOrder"/>, Payment →
    /// <paramref name="updateOrder"/>. <paramref name="stopOn"/>: pass
    /// <c>null</c>/always-true to stop on the first Retry; pass a predicate to keep sending past it.</summary>
    public static Task<DrainResult> DrainAsync(OfflineOrderQueue queue,
                                               OrderSignalWrite createOrder,
                                               OrderSignalWrite updateOrder,
                                               Func<SyncOutcome.Retry, bool>? stopOn = null) =>
        queue.DrainAsync(async op =>
        {
            // Payment ops parse PaymentJson and creates parse PayloadJson, matching the op sent to
            // updateOrder or createOrder.
            var (obj, err) = ParseBody(op is PendingOp.Payment p ? p.PaymentJson : op.Order.PayloadJson);
            // An unparseable body is quarantined rather than retried, since the same text would
            // fail again on every drain.
            if (obj is null) return new SyncOutcome.Quarantine(err ?? "unreadable payload");
            var res = op is PendingOp.Payment
                ? await updateOrder(op.Order.DomainFolder, op.Order.OrderId, obj).ConfigureAwait(false)
                : await createOrder(op.Order.DomainFolder, op.Order.OrderId, obj).ConfigureAwait(false);
            // A failed write becomes a Retry; the cast gives both branches the common SyncOutcome
            // type.
            return res.Success ? (SyncOutcome)SyncOutcome.Delivered.Instance : new SyncOutcome.Retry(res.Error ?? "sync failed");
        }, stopOn);
}

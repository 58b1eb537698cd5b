/*
 * Adds refund recovery, order log appends, operator credentials and line-move helpers to the POS
 * order controller. Refund sagas live in an optional store on the settings object. Unfinished ones
 * can be listed for the current owner and location, resumed one at a time or in bulk once the
 * registry has accepted them, or discarded while neither accepted nor running. Saga writes and
 * removals report store failures through the OnError hook and do not abort the calling flow.
 * Permissions are loaded once and then served from a cached field.
 */
using System.Text.Json.Nodes;
using Garvora.Core;
using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;
using Garvora.Pos.Printing;
using Garvora.Pos.Sync;
using Garvora.Pos.Taking;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>
    /// Builds the refund key from the kind and sale id, and the refundable minor amount from the
    /// remaining quantity of each line index. It passes both, with the preview flag, to the stored
    /// value refund closer under the current owner.
    /// </summary>
    public async Task<StoredValueRefundQuote> StoredValueRefundAsync(
        string locationId,
        Receipt sale,
        StoredValueKind kind,
        IReadOnlyDictionary<int, double> remainingByIdx,
        bool preview,
        CancellationToken ct = default)
    {
        var owner = await OwnerAsync(ct);
        return await _svRefund.CloseAsync(
            owner, locationId, kind,
            StoredValueRefund.RefundKey(kind, sale.Id),
            StoredValueRefund.RefundableMinor(sale, remainingByIdx),
            preview, ct);
    }
    /// <summary>
    /// A missing store and a failed read both return an empty list, so callers cannot tell "no
    /// sagas" from "store unreadable". Cancellation still propagates.
    /// </summary>
    public async Task<IReadOnlyList<RefundSaga>> UnfinishedRefundsAsync(string locationId, CancellationToken ct = default)
    {
        var store = _s.RefundSagas;
        if (store is null)
            return [];
        // Only sagas of the live owner at this location that are not yet complete are returned.
        var owner = await _s.OwnerId(ct);
        try
        {
            return [.. store.All().Where(x =>
                x.OwnerId == owner && x.LocationId == locationId && !x.Complete)];
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "refund sagas read failed");
            return [];
        }
    }
    /// <summary>
    /// Returns null when the saga is missing or complete, or unaccepted while acceptedOnly is set.
    /// It also returns null when the saga belongs to a different owner than the live one, or when
    /// another run of it is already in flight. Otherwise it returns the outcome of running the
    /// saga.
    /// </summary>
    public async Task<RefundOutcome?> ResumeRefundAsync(
        string sagaId, bool acceptedOnly = false, CancellationToken ct = default)
    {
        var saga = _s.RefundSagas?.Get(sagaId);
        if (saga is null || saga.Complete)
            return null;
        if (acceptedOnly && !saga.RegistryAccepted)
            return null;
        var owner = saga.OwnerId;
        var live = await _s.OwnerId(ct);
        if (owner != live)
            return null;
        try
        {
            return await RunRefundSagaAsync(saga, ct);
        }
        catch (RefundInFlightException)
        {
            return null;
        }
    }
    /// <summary>
    /// Resumes only registry-accepted sagas. A failure on one saga is reported and the loop moves
    /// on, so one bad saga does not block the rest. Cancellation stops the whole pass.
    /// </summary>
    public async Task ResumeAcceptedRefundsAsync(string locationId, CancellationToken ct = default)
    {
        foreach (var saga in await UnfinishedRefundsAsync(locationId, ct))
        {
            if (!saga.RegistryAccepted)
                continue;
            try
            {
                await ResumeRefundAsync(saga.Id, acceptedOnly: true, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _o.OnError?.Invoke(ex, "refund resume failed");
            }
        }
    }
    /// <summary>
    /// Refuses with false when the saga is absent, accepted by the registry, or currently tracked
    /// as in flight. Unlike RemoveSaga, store exceptions here reach the caller.
    /// </summary>
    public bool DiscardRefund(string sagaId)
    {
        var store = _s.RefundSagas;
        if (store?.Get(sagaId) is not { } saga)
            return false;
        if (saga.RegistryAccepted || _refundsInFlight.ContainsKey(sagaId))
            return false;
        store.Remove(sagaId);
        return true;
    }
    /// <summary>
    /// Looks up a delivery line only for refunds tied to an order that still have a positive fiscal
    /// residual. The fetch is bounded by MergedCanonTimeout on a token linked to the caller's.
    /// </summary>
    private async Task<FiscalDeliveryLine?> RefundDeliveryLineAsync(Receipt refund, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(refund.OrderId) || PosReceiptIssuer.RefundFiscalResidualMinor(refund) <= 0)
            return null;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(MergedCanonTimeout);
            var details = await _orders.FetchOrderDetailsAsync(_orders.OrderFolder(refund.LocationId), refund.OrderId, cts.Token);
            return PosReceiptIssuer.RefundDeliveryOf(details, Texts.DeliveryLine);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return null;
        }
    }
    /// <summary>
    /// Rebuilds a pending refund receipt from a saga. With the original sale kept, ReceiptsMath
    /// derives it from the quantity per line index; ToDictionary throws if two items share an Idx.
    /// Without the sale, it builds a flat receipt whose total is the negated saga amount. The
    /// cashier gets an empty sub when no actor is known.
    /// </summary>
    private Receipt ProvisionalRefund(RefundSaga saga)
    {
        var a = Actor();
        var cashier = a is null ? new CashierRef("", null) : new CashierRef(a.Value.Sub, a.Value.Name);
        var byIdx = saga.Items.ToDictionary(l => l.Idx, l => l.Qty);
        return saga.Sale is { } original
            ? ReceiptsMath.ProvisionalRefund(
                original, byIdx, saga.Full, saga.HadPriorRefunds,
                saga.RefundOpId, ReceiptWire.Wire(saga.Method),
                saga.ShiftId, saga.Reason, saga.Audit, cashier, saga.CreatedAt)
            : new Receipt
            {
                Id = saga.RefundOpId,
                Type = "refund",
                LocationId = saga.LocationId,
                ShiftId = saga.ShiftId,
                Cashier = cashier,
                IssuedAt = saga.CreatedAt,
                Date = saga.CreatedAt.Length >= 10 ? saga.CreatedAt[..10] : saga.CreatedAt,
                Total = -saga.Amount,
                PayMethod = ReceiptWire.Wire(saga.Method),
                OriginalReceiptId = saga.OriginalReceiptId,
                Reason = saga.Reason,
                Audit = saga.Audit,
                Pending = true,
            };
    }
    /// <summary>
    /// Returns the same saga so callers can persist and keep using it in one expression.
    /// </summary>
    private RefundSaga PersistSaga(RefundSaga saga)
    {
        try { _s.RefundSagas?.Save(saga); }
        catch (Exception ex) when (ex is not OperationCanceledException) { _o.OnError?.Invoke(ex, "refund saga write failed"); }
        return saga;
    }
    private void RemoveSaga(string id)
    {
        try { _s.RefundSagas?.Remove(id); }
        catch (Exception ex) when (ex is not OperationCanceledException) { _o.OnError?.Invoke(ex, "refund saga remove failed"); }
    }
    public Task<Receipt> RecordBackfillReceiptAsync(RecordReceiptInput input, CancellationToken ct = default)
    {
        return _receipts.RecordReceiptAsync(input, ct);
    }
    public async Task<SignalResult> AppendPosLogAsync(
        string domainFolder,
        string orderId,
        JsonObject entry,
        JsonObject? extra = null,
        CancellationToken ct = default)
    {
        IReadOnlyList<JsonNode?> prev;
        try
        {
            var details = await _orders.FetchOrderDetailsAsync(domainFolder, orderId, ct);
            // Nodes are deep-cloned because a JsonNode can have only one parent, and adding the
            // fetched nodes to a new array directly would throw.
            prev = [.. (details.PosLog ?? new JsonArray()).Select(n => n?.DeepClone())];
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An unreadable order is not written, so the existing log is kept intact.
            throw;
        }
        var stamped = new JsonObject
        {
            ["at"] = NowIso(),
            ["source"] = "pos",
        };
        var actor = Actor();
        if (actor is not null)
        {
            var by = new JsonObject { ["sub"] = actor.Value.Sub };
            if (!string.IsNullOrWhiteSpace(actor.Value.Name))
                by["name"] = actor.Value.Name;
            stamped["by"] = by;
        }
        stamped["station"] = _s.StationId;
        // Entry keys are copied after the stamp fields, so an entry carrying "at", "source", "by"
        // or "station" overrides the stamped value.
        foreach (var (key, value) in entry)
            stamped[key] = value?.DeepClone();
        var fields = new JsonObject
        {
            ["posLog"] = new JsonArray([.. prev, stamped]),
        };
        // Extra fields go out in the same update as the log. An extra key named "posLog" would
        // replace the appended array.
        if (extra is not null)
            foreach (var (key, value) in extra)
                fields[key] = value?.DeepClone();
        return await _orders.Actions.UpdateOrderFieldsAsync(domainFolder, orderId, fields, ct);
    }
    public async Task<PosPermissionsConfig> LoadPosPermissionsAsync(CancellationToken ct = default)
    {
        // After the first load, the cached config is returned without calling the loader again.
        if (_permissions is not null)
            return _permissions;
        _permissions = _s.Permissions is { } load
            ? await load(ct)
            : PosPermissions.Parse(null);
        return _permissions;
    }
    public Task<PinOperator?> VerifyPinAsync(string pin, CancellationToken ct = default)
    {
        return _pins.VerifyPinAsync(pin, ct);
    }
    public Task<PinOperator?> VerifyBadgeAsync(string badge, CancellationToken ct = default)
    {
        return _pins.VerifyBadgeAsync(badge, ct);
    }
    public Task SetStaffPinAsync(string targetSub, string pin, string managerTicket, CancellationToken ct = default)
    {
        return _pins.SetPinAsync(targetSub, pin, managerTicket, ct);
    }
    public Task SetStaffBadgeAsync(string targetSub, string badge, string managerTicket, CancellationToken ct = default)
    {
        return _pins.SetBadgeAsync(targetSub, badge, managerTicket, ct);
    }
    public void SetActiveOperator(PinOperator? op)
    {
        ActiveOperator.Value = op;
    }
    public void StartExchange(string? receiptId)
    {
        ExchangeForReceiptId.Value = receiptId;
    }
    public Func<string, Task<ReceiptApproval>>? MoveApproval { get; set; }
    /// <summary>
    /// Fetch failures other than cancellation are treated like a missing order and give no movable
    /// lines with a NotFound block.
    /// </summary>
    public async Task<MoveSource> LoadMoveSourceAsync(OrderSummary o, CancellationToken ct = default)
    {
        JsonObject? canon;
        try
        {
            canon = await _orders.FetchOrderCanonAsync(_orders.OrderFolder(o.LocationId), o.OrderId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            canon = null;
        }
        return canon is null
            ? new MoveSource([], MergeBlock.NotFound)
            : new MoveSource(LineTransfer.MovableLines(canon), LineTransfer.SourceBlock(canon));
    }
    /// <summary>
    /// Targets are computed from the orders already held in memory and the code cache; nothing is
    /// fetched.
    /// </summary>
    public MoveTargets MoveTargetsFor(OrderSummary o) =>
        MoveTargetsLogic.Targets(o, _orders.Orders.Orders, _codeCache);
}

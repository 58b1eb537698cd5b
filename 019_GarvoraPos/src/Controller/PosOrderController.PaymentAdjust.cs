using System.Text.Json.Nodes;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Money.PaymentAdjust;
using RolePermissions = Garvora.Pos.Permissions.RolePermissions;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>
    /// The order's canon for the adjust-and-pay approval. Null = the
    /// order is unreadable, the consumer withholds the adjustment.
    /// </summary>
    public Task<JsonObject?> PaymentAdjustOrderAsync(string locationId, string orderId, CancellationToken ct = default)
        => CanonOrNullAsync(_orders.OrderFolder(locationId), orderId, ct);

    /// <summary>
    /// Sends the adjustment op as the order file's paymentAdjustOp field.
    /// False when the write gate, writer trust or the signal refuses, or
    /// the send fails.
    /// </summary>
    public async Task<bool> PaymentAdjustSendAsync(string locationId, string orderId, JsonObject op, CancellationToken ct = default)
    {
        // The gate and writer trust both refuse with a plain false and no report.
        if (PosWriteGate.Current.Refuses(PosWritePoint.OrderSignal, nameof(PaymentAdjustSendAsync)))
            return false;
        if (!await _orders.EnsureWriterTrustAsync())
            return false;
        try
        {
            // The op is deep-cloned because a JsonNode can have only one parent. Adding the
            // caller's op directly would throw if it already sits in another object, and would
            // take it from the caller.
            var r = await _orders.Actions.UpdateOrderFieldsAsync(
                _orders.OrderFolder(locationId), orderId,
                new JsonObject { ["paymentAdjustOp"] = op.DeepClone() }, ct);
            // A refused write is reported with the sync error, or with "signal refused" when there
            // is none.
            if (!r.Success)
                _o.OnError?.Invoke(new InvalidOperationException(
                    r.Error ?? "signal refused"), "payment adjust signal refused");
            return r.Success;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _o.OnError?.Invoke(e, "payment adjust signal failed"); return false;
        }
    }

    /// <summary>
    /// Posts the adjustment's receipt mirror. False when the write gate
    /// refuses or the post fails (reported).
    /// </summary>
    public async Task<bool> PaymentAdjustMirrorAsync(JsonObject body, CancellationToken ct = default)
    {
        if (PosWriteGate.Current.Refuses(PosWritePoint.Receipt, nameof(PaymentAdjustMirrorAsync)))
            return false;
        // True means only that the POST did not throw. The response body is not read.
        try { await _s.Post("/receipts", body, ct); return true; }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _o.OnError?.Invoke(e, "payment adjust receipt mirror failed");
            return false;
        }
    }

    /// <summary>The operator shape of the approval.</summary>
    public AdjustOperator PaymentAdjustOperatorOf(RolePermissions? perm, string? sub)
        => new(sub, perm is not null && PosPaymentAdjust.Right(
            perm.CanAdjustPayment, perm.CanApprove));

    // -- The cross-device adjustment debts --
    /// <summary>The location's open debts.</summary>
    public IReadOnlyList<PaymentAdjustDebt> PaymentAdjustDebts(string? locationId)
    {
        var store = _s.PaymentAdjustDebts;
        // With no store or no location, the result is an empty list and nothing is reported.
        if (store is null || string.IsNullOrEmpty(locationId))
            return [];
        // Only IO and access errors are absorbed as an empty list. Any other exception propagates.
        try { return store.Of(locationId); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _o.OnError?.Invoke(e, "payment adjust debts read failed");
            return [];
        }
    }

    /// <summary>Publish a settlement debt; false = the store failed (reported).</summary>
    public bool SavePaymentAdjustDebt(PaymentAdjustDebt debt)
    {
        var store = _s.PaymentAdjustDebts;
        // Without a store, the save fails silently and nothing is reported.
        if (store is null) return false;
        try { store.Save(debt); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _o.OnError?.Invoke(e, "payment adjust debt save failed");
            return false;
        }
    }

    /// <summary>Settlement landed: close a debt.</summary>
    public void RemovePaymentAdjustDebt(string opId)
    {
        // Removal is best effort. With no store nothing happens, and IO or access errors are
        // reported, not thrown.
        try { _s.PaymentAdjustDebts?.Remove(opId); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _o.OnError?.Invoke(e, "payment adjust debt remove failed");
        }
    }
}

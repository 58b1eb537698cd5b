/*
 * Pays the cash part of a refund out of the drawer and records every step on the refund saga
 * through PersistSaga. The saga is marked Sending before any call. It then becomes Done, Queued or
 * Failed, depending on whether the shift journal applied the pay-out, queued it offline or failed.
 * When no journal is available, the result depends on whether the shift service accepted the
 * movement. Applied and queued pay-outs also store the resulting shift through RememberShiftAsync.
 */
using Garvora.Orders.RuSale;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Membership;
using Garvora.Pos.Sync;
using Garvora.Pos.Taking;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{

    /// <summary>
    /// Pays a refund's cash out of the drawer: through the shift journal when there is one
    /// (applied, queued offline or failed), otherwise straight to the shift service. Each outcome
    /// is persisted on the saga.
    /// </summary>
    private async Task<RefundSaga> PayOutRefundCashAsync(RefundSaga saga, CancellationToken ct)
    {
        // An already settled cash step returns the saga untouched, without any call.
        if (saga.CashSettled) return saga;
        // A stored amount wins; otherwise the magnitude of the refund total is used, so a
        // Refund.Total of -350 pays out 350.
        var amount = saga.CashAmount > 0 ? saga.CashAmount : Math.Abs(saga.Refund.Total);
        // Persisting Sending and the resolved amount before the call leaves a record of an
        // in-flight pay-out if the process stops mid-call.
        saga = PersistSaga(saga with { Cash = RefundStep.Sending, CashAmount = amount });
        var note = Texts.Refund + " #" + saga.ShownNumber.ToString(CultureInfo.InvariantCulture);
        if (_s.ShiftJournal?.Invoke() is { } journal)
        {
            ShiftJournal.Result result;
            try
            {
                // The saga's CashOpId is passed on both the journal path and the direct path, so a
                // retry sends the same value.
                result = await journal.MovementAsync(saga.LocationId, saga.ShiftId,
                    CashMovementTypes.Wire(CashMovementType.PayOut), amount, note, null, ct, saga.CashOpId, null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A thrown error is folded into a Failed result so that it goes through the same
                // branch below.
                result = new ShiftJournal.Result.Failed(null, ex.Message);
            }
            switch (result)
            {
                case ShiftJournal.Result.Applied applied:
                    if (CashShiftClient.ParseShiftResponse(applied.Body) is { } shift)
                        await RememberShiftAsync(saga.LocationId, shift, ct);
                    return PersistSaga(saga with { Cash = RefundStep.Done, CashCode = null });
                case ShiftJournal.Result.Pending pending:
                    // A queued pay-out is also applied to the local shift through
                    // MovedOfflineAsync with the journal's operation id, so the remembered shift
                    // already includes it.
                    var offline = await MovedOfflineAsync(saga.LocationId, saga.ShiftId, pending.OperationId,
                        CashMovementType.PayOut, amount, note, ct, null);
                    await RememberShiftAsync(saga.LocationId, offline, ct);
                    return PersistSaga(saga with { Cash = RefundStep.Queued, CashCode = null });
                case ShiftJournal.Result.Failed failed:
                    _o.OnError?.Invoke(new ShiftCommandException(failed.Code), "refund pay_out failed");
                    return PersistSaga(saga with { Cash = RefundStep.Failed, CashCode = failed.Code });
            }
        }
        // Reached when no shift journal is available.
        try
        {
            var moved = await _shifts.AddMovementAsync(saga.LocationId, saga.ShiftId, CashMovementType.PayOut,
                amount, note, saga.CashOpId, ct, null);
            await RememberShiftAsync(saga.LocationId, moved, ct);
            return PersistSaga(saga with { Cash = RefundStep.Done, CashCode = null });
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The catch filter lets a cancellation through only when ct itself was cancelled. Any
            // other cancellation counts as a failure and stores the exception message as CashCode.
            _o.OnError?.Invoke(ex, "refund pay_out failed");
            return PersistSaga(saga with { Cash = RefundStep.Failed, CashCode = ex.Message });
        }
    }
}

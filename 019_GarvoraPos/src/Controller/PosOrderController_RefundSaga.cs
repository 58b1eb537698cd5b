/*
 * Saves the in-progress ticket as a local draft and carries out a refund as two separately tracked
 * effects: a cash pay-out and a fiscal refund. RefundSaleAsync builds a RefundSaga, saves it, and
 * hands it to RunRefundSagaAsync. The cash and fiscal phases each return at once if their step is
 * already settled. Otherwise each marks its step Sending and persists before any outside call,
 * then persists the final step with an error code where one exists. The saga is updated through
 * `with` expressions, so each phase returns its newest copy and that copy must be carried forward.
 */
using System.Globalization;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;
using Garvora.Sync;
using Garvora.Sync.Autonomy;

namespace Garvora.Pos.Controller
{
    // Refund as a saga: the cash payout and the fiscal refund are independent
    // pending effects, each persisted with its own step so it can be resumed.
    public sealed partial class PosOrderController
    {
        /// <summary>Persist the in-flight ticket to the local draft store so the operator
        /// reopens the SAME check after closing the register. A failed save is reported,
        /// never thrown.</summary>
        public async Task SaveTicketDraftAsync(TakingUi t, CancellationToken ct)
        {
            // With no draft store or no location on the ticket there is nothing to save, and the
            // method returns without reporting anything.
            if (_s.Drafts is not { } drafts || t.Location is not { } loc) return;
            string? ownerId;
            try
            {
                ownerId = await _s.OwnerId(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ownerId = null;
            }
            // The draft is only built once an owner is known.
            if (ownerId is null) return;
            // Notes are kept only if the operator changed them. Guests are kept only if changed
            // and the ticket has at least one line or a target order, so a guest count edited on
            // an empty new ticket is saved as null.
            var draft = new TicketDraft
            {
                OwnerId = ownerId,
                LocationId = loc.Id,
                TableId = t.Table?.Id,
                TargetOrderId = t.TargetOrder?.OrderId,
                Lines = t.Lines,
                OrderNotes = t.NotesChanged ? t.OrderNotes : null,
                Guests = t.GuestsChanged && (t.Lines.Count > 0 || t.TargetOrder is not null)
                    ? t.Guests : null,
                SavedAtMs = _time.GetUtcNow().ToUnixTimeMilliseconds()
            };
            try
            {
                await drafts.SaveAsync(draft, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _o.OnError?.Invoke(ex, "ticket draft save failed");
            }
            // PendingDraft is updated whether or not the save above succeeded, and an empty draft
            // clears it to null.
            PendingDraft.Value = draft.IsEmpty() ? null : draft;
        }

        /// <summary>Build a refund saga with a fresh id, persist it, then drive its
        /// pending effects.</summary>
        public async Task<RefundOutcome> RefundSaleAsync(string locationId, string? shiftId,
            string? originalReceiptId, Receipt? sale, IReadOnlyDictionary<int, double> qtyByIdx,
            bool full, bool hadPriorRefunds, string? reason, ReceiptPayMethod method,
            bool? restock, ReceiptAudit? audit, CancellationToken ct)
        {
            // The write gate is checked before any saga is built or saved.
            PosWriteGate.Current.Ensure(PosWritePoint.Refund, nameof(RefundSaleAsync));
            // With no sale the amount is 0, and AmountMinor is also 0 because there is no currency
            // to convert with.
            var amount = sale is null ? 0d : ReceiptsMath.RefundTotal(sale, qtyByIdx, full, hadPriorRefunds);
            var saga = new RefundSaga
            {
                Id = Uuid7.Generate(_time.GetUtcNow().ToUnixTimeMilliseconds()),
                OwnerId = await OwnerAsync(ct),
                LocationId = locationId,
                ShiftId = shiftId,
                OriginalReceiptId = originalReceiptId,
                Sale = sale,
                HadPriorRefunds = hadPriorRefunds,
                Items = [.. qtyByIdx.OrderBy(kv => kv.Key).Select(kv => new RefundLineInput(kv.Key, kv.Value))],
                Full = full,
                Reason = reason,
                Method = method,
                Restock = restock,
                Audit = audit,
                Amount = amount,
                AmountMinor = sale is null ? 0L : PosMoneyIntents.ToMinor(amount, sale.Currency),
                CreatedAt = NowIso(),
                // Only a cash refund moves money out of the drawer.
                Cash = method == ReceiptPayMethod.Cash ? RefundStep.Todo : RefundStep.Skipped
            };
            // The saga is saved before any effect runs. If no saga store exists, the refund still
            // runs but leaves no record to resume from.
            _s.RefundSagas?.Save(saga);
            return await RunRefundSagaAsync(saga, ct);
        }

        /// <summary>The cash effect: a pay-out on the refund's shift. Journal first
        /// (applied, or queued offline), else the direct shift client.</summary>
        async Task<RefundSaga> RefundCashPhaseAsync(RefundSaga saga, CancellationToken ct)
        {
            if (saga.CashSettled) return saga;
            // On a resumed attempt the amount stored earlier is reused. Otherwise it is the
            // absolute refund total, so a Total of -12.50 pays out 12.50.
            var amount = saga.CashAmount > 0d ? saga.CashAmount : Math.Abs(saga.Refund.Total);
            // Sending is persisted before contacting anything, so an interruption leaves a visible
            // in-flight step. Every attempt passes the same CashOpId.
            saga = PersistSaga(saga with { Cash = RefundStep.Sending, CashAmount = amount });
            var note = Texts.Refund + " #" + saga.ShownNumber.ToString(CultureInfo.InvariantCulture);
            var journal = _s.ShiftJournal?.Invoke();
            if (journal is not null)
            {
                ShiftJournal.Result result;
                try
                {
                    result = await journal.MovementAsync(saga.LocationId, saga.ShiftId,
                        CashMovementTypes.Wire(CashMovementType.PayOut), amount, note, null, ct,
                        saga.CashOpId, null);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A thrown journal error is folded into a Failed result with no code, so it
                    // goes through the same Failed branch as a returned failure.
                    result = new ShiftJournal.Result.Failed(null, ex.Message);
                }
                switch (result)
                {
                    case ShiftJournal.Result.Applied applied:
                    {
                        var record = CashShiftClient.ParseShiftResponse(applied.Body);
                        if (record is not null)
                            await RememberShiftAsync(saga.LocationId, record, ct);
                        return PersistSaga(saga with { Cash = RefundStep.Done, CashCode = null });
                    }
                    case ShiftJournal.Result.Pending pending:
                    {
                        // When the journal queued the movement, the shift record is built locally
                        // from the pending operation id and the step becomes Queued rather than
                        // Done.
                        var record = await MovedOfflineAsync(saga.LocationId, saga.ShiftId,
                            pending.OperationId, CashMovementType.PayOut, amount, note, ct, null);
                        await RememberShiftAsync(saga.LocationId, record, ct);
                        return PersistSaga(saga with { Cash = RefundStep.Queued, CashCode = null });
                    }
                    case ShiftJournal.Result.Failed failed:
                        _o.OnError?.Invoke(new ShiftCommandException(failed.Code), "refund pay_out failed");
                        return PersistSaga(saga with { Cash = RefundStep.Failed, CashCode = failed.Code });
                }
            }
            // Reached when there is no journal, or when the journal result matches none of the
            // three cases above.
            try
            {
                var record = await _shifts.AddMovementAsync(saga.LocationId, saga.ShiftId,
                    CashMovementType.PayOut, amount, note, saga.CashOpId, ct, null);
                await RememberShiftAsync(saga.LocationId, record, ct);
                return PersistSaga(saga with { Cash = RefundStep.Done, CashCode = null });
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _o.OnError?.Invoke(ex, "refund pay_out failed");
                return PersistSaga(saga with { Cash = RefundStep.Failed, CashCode = ex.Message });
            }
        }

        /// <summary>The fiscal effect: fiscal lines are computed once and kept on the
        /// saga, then the issuer is asked for the fiscal refund.</summary>
        async Task<(RefundSaga Saga, FiscalOutcome? Outcome)> RefundFiscalPhaseAsync(RefundSaga saga, CancellationToken ct)
        {
            if (saga.FiscalSettled) return (saga, null);
            // Fiscal lines are computed only when the saga has none yet, so a resumed saga reuses
            // the stored lines and total. The copy is persisted at the next PersistSaga below.
            if (saga.FiscalLines is null)
            {
                var refund = saga.Refund;
                var serviceLine = Texts.FiscalServiceLine;
                var delivery = await RefundDeliveryLineAsync(saga.Refund, ct);
                var (lines, totalMinor) = PosReceiptIssuer.RefundFiscalLines(refund, serviceLine, delivery);
                saga = saga with { FiscalLines = lines, FiscalTotalMinor = totalMinor };
            }
            var fiscalLines = saga.FiscalLines;
            // A refund with no fiscal lines needs no fiscal document and is marked Skipped.
            if (fiscalLines.Count == 0)
                return (PersistSaga(saga with { Fiscal = RefundStep.Skipped }), null);
            saga = PersistSaga(saga with { Fiscal = RefundStep.Sending });
            FiscalOutcome outcome;
            try
            {
                outcome = await _issuer.FiscalRefundAsync(saga.LocationId, saga.FiscalOpId, fiscalLines,
                    saga.Method == ReceiptPayMethod.Cash ? "cash" : "card", saga.FiscalTotalMinor, 20000, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                outcome = new FiscalOutcome(false, false, ex.Message, null, null);
            }
            if (outcome.Ok)
                return (PersistSaga(saga with
                {
                    Fiscal = RefundStep.Done, FiscalCode = null, FiscalReceiptNo = outcome.ReceiptNo
                }), outcome);
            // A cloud skip while only the LAN bridge is wired means the bridge was unreachable.
            if (outcome.Skipped && (outcome.Via != "cloud" || _s.Fiscal.LanSale is null || _s.Fiscal.Cloud is not null))
                return (PersistSaga(saga with { Fiscal = RefundStep.Skipped, FiscalCode = null }), outcome);
            if (outcome.Skipped)
                return (PersistSaga(saga with { Fiscal = RefundStep.Failed, FiscalCode = "bridge_unreachable" }), outcome);
            // A failure that is neither ok nor skipped is recorded as Uncertain with the issuer's
            // error, not as Failed.
            _o.OnError?.Invoke(new InvalidOperationException(outcome.Error ?? "fiscal refund failed"),
                "fiscal refund uncertain");
            return (PersistSaga(saga with { Fiscal = RefundStep.Uncertain, FiscalCode = outcome.Error }), outcome);
        }
    }
}

using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

// The POS order controller the terminal's handlers call. Partial because its paths are grouped by concern and share the instance's state.
public sealed partial class PosOrderController : IAsyncDisposable
{

    // Drives a recorded refund's remaining legs — registry record, risk row, cash, fiscal receipt — as a resumable saga; a completed saga is removed.
    private async Task<RefundOutcome> RunRefundSagaAsync(RefundSaga saga, CancellationToken ct)
    {
        // A second drive of the same refund while one is in flight is refused.
        if (!_refundsInFlight.TryAdd(saga.Id, 0))
            throw new RefundInFlightException(saga.Id);
        try
        {
            // The registry record first.
            saga = await RefundRegistryPhaseAsync(saga, ct);
            // The risk row once, marked on the persisted saga.
            if (!saga.RiskRecorded)
            {
                var refund = saga.Refund;
                // The total is passed as an absolute value. With no reason given, the shown number
                // is used as the note, for example "#42".
                RecordRisk("refund", saga.LocationId, Math.Abs(refund.Total),
                    string.IsNullOrWhiteSpace(saga.Reason) ? $"#{saga.ShownNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : saga.Reason,
                    refund.OrderId, refund.OrderNumber, refund.Id,
                    saga.Audit?.Approval is { } approval
                        ? new Garvora.Pos.Money.ReceiptApproval { BySub = approval.BySub, ByName = approval.ByName }
                        : null,
                    0, saga.Reason);
                // Persisted before the cash leg, so a resumed saga skips the risk row instead of
                // recording it twice.
                saga = PersistSaga(saga with { RiskRecorded = true });
            }
            // Each phase returns the updated saga, and the next phase must start from that value.
            saga = await RefundCashPhaseAsync(saga, ct);
            (saga, var outcome) = await RefundFiscalPhaseAsync(saga, ct);
            // An incomplete saga is kept so a later drive can resume from its last persisted leg.
            if (saga.Complete)
                RemoveSaga(saga.Id);
            return new RefundOutcome(saga.Refund, outcome, saga);
        }
        finally
        {
            // Released in `finally` so a failing leg does not leave the refund blocked from a
            // later resume.
            _refundsInFlight.TryRemove(saga.Id, out _);
        }
    }

    // Sends the cart's lines and any changed order fields. A send the cloud refuses stays local, and `UnsentCount` names what is left.
    public async Task<SubmitResult> SubmitAsync(LocationInfo loc, OrderSummary? target, TakingUi t,
       CancellationToken ct)
    {
        if (t.Lines.Count == 0 && !t.FieldsChanged) return SubmitResult.None;
        // Clears the previous error and unsent count before this attempt.
        Taking.Value = t with { Submitting = true, Error = null, UnsentCount = 0 };
        // A send the cloud would discard is refused up front.
        if (!await _orders.EnsureWriterTrustAsync())
        {
            SetTaking(x => x with { Submitting = false, Error = _orders.NoStaffAccessText });
            return SubmitResult.None;
        }
        // Where alcohol marking applies, lines the remote sale cannot take are refused before sending.
        if (RuSaleGate.IsRuMarkingCountry(loc.Country))
        {
            var ru = (await _s.Products.InventoryIndexAsync(ct)).Ru;
            var remote = AlcoholRemoteSale.RefusedLines(
                t.Lines.Select(l => new RuSaleLine(l.ItemId, l.VariantId, l.Name)), ru, true,
                AlcoholRemoteSale.Of(target));
            // One refused line blocks the whole send; no line is sent.
            if (remote.Count > 0)
            {
                SetTaking(x => x with { Submitting = false, Error = Texts.RuTapeRefused });
                return SubmitResult.None;
            }
        }
        // One stamp is shared by every line in this send and is recorded as the sent lines'
        // `AddedAt`, so they share one time.
        var sentStamp = NowIso();
        var send = await DraftSend.SendAsync(t.Lines, (l, c) => SendOneAsync(loc, target, l, sentStamp, c), ct);
        // Once every line is sent, changed fields go in one field update; a refused update leaves them unsent.
        bool fieldsAccepted = true;
        // Fields are sent only after every line has gone. After a partial line send, the fields
        // stay dirty for the next submit.
        if (send.AllSent && t.FieldsChanged)
        {
            var patch = new JsonObject();
            if (t.NotesChanged) patch["notes"] = t.OrderNotes?.Trim() ?? "";
            if (t.GuestsChanged && t.Guests is { } guests) patch["guests"] = guests;
            if (t.TabNameChanged) patch["tabName"] = t.TabName?.Trim() ?? "";
            if (t.OrderTypeChanged) PutOrderTypeFields(patch, t);
            if (t.GuestAllergyChanged) patch["guestAllergy"] = Garvora.Core.Orders.GuestAllergies.ToJson(t.GuestAllergy);
            Garvora.Pos.OrderKitchen.PosKitchenRush.PutPatch(patch, t, NowIso());
            patch["updatedAt"] = NowIso();
            fieldsAccepted = (await _orders.Actions.UpdateOrderFieldsAsync(loc.S3Prefix!, target!.OrderId, patch, ct)).Success;
        }
        // The stored values are taken after the awaits rather than from `t`, so changes made
        // during the send are kept.
        var next = T;
        var updated = next with
        {
            Submitting = false,
            Lines = DraftSend.Remaining(next.Lines, send.Sent),
            SentLines = DraftSend.MergeSent(next.SentLines, [.. send.Sent
                .Select(l => l with { AddedAt = sentStamp })]),
            // The sent field values clear their dirty flags; a refused field update keeps them dirty to retry.
            SentNotes = send.AllSent && t.NotesChanged && fieldsAccepted ? t.OrderNotes : next.SentNotes,
            SentGuests = send.AllSent && t.GuestsChanged && fieldsAccepted ? t.Guests : next.SentGuests,
            SentTabName = send.AllSent && t.TabNameChanged && fieldsAccepted ? t.TabName : next.SentTabName,
            SentOrderType = send.AllSent && t.OrderTypeChanged && fieldsAccepted ? t.OrderType : next.SentOrderType,
            SentCustomOrderType = send.AllSent && t.OrderTypeChanged && fieldsAccepted ? t.CustomOrderType : next.SentCustomOrderType,
            SentGuestAllergy = send.AllSent && t.GuestAllergyChanged && fieldsAccepted ? t.GuestAllergy : next.SentGuestAllergy,
            SentKitchenRush = send.AllSent && t.KitchenRushChanged && fieldsAccepted ? t.KitchenRush : next.SentKitchenRush,
        };
        // Nothing left local and no fields dirty closes the cart and refreshes.
        if (updated.Lines.Count == 0 && !updated.FieldsChanged)
        {
            // The count is reset before closing, so no stale unsent count survives.
            Taking.Value = updated with { UnsentCount = 0, Error = null };
            CloseTaking();
            LaunchRefresh(RefreshAfterAppend);
            // The order id is returned only when the cart fully cleared.
            return new SubmitResult(target!.OrderId, false);
        }
        var count = DraftSend.NewCount(updated.Lines);
        // When lines remain but none count as new, the flash error is shown instead of a count.
        Taking.Value = updated with { UnsentCount = count, Error = count == 0 ? Texts.FlashActionFailed : null };
        // What is left is persisted so a later submit can retry it.
        await SaveTicketDraftAsync(T, ct);
        return SubmitResult.None;
    }
}

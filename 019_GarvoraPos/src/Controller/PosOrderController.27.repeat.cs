/*
 * Sends the unsent lines of an open taking buffer for an existing order and, once every line is
 * out, writes the changed order-level fields. It marks the buffer as submitting and checks writer
 * trust. For countries flagged by RuSaleGate it refuses restricted lines before printing each line
 * through DraftSend. It then re-reads the freshest buffer, moves the sent lines into SentLines and
 * updates each Sent* field only when that field changed, all lines were sent and the header write
 * succeeded. An emptied buffer closes the taking session; otherwise the leftover keeps an unsent
 * count and is persisted as a draft.
 */
using Garvora.Core;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Device;
using Garvora.Orders;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Print;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.Print;
using Garvora.Pos.Taking;
using Garvora.Sync;
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    private async Task<SubmitResult> SubmitPanelAsync(LocationInfo loc, OrderSummary target,
        TakingUi t, CancellationToken ct)
    {
        // With no lines and no field changes, the method returns None without touching the buffer.
        if (t.Lines.Count == 0 && !t.FieldsChanged) return SubmitResult.None;
        Taking.Value = t with { Submitting = true, Error = null, UnsentCount = 0 };
        // The session number is captured before any await, so later steps can tell whether the
        // buffer was closed or replaced in the meantime.
        var session = Interlocked.Read(ref _takingSession);
        if (!await _orders.EnsureWriterTrustAsync()) { FailSubmit(session, _orders.NoStaffAccessText); return SubmitResult.None; }
        if (RuSaleGate.IsRuMarkingCountry(loc.Country))
        {
            var ruliney = (await _s.Products.InventoryIndexAsync(ct)).Ru;
            // Any refused line fails the whole submit with the refusal text, before anything is
            // printed.
            var refused = AlcoholRemoteSale.RefusedLines(
                t.Lines.Select(l => new RuSaleLine(l.ItemId, l.VariantId, l.Name)),
                ruliney, offline: true, AlcoholRemoteSale.Of(target));
            if (refused.Count > 0) { FailSubmit(session, RuSaleGate.RefusalText(Texts.AlcoholRemoteRefused, refused)); return SubmitResult.None; }
        }
        // One timestamp is shared by every line printed in this submit.
        var sentStamp = NowIso();
        var outcome = await DraftSend.SendAsync(t.Lines,
            (line, c) => PrintDraftLineAsync(line, target.TicketLabel, target.TableName, target.Operator, sentStamp, c), ct);
        // head stays true when no field write is needed, so in that case the Sent* updates below
        // depend only on the send result.
        var head = true;
        // Field changes are written only when every line was sent; after a partial send they stay
        // pending for the next submit.
        if (outcome.AllSent && t.FieldsChanged)
        {
            var fields = new JsonObject();
            if (t.NotesChanged) fields["notes"] = t.OrderNotes?.Trim() ?? "";
            if (t.GuestsChanged && t.Guests is { } g) fields["guests"] = g;
            if (t.TabNameChanged) fields["tabName"] = t.TabName?.Trim() ?? "";
            if (t.OrderTypeChanged) PutOrderTypeFields(fields, t);
            if (t.GuestAllergyChanged) fields["guestAllergy"] = GuestAllergies.ToJson(t.GuestAllergy);
            PosKitchenRush.PutPatch(fields, t, NowIso());
            fields["updatedAt"] = NowIso();
            head = (await _orders.Actions.UpdateOrderFieldsAsync(loc.S3Prefix, target.OrderId, fields, ct)).Success;
        }
        // When the session changed during the awaits, the current buffer is left alone. The order
        // id is still returned if all lines went out.
        if (!SameTakingSession(session)) { LaunchRefresh(RefreshAfterAppend); return outcome.AllSent ? new SubmitResult(target.OrderId, Moved: false) : SubmitResult.None; }
        var step = T; // freshest open buffer
        // Remaining subtracts the sent lines from the freshest buffer, so lines added during the
        // send stay unsent.
        var next = step with { Submitting = false, Lines = DraftSend.Remaining(step.Lines, outcome.Sent) };
        next.SentLines = DraftSend.MergeSent(step.SentLines,
            [.. outcome.Sent.Select(l =>
            {
                var customSent = SentPricing.CustomMoney(l);
                var sentNote = SentDirectAmount(l);
                // The line keeps its own note when all lines went out and the step had field
                // changes or a print or kitchen flag. Otherwise the note is NonBlank of the sent
                // direct amount text and the order notes.
                return l with
                {
                    CustomAmount = customSent,
                    Note = outcome.AllSent
                        && (step.FieldsChanged || step.SendPrint || step.SendKitchen)
                        ? l.Note
                        : NonBlank(sentNote, step.OrderNotes),
                };
            })]);
        // The changed flags are read from t, the buffer as submitted; when any condition fails,
        // step's previous value is kept.
        next.SentNotes = outcome.AllSent && t.NotesChanged && head ? t.OrderNotes : step.SentNotes;
        next.SentGuests = outcome.AllSent && t.GuestsChanged && head ? t.Guests : step.SentGuests;
        next.SentTabName = outcome.AllSent && t.TabNameChanged && head ? t.TabName : step.SentTabName;
        next.SentOrderType = outcome.AllSent && t.OrderTypeChanged && head ? t.OrderType : step.SentOrderType;
        next.SentCustomOrderType = outcome.AllSent && t.OrderTypeChanged && head ? t.CustomOrderType : step.SentCustomOrderType;
        next.SentGuestAllergy = outcome.AllSent && t.GuestAllergyChanged && head ? t.GuestAllergy : step.SentGuestAllergy;
        next.SentKitchenRush = outcome.AllSent && t.KitchenRushChanged && head ? t.KitchenRush : step.SentKitchenRush;
        if (next.Lines.Count == 0 && !next.FieldsChanged)
        {
            Taking.Value = next with { UnsentCount = 0, Error = null };
            CloseTaking(); LaunchRefresh(RefreshAfterAppend);
            return new SubmitResult(target.OrderId, Moved: false);
        }
        var unsent = DraftSend.NewCount(next.Lines);
        // If none of the remaining lines is new, the buffer stays open with the action-failed text
        // as its error.
        Taking.Value = next with { UnsentCount = unsent, Error = unsent == 0 ? Texts.FlashActionFailed : null };
        await PersistDraftAsync(T, ct);
        return SubmitResult.None;
    }
}

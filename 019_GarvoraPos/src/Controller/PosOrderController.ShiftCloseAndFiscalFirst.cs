/*
 * Closes cash shifts, checks Russian alcohol sales against EGAIS rules, and confirms fiscal-first
 * payments for this controller. CloseShiftAsync takes one of three routes: a plain close when no
 * shift journal is configured, a direct close with a bounded retry when the count policy is
 * requested and allowed, and otherwise a journal close that is applied, queued offline or turned
 * into an exception. TryRuAlcoholSaleAsync caches its check per lowercased order id in
 * _egaisChecks and reads age confirmations from _ruAlcoholAgeOk. FiscalFirstConfirmAsync runs the
 * shared payment core with a pre-issued fiscal outcome and clears fiscal-first state only after a
 * successful payment.
 */
using System.Linq;
using Garvora.Core.Models;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;
using static Garvora.Pos.Money.ShiftOps;
using Garvora.Pos.Sync;
using Garvora.Sync;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    public async Task<CashShiftRecord> CloseShiftAsync(
        string locationId, string shiftId, double countedCash, string? note,
        CancellationToken ct = default, CloseExtras? extras = null)
    {
        // The shift write gate is consulted before any shift is read or any close is sent.
        PosWriteGate.Current.Ensure(PosWritePoint.Shift, nameof(CloseShiftAsync));
        var journal = _s.ShiftJournal?.Invoke();
        if (journal is null)
        {
            CashShiftRecord local;
            try
            {
                local = await _shifts.CloseShiftAsync(locationId, shiftId, countedCash, note, CashierLabel(), ct, extras);
            }
            catch (Exception ex) when (CashCountPolicy.Of(ex) is { } refusal)
            {
                // Only exceptions that CashCountPolicy maps to a refusal are rewrapped; any other
                // exception propagates unchanged.
                throw new CloseCountRefusedException(refusal);
            }
            await RememberShiftAsync(locationId, local, ct);
            return local;
        }
        if (extras?.CountPolicy == true && await DirectCloseAllowedAsync(journal, locationId, shiftId, ct))
        {
            // An existing OpId is kept, otherwise a time-based one is made once here, so every
            // attempt in the loop below sends the same OpId.
            extras = extras with
            {
                OpId = !string.IsNullOrWhiteSpace(extras.OpId)
                    ? extras.OpId
                    : Uuid7.Generate(_time.GetUtcNow().ToUnixTimeMilliseconds()),
            };
            // Caps the direct path at two attempts: a transport failure, then RetryDirect with
            // recounted 0, bumps it to 1 and loops; a second RetryDirect then breaks out to the
            // journal.
            var recounted = 0;
            CashShiftRecord? local2 = null;
            while (true)
            {
                try
                {
                    local2 = await _shifts.CloseShiftAsync(locationId, shiftId, countedCash, note, CashierLabel(), ct, extras);
                }
                catch (Exception ex) when (CashCountPolicy.Of(ex) is { } refusal)
                {
                    // Marking the shift in _recountShown is what lets a later Decide call know a
                    // recount was already demanded for it.
                    if (refusal is CloseCountRefusal.RecountRequired)
                        _recountShown[shiftId] = 0x00;
                    throw new CloseCountRefusedException(refusal);
                }
                catch (Exception ex) when (CashCountPolicy.IsTransport(ex) && !ct.IsCancellationRequested)
                {
                    _o.OnError?.Invoke(ex, "shift close direct rpc failed — re-reading the shift before the journal");
                }
                if (local2 is not null)
                    return await AfterCloseAsync(locationId, local2, countedCash, false, ct);
                var after = await CurrentShiftReadOrNullAsync(locationId, ct);
                // The decision rests on the re-read shift and on whether a recount was already
                // shown for this shift id.
                var decision = CloseLostAnswer.Decide(after, shiftId, _recountShown.ContainsKey(shiftId));
                if (decision == CloseLostAnswer.Decision.Recount)
                {
                    _recountShown[shiftId] = 0x00;
                    throw new CloseCountRefusedException(new CloseCountRefusal.RecountRequired(await CountToleranceOrNullAsync(locationId, ct), null));
                }
                if (decision != CloseLostAnswer.Decision.RetryDirect || recounted >= 1)
                    break;
                local2 = null;
                recounted++;
            }
        }
        // Reached when the direct path is skipped, exhausted, or decided against retrying.
        var totals = await LocalTotalsForCloseAsync(journal, locationId, shiftId, ct);
        // The journal copy goes out with the count policy turned off: only the direct path can
        // answer a count refusal with a recount.
        var journalExtras = extras is null ? null : extras with { CountPolicy = false };
        switch (await journal.CloseWithExtrasAsync(locationId, shiftId, countedCash, note, totals, journalExtras, ct))
        {
            case ShiftJournal.Result.Applied a:
                // An Applied result whose body cannot be parsed falls back to the offline record,
                // marked as no longer pending.
                var applied = CashShiftClient.ParseShiftResponse(a.Body) ?? await ClosedOfflineAsync(locationId, shiftId, countedCash, note, ct) with { Pending = false };
                // The last argument is true for both journal outcomes and false for the direct
                // close.
                return await AfterCloseAsync(locationId, applied, countedCash, true, ct);
            case ShiftJournal.Result.Pending:
                var offline = await ClosedOfflineAsync(locationId, shiftId, countedCash, note, ct);
                return await AfterCloseAsync(locationId, offline, countedCash, true, ct);
            case ShiftJournal.Result.Failed f:
                throw new ShiftCommandException(f.Code);
            default:
                throw new ShiftCommandException("unknown");
        }
    }

    public async Task<string?> TryRuAlcoholSaleAsync(
        string? locationId, OrderFile file, string orderId, RuSaleIndex ru,
        CancellationToken ct)
    {
        var loc = locationId is null ? null : LocationFor(locationId);
        var lines = ActiveItems(file).ToList().Select(i => EgaisLineOf(i, locationId)).ToList();
        var key = orderId.ToLowerInvariant();
        // The first check assumes age is confirmed, so any refusals it reports come from rules
        // other than age.
        var check = EgaisSale.Check(lines, ru.EgaisCardOf,
            EgaisContextOf(loc, ageConfirmed: true));
        if (!check.HasAlcohol)
        {
            // With no alcohol the cached check is dropped and null means there is nothing to
            // refuse.
            _egaisChecks.TryRemove(key, out _);
            return null;
        }
        var ageOk = _ruAlcoholAgeOk.ContainsKey(key);
        // The age question is asked only when age is not yet confirmed, nothing else refuses the
        // sale, and the location is known.
        if (!ageOk && check.Refusals.Count == 0 && loc is not null)
            ageOk = await AskRuAlcoholAgeAsync(file, orderId, loc, ru, ct).ConfigureAwait(false);
        // Without age confirmation, check again with the age unconfirmed, and cache that result
        // instead.
        if (!ageOk)
            check = EgaisSale.Check(lines, ru.EgaisCardOf, EgaisContextOf(loc, ageConfirmed: false));
        _egaisChecks[key] = check;
        return EgaisRefusalText(check, loc);
    }

    public async Task FiscalFirstConfirmAsync(
        FiscalFirstPending p, PosPayRequest r,
        Action? onSuccess = null, Action<PayStage>? onStage = null, Action<string>? onRefused = null,
        CancellationToken ct = default, bool manualCard = false)
    {
        // When payments are frozen, both callbacks get the same text and no payment is attempted.
        if (PosWriteGate.Current.Refuses(PosWritePoint.Payment, nameof(FiscalFirstConfirmAsync)))
        {
            onStage?.Invoke(new PayStage.Failed(DesignFrozenText));
            onRefused?.Invoke(DesignFrozenText);
            return;
        }
        // paid turns true only through the onSuccess callback, so the cleanup below runs only
        // after a successful payment.
        var paid = false;
        await PayOrderCoreAsync(r,
            new PosFiscalFirstPay
            {
                Pending = p,
                OpId = p.OpId,
                Punch = false,
                PreIssued = new FiscalOutcome(Ok: true, false, null, p.Result?.DeepClone(), p.Via),
                Block = PosFiscalFirst.ConfirmedBlock(
                    p, NowIso(), Actor()?.Sub ?? r.CashierSub),
            },
            onStage,
            onSuccess: () =>
            {
                paid = true;
                onSuccess?.Invoke();
            },
            onRefused, ct);
        if (!paid) return;
        FiscalFirstDrop(p.LocationId, p.OrderId);
        // The in-memory key has the form locationId/orderId.
        _fiscalFirstMem.TryRemove(p.LocationId + "/" + p.OrderId, out _);
        // A manual card payment is recorded as a risk entry only once the order is paid.
        if (manualCard)
            RecordRisk("card_payment_manual", p.LocationId, p.Amount, "fiscal_first · paid", p.OrderId, p.OrderNumber,
                null, null, 0d, null, "fiscal_first.manual");
    }
}

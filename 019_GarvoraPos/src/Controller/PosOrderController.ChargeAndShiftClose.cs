/*
 * Charges an order and closes or records cash shifts, with offline fallbacks.
 * ChargeOrderCheckedAsync quotes what is still due, folds stored value, layaway, mixed shares,
 * extras and cash rounding into one tender, and builds the receipt input. It then either punches a
 * fiscal-first sale or issues the receipt inside the order's "paid" action. CloseShiftAsync closes
 * directly through the shift service when no shift journal exists; otherwise it sends the journal
 * any local ledger totals and turns a pending or unparsable answer into a locally built closed
 * record. MovementOfflineAsync and IsPaymentPersistedAsync support the same offline path for cash
 * movements and sale sagas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Orders.Pay;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>
    /// Charges an order whose gates passed: stored value (gift cards, corporate, debt) is settled,
    /// a rest-mode bill closes with what remains after its partial payments, and the receipt is
    /// issued (signal, record, fiscal sale) under the order's "paid" action. A fiscal-first punch
    /// only prints the sale; a fiscal-first confirm carries the punched outcome instead of printing
    /// again.
    /// </summary>
    private async Task ChargeOrderCheckedAsync(
        OrderFile? file,
        PosPayRequest r,
        Action<PayStage>? onStage,
        Action? onSuccess,
        CancellationToken ct = default,
        PosFiscalFirstPay? ff = null)
    {
        var o = r.Order;
        var method = r.Method;
        // Gift card parts are keyed by the lowercased order id; an order without any gets an empty
        // list, so the checks below can use Count.
        var giftParts = _giftCardParts.GetValueOrDefault(o.OrderId.ToLowerInvariant())
                        ?? Array.Empty<OrderPartialPayment>();

        // Debtor, gift card and corporate settlement all need the order file, so without it the
        // payment fails with a flash instead of charging the plain amount.
        if (file is null
            && (r.Debtor is not null || giftParts.Count > 0
                || _corporateApplied.ContainsKey(o.OrderId.ToLowerInvariant())))
        {
            onStage?.Invoke(new PayStage.Failed(Texts.FlashActionFailed));
            _orders.ShowFlash(Texts.FlashActionFailed);
            return;
        }
        if (file is null)
        {
            // No file and no stored value to settle: the order is paid through the path that needs
            // no order details.
            await PayWithoutDetailsAsync(r, onStage, onSuccess, ct);
            return;
        }

        // The request's discount wins, then the location's cash discount, then 0 when neither is
        // set.
        var discount = r.CashDiscountPercent
                       ?? _orders.Orders.Locations.FirstOrDefault(l => l.Id == o.LocationId)
                           ?.CashDiscountPercent
                       ?? 0;
        var optionNames = _orders.Orders.MenuNames.Options;
        var items = Garvora.Orders.Pay.Receipts.FromOrderItems(
            ActiveItems(file), id => optionNames.TryGetValue(id, out var n) ? n : id, _o.Locale);
        // Extras may price the bill at another method; the cash rounding rule applies to cash only.
        var extras = r.Extras is { IsEmpty: false } ex ? ex : null;
        // The quote is priced at the method the extras choose, reduced by what the stored payment
        // already covers, and only then rounded, so the rounding applies to the remaining due and
        // not to the full bill.
        var q = PosCashRounding.Apply(Money.Layaway.PosLayaways.Remaining(
            Garvora.Orders.Bill.PayCalc.Quote(file, CurrencyFor(o.LocationId), PosPayExtras.PriceMethod(method, extras), r.Tip, discount),
            file.PosPayment, CurrencyFor(o.LocationId)), method, r.Rounding, PosCashRounding.HasPartials(file));
        // Received and change exist only for cash with an entered amount, and are resolved against
        // the rounded due.
        var cashTender = method == "cash" && r.CashReceived is { } rc
            ? CashTender.Resolve(rc, q.Due)
            : null;

        // Settlement starts from earlier partials, gift cards, the debtor and corporate data; each
        // later step replaces sv with an adjusted copy, so their order decides which adjustments
        // the final tender carries.
        var sv = Money.StoredValueSettlement.Settle(
            file.PosPayment?.Partials, giftParts, q, method, r.Debtor,
            NowIso(), corporate: file.Corporate, corporateFiscalMode: CorporateFiscalModeFor(o.LocationId));
        // An active layaway closes with this payment: its deposits offset the sale and it is stored as completed.
        if (file.PosPayment is { } layawayPay && Money.Layaway.PosLayaways.Of(layawayPay) is { Active: true })
            sv = Money.Layaway.PosLayaways.WithClose(sv with { Tender = sv.Tender ?? new StoredValueTender { Payments = [new(sv.Method, q.Due, null, null)] } },
                layawayPay, CurrencyFor(o.LocationId), NowIso());
        // A balanced cash + card split settles as two shares.
        if (r.Mixed is { } mixed && PosMixed.Settle(sv, q, mixed) is { } split) sv = split;
        // Custom tenders, foreign cash and a donation fold into the tender.
        if (extras is not null)
            sv = PayOptionsWire.Apply(sv, q.Due, extras, PosPayExtras.DonationOf(extras), CurrencyFor(o.LocationId));
        // The rounding adjustment rides the tender.
        if (q.CashRounding != 0)
            sv = sv with { Tender = (sv.Tender ?? new StoredValueTender()) with { CashRounding = q.CashRounding } };
        // A non-null rest sale replaces the quote's items, amounts, fiscal data and tender in the
        // receipt input below.
        var rest = RestSaleOf(file, o.OrderId, items, q, sv);

        var input = new PosIssueInput(new IssueRemoteReceiptInput(
                _orders.OrderFolder(o.LocationId), o.OrderId, o.LocationId,
                rest?.Items ?? items,
                rest?.Subtotal ?? q.Subtotal,
                rest?.ServiceFee ?? q.ServiceFee,
                rest?.Tip ?? q.Tip,
                rest?.ReceiptTotal ?? q.ChargedTotal,
                sv.Method, CurrencyFor(o.LocationId),
                cashTender?.Received, cashTender?.Change,
                r.ShiftId, r.CashierSub,
                // The cash discount is posted as a receipt reduction.
                q.CashDiscount > 0d ? new ReceiptDiscountInfo(q.CashDiscount, null, "cash") : null,
                null,
                Texts.FiscalServiceLine,
                rest?.Fiscal,
                20000,
                rest is null ? q.AddOnTax?.ReceiptBlock() : null,
                ReceiptTableLabel(o.QrCodeName, o.QrCode),
                q.FiscalCheckDiscountMinor(items),
                rest is null ? q.PackagingLine(OrderPackagingFee.NameOf(file.PackagingFee, Texts.PackagingLine)) : null,
                rest is null ? q.DeliveryLine(Texts.DeliveryLine) : null),
            r.Audit, r.Terminal, rest?.StoredValue ?? sv.Tender)
        {
            // With no fiscal-first request these stay null and the receipt is issued normally.
            FiscalOpId = ff?.OpId,
            PreIssued = ff?.PreIssued,
            FiscalFirstBlock = ff?.Block,
        };
        // A punch only prints and returns before the "paid" action, so onSuccess and the layaway
        // consume do not run on this path.
        if (ff is { Punch: true })
        {
            await FiscalFirstPunchAsync(input, ff, q.Due, onStage, ct);
            return;
        }
        await _orders.RunOrderActionAsync(o, "paid", closeOnSuccess: true,
            async () =>
            {
                try
                {
                    // Issuer steps map to pay stages: Paid reports due, tip and method;
                    // ReceiptRecorded reports a recorded receipt; any other step reports an
                    // unrecorded one.
                    var result = await _issuer.IssueAsync(input, step => onStage?.Invoke(step switch
                    {
                        RemoteReceiptStep.Paid => new PayStage.Paid(q.Due, q.Tip, sv.Method),
                        RemoteReceiptStep.ReceiptRecorded => new PayStage.Receipt(true),
                        _ => new PayStage.Receipt(false),
                    }), ct);
                    // These run only when issuing returned without throwing.
                    onSuccess?.Invoke();
                    LayawayConsumeAfterPay(o, file.PosPayment);
                    var text = Receipts.FiscalText(result.Fiscal, Texts.FiscalPrinted, Texts.FiscalViaLanSuffix,
                        Texts.FiscalSkipped, Texts.FiscalFailed);
                    onStage?.Invoke(new PayStage.Fiscal(result.Fiscal, text));
                    // The fiscal text doubles as the flash, whether the print succeeded, was skipped or failed.
                    return (new SignalResult(true, "success", null, null, null), text);
                }
                catch (IssueReceiptException ex)
                {
                    // The stage message prefers the sync error text from the exception's result
                    // and falls back to the exception message.
                    onStage?.Invoke(new PayStage.Failed(SyncErrorText(ex.Result?.Error) ?? ex.Message));
                    // The exception's own result is returned when it carries one; otherwise a
                    // failed result is built from its message.
                    return (ex.Result ?? new SignalResult(false, "failed", null, ex.Message, null), Texts.FlashActionFailed);
                }
            },
            c => onStage?.Invoke(new PayStage.Paid(q.Due, q.Tip, sv.Method, c)),
            message => onStage?.Invoke(new PayStage.Failed(message)));
    }

    public async Task<CashShiftRecord?> CloseShiftAsync(
        string locationId,
        string shiftId,
        double countedCash,
        string? note,
        CancellationToken ct = default)
    {
        // Without a shift journal the shift closes straight through the shift service and no
        // discrepancy risk is recorded.
        var sj = _s.ShiftJournal?.Invoke();
        if (sj is null)
        {
            var closed = await _shifts.CloseShiftAsync(locationId, shiftId, countedCash, note,
                CashierLabel(), ct);
            await RememberShiftAsync(locationId, closed, ct);
            return closed;
        }

        // Null here means the journal closes without local ledger totals.
        var local = await LocalTotalsForCloseAsync(sj, locationId, shiftId, ct);
        ShiftJournal.Result result = await sj.CloseWithLocalAsync(locationId, shiftId, countedCash, note, local, ct);

        // Applied uses the server's record, or, when its body cannot be parsed, the offline record
        // marked as not pending, since the server did accept the close; Pending keeps the offline
        // record pending; Failed and any other result throw.
        CashShiftRecord? server = result switch
        {
            ShiftJournal.Result.Applied a =>
                CashShiftClient.ParseShiftResponse(a.Body)
                ?? await ClosedOfflineAsync(locationId, shiftId, countedCash, note, ct)
                    with { Pending = false },
            ShiftJournal.Result.Pending =>
                await ClosedOfflineAsync(locationId, shiftId, countedCash, note, ct),
            ShiftJournal.Result.Failed f => throw new ShiftCommandException(f.Code),
            _ => throw new ShiftCommandException("unknown"),
        };
        // The day close is mirrored before the shift is remembered, and only for journal closes.
        await _shifts.MirrorCloseDayAsync(CashierLabel(), ct);
        await RememberShiftAsync(locationId, server, ct);

        // Differences of half a cent or less are treated as rounding: a discrepancy of -0.004
        // records nothing, while -0.01 records a risk of 0.01.
        if (server.Report is { Discrepancy: { } d } && Math.Abs(d) > 0.005)
        {
            RecordRisk("cash_shift_discrepancy", locationId, Math.Abs(d),
                $"{Texts.ExpectedCash}: {server.Report.ExpectedCash.ToString("F2", CultureInfo.InvariantCulture)} / " +
                $"{Texts.CountedCash}: {countedCash.ToString("F2", CultureInfo.InvariantCulture)}");
        }

        return server;
    }

    public async Task<CashShiftRecord?> ClosedOfflineAsync(
        string locationId,
        string shiftId,
        double countedCash,
        string? note,
        CancellationToken ct = default)
    {
        // The shift as this device knows it (the ledger, then the cached copy, each only for the
        // same shift); otherwise a provisional record, so another shift's data never leaks in.
        var current = (await KnownShiftAsync(locationId, shiftId, ct) ?? ProvisionalShift(shiftId, locationId))
            with
        {
            // The report is cleared first and rebuilt from the closed record, so it is computed
            // with the closed status and the counted cash.
            Status = "closed",
            ClosedAt = NowIso(),
            CountedCash = countedCash,
            CloseNote = note,
            Report = null,
            Pending = true,
        };
        return current with { Report = LocalReport(current, countedCash) };
    }

    public async Task<ShiftOps.LocalTotals?> LocalTotalsForCloseAsync(
        IPosShiftCommands sj, string locationId, string shiftId, CancellationToken ct = default)
    {
        // Without a ledger there are no local totals to send.
        if (_s.ShiftLedger is null) return null;
        var current = await KnownShiftAsync(locationId, shiftId, ct);
        bool carryPending;
        try
        {
            // Local totals are sent when the shift id carries an open op, the known shift is still
            // pending, or the journal has queued commands for the location.
            carryPending = ShiftOps.OpenOpOf(shiftId).Length > 0
                           || current?.Pending == true
                           || await sj.HasPendingAsync(locationId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // If the pending check fails, totals are sent anyway; cancellation still propagates.
            carryPending = true;
        }
        if (!carryPending) return null;

        var record = current ?? ProvisionalShift(shiftId, locationId);
        try
        {
            // A ledger read failure is reported and yields null, so the close goes ahead without
            // local totals.
            return _s.ShiftLedger.Report(record).Totals;
        }
        catch (ShiftLedgerException ex)
        {
            _o.OnError?.Invoke(ex, "shift ledger read failed");
            return null;
        }
    }

    public async Task<CashShiftRecord?> MovementOfflineAsync(
        string locationId,
        string shiftId,
        string opId,
        Money.CashMovementType type,
        double amount,
        string? reason,
        Money.SupplierPayout? payout,
        CancellationToken ct = default)
    {
        // The cached shift is used only when it is the same shift; otherwise a provisional record
        // keeps another shift's movements out.
        var current = (await CachedShiftAsync(locationId, ct)) is { } cached
                      && cached.Id == shiftId
            ? cached
            : ProvisionalShift(shiftId, locationId);

        // With no signed-in staff the movement is attributed to an empty cashier sub.
        var movement = new Money.CashMovement
        {
            Id = opId,
            Type = Money.CashMovementTypes.Wire(type),
            Amount = amount,
            Reason = reason,
            By = new Money.CashierRef(_s.Staff()?.Sub ?? ""),
            At = NowIso(),
        };
        if (payout is not null) movement = payout.ApplyTo(movement);

        // The result is a new record with the movement appended and marked pending; current is not
        // modified.
        return current with
        {
            Movements =
            [
                .. current.Movements,
                movement,
            ],
            Pending = true,
        };
    }

    /// <summary>
    /// Returns true when the payment is queued or stored, false when the stored order lacks this
    /// payment, and null when the order could not be fetched, so callers can tell "not persisted"
    /// from "unknown".
    /// </summary>
    private async Task<bool?> IsPaymentPersistedAsync(SaleSaga saga, CancellationToken ct)
    {
        // A queued payment counts as persisted without fetching the order.
        if (_s.PaymentQueued is { } queued && await queued(saga.OrderId, saga.PaidAt, ct))
            return true;

        JsonObject doc;
        try
        {
            doc = await _orders.FetchOrderCanonAsync(saga.DomainFolder, saga.OrderId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }

        // The stored paidAt must equal the saga's string exactly; a missing payment block or
        // paidAt counts as not persisted.
        if (doc["posPayment"] is JsonObject pp
            && pp["paidAt"] is JsonValue v && v.TryGetValue<string>(out var paidAt))
            return paidAt == saga.PaidAt;
        return false;
    }
}

using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Orders.Pay;
using Garvora.Orders.Signals;
using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

// Standalone point receipts (gift-card sale / redeem) — same transport seam as a sale's fiscal
// half, with its own payload.
public sealed partial class PosReceiptIssuer
{
    /// <summary>A standalone point receipt (gift-card sale / redeem): record, then the fiscal
    /// receipt, local transport first — the SAME transport seam and decision as a sale's fiscal
    /// half, but its OWN payload (one positive line, one whole payment).</summary>
    public async System.Threading.Tasks.Task<PosReceiptResult> IssueStandaloneAsync(
        StandaloneReceiptInput input, System.Threading.CancellationToken ct = default)
    {
        var record = StandaloneRecordInput(input);
        if (_journal?.Invoke() != null)
        {
            // With a journal the record comes first and never falls back to HTTP.
            var rec = await RecordAsync(record, httpFallback: false, ct).ConfigureAwait(false);
            // The flow halts only when nothing was recorded or queued and no payment terminal took
            // part; with a terminal, the fiscal receipt still follows the money.
            if (rec.Receipt == null && !rec.Pending && input.Terminal == null)
            {
                // The record did not persist — halt before the fiscal receipt. With a payment
                // terminal involved, its financial outcome governs and the flow continues.
                return new PosReceiptResult(null, new FiscalOutcome(false, false, rec.Code, null, null), false, null, rec.Code, Refused: true);
            }
            if (rec.Receipt != null || rec.Pending) Book(record, input.ReceiptOpId);
            var outcome = await StandaloneFiscalSafeAsync(input, ct).ConfigureAwait(false);
            return new PosReceiptResult(rec.Receipt, outcome, rec.Pending, rec.OpId, rec.Code);
        }
        // Without a journal: the fiscal answer first, then a best-effort record with its real
        // status preserved.
        var directFiscal = await StandaloneFiscalSafeAsync(input, ct).ConfigureAwait(false);
        var direct = await RecordAsync(record, httpFallback: true, ct).ConfigureAwait(false);
        if (direct.Receipt != null) Book(record, input.ReceiptOpId);
        return new PosReceiptResult(direct.Receipt, directFiscal, false, null, direct.Code);
    }

    /// <summary>The till's shift ledger, which the shift's local reports (an offline close's Z among them) count from.</summary>
    public ShiftLedger Ledger { get; init; }

    /// <summary>A standalone sale recorded (or queued) on its shift goes into the shift ledger as the receipt
    /// counts it on the shift's X report: its whole total in its one method. A cash sale's cash is the pay-in its
    /// caller books on the shift, which the ledger counts as a movement.</summary>
    private void Book(RecordReceiptInput record, string opId)
    {
        if (record.PayMethod == ReceiptPayMethod.Cash) return;
        try
        {
            Ledger?.RecordPayment(opId, new JsonObject { ["posPayment"] = new JsonObject
            {
                ["method"] = ReceiptWire.Wire(record.PayMethod), ["total"] = record.Total, ["shiftId"] = record.ShiftId,
            } });
        }
        catch (ShiftLedgerException) { }
    }

    private async System.Threading.Tasks.Task<FiscalOutcome> StandaloneFiscalSafeAsync(
        StandaloneReceiptInput input, System.Threading.CancellationToken ct)
    {
        try { return await StandaloneFiscalAsync(input, ct).ConfigureAwait(false); }
        catch (System.Exception ex) when (!(ex is System.OperationCanceledException && ct.IsCancellationRequested))
        { return new FiscalOutcome(false, false, ex.Message, null, null); }
    }

    private static RecordReceiptInput StandaloneRecordInput(StandaloneReceiptInput input)
    {
        var amount = Receipts.Round2Away(input.Amount);
        // Any method other than "cash" is recorded as a card payment.
        var isCash = input.Method == "cash";
        return new RecordReceiptInput
        {
            LocationId = input.LocationId,
            ShiftId = input.ShiftId,
            Items = new[] { new ReceiptItemInput(null, input.LineName, null, 1, amount, amount, null, null, null) },
            Subtotal = input.Amount, ServiceFee = 0, Tip = 0, Total = input.Amount, Currency = input.Currency,
            PayMethod = isCash ? ReceiptPayMethod.Cash : ReceiptPayMethod.Card,
            // Received/change are cash notions only.
            Received = isCash ? input.Amount : null, Change = isCash ? 0 : null,
            TerminalTransactionId = TransactionIdOf(input.Terminal),
            Type = input.Kind == StandaloneReceiptKind.GiftCardSale
                ? ReceiptType.Prepayment : ReceiptType.Sale,
            // The staff who ran THIS load/redeem.
            Audit = input.Audit,
            ReceiptOpId = input.ReceiptOpId,
        };
    }

    private async System.Threading.Tasks.Task<FiscalOutcome> StandaloneFiscalAsync(
        StandaloneReceiptInput input, System.Threading.CancellationToken ct)
    {
        var (method, opId, lineName, fiscalMinor) = (input.Method, input.ReceiptOpId, input.LineName, input.FiscalMinor);
        var localSend = _fiscal.LanSale;
        if (localSend != null)
        {
            // The local payload is shaped by the device capabilities.
            var standalonePayload = StoredValueWire.StandaloneFiscalPayload(
                input.Kind, opId, lineName, fiscalMinor, method,
                StoredValueWire.FiscalPayCapsOf(await StatusAsync(input.LocationId, ct).ConfigureAwait(false)));
            var local = await LanAsync(localSend, input.LocationId, standalonePayload, ct).ConfigureAwait(false);
            if (local != null)
            {
                var decided = LanFiscal.Decide(local);
                if (decided != null) return decided;
            }
        }
        // The cloud payload is always built without capabilities, since no device status applies
        // there.
        return await CloudAsync(input.LocationId, StoredValueWire.StandaloneFiscalPayload(input.Kind,
            opId, lineName, fiscalMinor, method, null), input.TimeoutMs, ct).ConfigureAwait(false);
    }

    /// <summary>Refund prebuilt FROM the refund record: negative item rows and one payment in
    /// the SAME receipt, sent over the local transport first, then the cloud.</summary>
    public async System.Threading.Tasks.Task<FiscalOutcome> FiscalRefundAsync(string locationId,
        string opId, System.Collections.Generic.IReadOnlyList<FiscalItemLine> items, string paymentMode,
        int amountMinor, int timeoutMs = 20_000, System.Threading.CancellationToken ct = default,
        string paymentMethodSign = null)
    {
        try
        {
            // The refund is sent with confirm set, and items and the single payment go in one
            // receipt.
            var payload = new JsonObject { ["opId"] = opId, ["kind"] = "refund", ["confirm"] = true };
            payload["items"] = new JsonArray(items.Select(l => l.ToJson()).ToArray());
            payload["payments"] = new JsonArray(new JsonObject { ["mode"] = paymentMode, ["amount"] = amountMinor });
            if (!string.IsNullOrEmpty(paymentMethodSign)) payload["paymentMethodSign"] = paymentMethodSign;
            var localSend = _fiscal.LanSale;
            if (localSend != null)
            {
                var local = await LanAsync(localSend, locationId, payload, ct).ConfigureAwait(false);
                if (local != null)
                {
                    var decided = LanFiscal.Decide(local);
                    if (decided != null) return decided;
                }
            }
            return await CloudAsync(locationId, payload, timeoutMs, ct).ConfigureAwait(false);
        }
        catch (System.Exception ex) when (!(ex is System.OperationCanceledException && ct.IsCancellationRequested))
        {
            return new FiscalOutcome(false, false, ex.Message, null, null);
        }
    }
}

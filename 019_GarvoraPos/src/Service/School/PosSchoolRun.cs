/*
 * Runs one school payment or refund at the till by calling the delegates on SchoolRunDeps in a
 * fixed order: post the operation to the school service, ask the fiscal device for a receipt,
 * record a local receipt, then log the drawer or card movement. After the first validation, only
 * the post to the school service can stop a run; each later step catches its own failure and
 * reports it as a null or a flag on the outcome. Refunds find the original payment receipt among
 * the loaded receipts and plan which lines to debit. OperationCanceledException is never caught,
 * so cancellation propagates from any step.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Pay;
using Garvora.Pos.Money;

namespace Garvora.Pos.Service.School;

/// Runner for one school payment / refund.
/// Every IO is injected through SchoolRunDeps.
public static class PosSchoolRun
{
    /// <summary>
    /// Goes through decimal so values like 19.99 give exactly 1999; halves round away from zero, so
    /// 0.125 gives 13 and -0.125 gives -13.
    /// </summary>
    private static long Minor(double major) => (long)Math.Round((decimal)major * 100M, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The fiscal item is one line at the full amount with qty 1; payments get one entry per part
    /// that FiscalPayments returns for the split. Sign fields are added only when caps report
    /// support, and null caps adds neither.
    /// </summary>
    public static JsonObject PayFiscalBody(string opId, string lineName, long amountMinor, SchoolPosSplit split, string sign, SchoolFiscalCaps? caps)
    {
        var item = new JsonObject { ["name"] = lineName, ["price"] = amountMinor, ["qty"] = 1 };
        if (caps?.SubjectSign == true) item["subjectSign"] = PosSchoolPay.Subject(sign);
        var payments = new JsonArray(PosSchoolPay.FiscalPayments(split)
            .Select(p => (JsonNode)new JsonObject { ["mode"] = p.Kind, ["amount"] = p.Minor }).ToArray());
        var b = new JsonObject { ["opId"] = opId, ["items"] = new JsonArray(item), ["payments"] = payments };
        if (caps?.PaymentMethodSign == true) b["paymentMethodSign"] = sign;
        return b;
    }

    /// <summary>
    /// The "refund-" prefix keeps this opId distinct from the payment's own fiscal opId. The whole
    /// amount goes in one payment entry, and sign fields need both a cap and a non-null sign.
    /// </summary>
    public static JsonObject RefundFiscalBody(string opId, string name, long amountMinor, string method, string? sign, SchoolFiscalCaps? caps)
    {
        var item = new JsonObject { ["name"] = name, ["price"] = amountMinor, ["qty"] = 1 };
        if (caps?.SubjectSign == true && sign != null) item["subjectSign"] = PosSchoolPay.Subject(sign);
        var b = new JsonObject { ["opId"] = "refund-" + opId, ["kind"] = "refund", ["confirm"] = true,
            ["items"] = new JsonArray(item),
            ["payments"] = new JsonArray(new JsonObject { ["mode"] = method, ["amount"] = amountMinor }) };
        if (caps?.PaymentMethodSign == true && sign != null) b["paymentMethodSign"] = sign;
        return b;
    }

    /// <summary>
    /// Builds the local receipt in major units via receipts.RecordBody. With a zero card part it is
    /// Cash (Received equal to the total, Change 0); with a zero cash part it is Card; otherwise it
    /// is Other with explicit cash and card shares. A zero amount counts as cash. The order number
    /// is the invoice number when non-empty, else the account label. TerminalTransactionId is set
    /// only from a non-empty string transactionId.
    /// </summary>
    public static JsonObject RecordBody(ReceiptsClient receipts, SchoolRunDeps deps, SchoolPosDraft draft,
        string opId, string lineName, string sign, SchoolPosSplit split, ReceiptAudit? audit, JsonObject? terminal)
    {
        var lineAmount = PosSchoolPay.Major(draft.AmountMinor);
        var cashOnly = split.CardMinor == 0L;
        var cardOnly = split.CashMinor == 0L;
        var input = new RecordReceiptInput
        {
            LocationId = deps.LocationId, ShiftId = deps.ShiftId,
            OrderId = PosSchoolPay.ReceiptOrderId(opId),
            OrderNumber = draft.Invoice?.Number is { Length: > 0 } number ? number : draft.AccountLabel,
            ReceiptOpId = opId,
            Items = [new ReceiptItemInput(null, lineName, null, 1, lineAmount, lineAmount)],
            Subtotal = lineAmount, ServiceFee = 0, Tip = 0, Total = lineAmount,
            Currency = deps.Currency,
            PayMethod = cashOnly ? ReceiptPayMethod.Cash : cardOnly ? ReceiptPayMethod.Card : ReceiptPayMethod.Other,
            Received = cashOnly ? lineAmount : null,
            Change = cashOnly ? 0 : null,
            Payments = (cashOnly || cardOnly) ? [] :
            [
                new PaymentShare("cash", PosSchoolPay.Major(split.CashMinor)),
                new PaymentShare("card", PosSchoolPay.Major(split.CardMinor)),
            ],
            Type = ReceiptType.Prepayment,
            PaymentMethodSign = deps.Caps?.PaymentMethodSign == true ? sign : null,
            Audit = audit, Terminal = terminal,
            TerminalTransactionId = terminal?["transactionId"] is JsonValue v && v.TryGetValue<string>(out var tid) && tid.Length > 0 ? tid : null,
        };
        var body = receipts.RecordBody(input);
        // Applied to the built JSON after RecordBody: every sign except "advance" marks the single
        // line as a service.
        if (sign != "advance" && (body["items"] as JsonArray) is { Count: > 0 } items && items[0] is JsonObject first)
            first["itemType"] = "service";
        return body;
    }

    public static async Task<SchoolPayOutcome> PayAsync(
        SchoolRunDeps deps, SchoolPosDraft draft, string opId, string lineName,
        ReceiptsClient receipts, ReceiptAudit? audit = null, JsonObject? terminal = null,
        CancellationToken ct = default)
    {
        // A null split stops the run before any IO.
        var split = PosSchoolPay.Split(draft.Tender, draft.AmountMinor);
        if (split is null)
            return new SchoolPayOutcome(false, "split_invalid", false, null, null, false);
        // A sign carried by the opId wins; otherwise it is derived from the invoice and the
        // amount.
        var sign = PosSchoolPay.SignOfOpId(opId) ?? PosSchoolPay.Sign(draft.Invoice, draft.AmountMinor);
        bool queued;
        try
        {
            // This is the only step that can fail the payment; the error code comes from
            // SchoolApiException.From.
            queued = await deps.Post(PosSchoolWire.PaymentBody("payment", opId, draft.AmountMinor, draft.Invoice?.Id,
                null, PosSchoolPay.Fiscal(!deps.FiscalUnavailable)), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new SchoolPayOutcome(false, SchoolApiException.From(ex).Code, false, null, null, false);
        }
        FiscalOutcome fiscal;
        // A fiscal failure becomes a failed FiscalOutcome that carries the message, and the run
        // continues.
        try { fiscal = await deps.Fiscal(PayFiscalBody(opId, lineName, draft.AmountMinor, split, sign, deps.Caps), ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            fiscal = new FiscalOutcome(false, false, ex.Message, null);
        }
        Receipt? receipt = null;
        // A failed local record leaves receipt null without stopping the run.
        try { receipt = await deps.Record(RecordBody(receipts, deps, draft, opId, lineName, sign, split, audit, terminal), ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { receipt = null; }
        var movementFailed = false;
        // A PayIn is logged only for a positive cash part. Its opId comes from MovementOpId,
        // separate from the payment opId.
        if (split.CashMinor > 0L)
            try { await deps.Movement(CashMovementType.PayIn, PosSchoolPay.Major(split.CashMinor), lineName, PosSchoolPay.MovementOpId(opId), null, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { movementFailed = true; }
        // Ok is true once the post succeeded, even if later steps failed. Callers check fiscal,
        // receipt and movementFailed.
        return new SchoolPayOutcome(true, null, queued, fiscal, receipt, movementFailed);
    }

    /// The original fresh payment receipt (not one of our refund rows).
    public static Receipt? OriginalReceipt(IReadOnlyList<Receipt> all, string? paymentOpId)
    {
        // The order id is derived as in RecordBody, so it matches the payment's receipt; refund
        // rows sharing that order id are skipped.
        if (string.IsNullOrEmpty(paymentOpId)) return null;
        var orderId = PosSchoolPay.ReceiptOrderId(paymentOpId);
        return all.FirstOrDefault(r => r.OrderId == orderId && r.Type != "refund");
    }

    /// The balance rule: refunds are debited against the payment, so the
    /// allocation is capped at the payment minus every prior refund.
    public static SchoolRefundPlan PlanRefund(Receipt orig, IReadOnlyList<Receipt> all, long amountMinor)
    {
        // Only refunds linked to this receipt through OriginalReceiptId count against it.
        var priorRefunds = all.Where(r => r.Type == "refund" && r.OriginalReceiptId == orig.Id).ToList();
        var origMinor = Math.Max(0L, Minor(orig.Total));
        // Abs makes each refund reduce the balance whatever sign its total is stored with.
        var priorMinor = priorRefunds.Sum(r => Math.Abs(Minor(r.Total)));
        var remainingMinor = Math.Max(0L, origMinor - priorMinor);
        // Order matters: the non-positive amount check comes first, then the cap, then the
        // full-refund case, where items stay empty and Full is true.
        if (amountMinor <= 0) return new SchoolRefundPlan(false, false, Array.Empty<RefundLineInput>(), "nothing_to_refund");
        if (amountMinor > remainingMinor) return new SchoolRefundPlan(false, false, Array.Empty<RefundLineInput>(), "exceeds_remaining");
        if (amountMinor == remainingMinor) return new SchoolRefundPlan(true, true, Array.Empty<RefundLineInput>(), null);
        var refundedQty = new Dictionary<int, double>();
        foreach (var r in priorRefunds)
            foreach (var it in r.Items) if (it.RefIdx is { } i) refundedQty[i] = refundedQty.GetValueOrDefault(i) + -it.Qty;
        var picks = new List<RefundLineInput>();
        var remainingToRefund = amountMinor;
        // Greedy: lines are taken in receipt order until the amount is used up.
        foreach (var it in orig.Items)
        {
            if (remainingToRefund <= 0) break;
            var unitMinor = Minor(it.UnitPrice);
            var qty = it.Qty - refundedQty.GetValueOrDefault(it.Idx);
            // Skips unpriced lines and lines already refunded to within 1e-9.
            if (unitMinor <= 0 || qty <= 1e-9) continue;
            var lineMinor = (long)Math.Round(unitMinor * qty, MidpointRounding.AwayFromZero);
            var takeMinor = Math.Min(lineMinor, remainingToRefund);
            if (takeMinor <= 0) continue;
            picks.Add(new RefundLineInput(it.Idx, takeMinor == lineMinor ? qty : ((double)takeMinor / unitMinor)));
            remainingToRefund -= takeMinor;
        }
        // Rounding or all-unpriced lines can leave part of the amount uncovered, and that is
        // reported as exceeding the remaining balance.
        return remainingToRefund <= 0 && picks.Count > 0
            ? new SchoolRefundPlan(true, false, picks, null)
            : new SchoolRefundPlan(false, false, Array.Empty<RefundLineInput>(), "exceeds_remaining");
    }

    /// <summary>
    /// Puts the whole amount as a fractional qty on the first priced line, ignoring prior refunds;
    /// for example 750 against unit 1000 gives 0.75. Empty when no line is priced or the amount is
    /// not positive.
    /// </summary>
    public static IReadOnlyList<RefundLineInput> ProbeItems(Receipt orig, long amountMinor)
    {
        var first = orig.Items.FirstOrDefault(it => Minor(it.UnitPrice) > 0);
        return first != null && amountMinor > 0
            ? new[] { new RefundLineInput(first.Idx, amountMinor / (double)Minor(first.UnitPrice)) }
            : Array.Empty<RefundLineInput>();
    }

    public static async Task<SchoolRefundOutcome> RefundAsync(
        SchoolRunDeps deps, SchoolPosRefundDraft draft, string opId, string lineName,
        string reason, ReceiptAudit? audit = null, CancellationToken ct = default)
    {
        // Checked against the payment's refundable amount before any IO.
        if (draft.AmountMinor <= 0 || draft.AmountMinor > draft.Payment.RefundableMinor)
            return new SchoolRefundOutcome(false, "refund_exceeds_payment", draft.Payment.RefundableMinor, false, null, false, null, false, false);

        IReadOnlyList<Receipt> all;
        // A load failure gives an empty list, so no original is found and no local refund receipt
        // is made.
        try { all = await deps.LoadReceipts(ct).ConfigureAwait(false); } catch (Exception ex) when (ex is not OperationCanceledException) { all = Array.Empty<Receipt>(); }
        var orig = PosSchoolRun.OriginalReceipt(all, draft.Payment.OrderId);

        (bool Full, IReadOnlyList<RefundLineInput> Items)? refundPick = null;
        if (orig != null)
        {
            var plan = PlanRefund(orig, all, draft.AmountMinor);
            // When the plan exceeds the local balance, the probe still produces a local refund.
            // Any other failed plan leaves refundPick null.
            if (plan.Ok) refundPick = (plan.Full, plan.Items);
            else if (plan.Code == "exceeds_remaining") refundPick = (Full: false, Items: ProbeItems(orig, draft.AmountMinor));
        }

        bool queued;
        // The post is the only failure that ends the refund early; the API's code and refundable
        // amount are returned.
        try { queued = await deps.Post(PosSchoolWire.PaymentBody("refund", opId, draft.AmountMinor, null, draft.Payment.EntryId, PosSchoolPay.Fiscal(!deps.FiscalUnavailable)), ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { var api = SchoolApiException.From(ex); return new SchoolRefundOutcome(false, api.Code, api.RefundableMinor, false, null, false, null, false, false); }

        // Any method other than "card" is refunded as cash.
        var refundCash = draft.Method != "card";
        // A non-blank name on the original's first line replaces the given line name.
        var nameSource = orig?.Items.FirstOrDefault()?.Name?.Trim();
        var refundLineName = nameSource is { Length: > 0 } n ? n : lineName;

        // A null sign here makes RefundFiscalBody leave out both sign fields.
        var sign = PosSchoolPay.SignOfOpId(draft.Payment.OrderId);
        FiscalOutcome? fiscalOut = null;
        // Skipped only when caps exist and report no explicit refund; null caps still sends the
        // fiscal refund.
        var skipFiscal = deps.Caps is { ExplicitRefund: false };
        if (!skipFiscal)
        {
            try { fiscalOut = await deps.Fiscal(PosSchoolRun.RefundFiscalBody(opId, refundLineName, draft.AmountMinor, refundCash ? "cash" : "card", sign, deps.Caps), ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { fiscalOut = new FiscalOutcome(false, false, ex.Message, null); }
        }

        Receipt? refundReceipt = null;
        // A local refund receipt needs both an original receipt and a pick.
        if (orig != null && refundPick is { } pick)
        {
            try
            {
                refundReceipt = await deps.Refund(new RefundReceiptInput
                {
                    LocationId = deps.LocationId, OriginalReceiptId = orig.Id,
                    Full = pick.Full, Items = pick.Items,
                    RefundMethod = refundCash ? ReceiptPayMethod.Cash : ReceiptPayMethod.Card,
                    ShiftId = deps.ShiftId, Restock = false,
                    Reason = string.IsNullOrWhiteSpace(reason) ? "school_payment_refund" : reason.Trim(),
                    Audit = audit,
                }, opId, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { refundReceipt = null; }
        }

        var movementFailed = false;
        try
        {
            // Cash refunds log a PayOut; card refunds go to the shift with the refund receipt's id
            // and number, which are null if none was made.
            if (refundCash)
                await deps.Movement(CashMovementType.PayOut, PosSchoolPay.Major(draft.AmountMinor), refundLineName, PosSchoolPay.MovementOpId(opId), "receipt_refund", ct).ConfigureAwait(false);
            else
                await deps.ShiftCardRefund(PosSchoolPay.MovementOpId(opId), PosSchoolPay.Major(draft.AmountMinor), refundReceipt?.Id, refundReceipt?.Number, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { movementFailed = true; }
        // Orig being null is reported so the caller knows no original receipt was matched.
        return new SchoolRefundOutcome(true, null, null, queued, fiscalOut, skipFiscal, refundReceipt, orig == null, movementFailed);
    }
}

/*
 * Settles a hotel folio in a fixed order: decide how a preauthorized hold is used, capture it if
 * needed, issue a receipt, write the settlement signal with payment records, then release an
 * unused hold. RunAsync stops at the first failing step with an Exceeds, CaptureFailed or
 * ReceiptFailed status and returns whatever results exist so far. All outside effects go through
 * the injected FolioSettleDeps. Hold changes are saved locally through SaveQuietAsync.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Hotel;

/// <summary>FolioSettleRun 执行端口的一次输出。</summary>
public sealed record FolioSettleResult(
    FolioSettleStatus Status,
    FolioSettlePlan Plan,
    HoldSettlePlan HoldPlan,
    CaptureHoldResult? Capture = null,
    FolioReceiptOutcome? Receipt = null,
    System.Collections.Generic.IReadOnlyList<JsonObject>? Payments = null,
    bool Delivered = false,
    bool? Released = null,
    string? ReleaseError = null);

/// <summary>
/// 应收承诺的执行端口 Run:
/// 装配 PlanHoldSettle → capture → 票 → 成交信号 → 释放剩余;
/// 按序经注入端口执行。
/// </summary>
public static class FolioSettleRun
{
    public static async Task<FolioSettleResult> RunAsync(
        PosFolio folio, FolioSettlePlan plan, FolioSettleDeps d, CancellationToken ct = default)
    {
        Design.Session.PosWriteGate.Current.Ensure(
            Design.Session.PosWritePoint.Terminal,
            nameof(RunAsync));

        // The folio's own currency wins; the deps currency is used only when it is null or empty.
        string currency = string.IsNullOrEmpty(folio.Currency) ? d.Currency : folio.Currency;
        // The card amount is offered to the hold only when the plan has a positive balance;
        // otherwise zero is passed.
        HoldSettlePlan holdPlan = BarPreauth.PlanHoldSettle(
            folio,
            plan.BalanceMinor > 0L ? FolioSettle.CardMinor(plan.Tenders) : 0L,
            currency, plan.PayOnly);
        if (holdPlan is HoldSettlePlan.Exceeds)
            return new FolioSettleResult(FolioSettleStatus.Exceeds, plan, holdPlan);

        CaptureHoldResult? capture = null;
        if (holdPlan is HoldSettlePlan.Capture cap)
        {
            capture = await BarPreauth.CaptureHoldAsync(
                d.Bridge, cap.Hold, cap.AmountMinor, d.HoldDeviceId, ct).ConfigureAwait(false);
            if (capture is not CaptureHoldResult.Captured cOk)
                return new FolioSettleResult(FolioSettleStatus.CaptureFailed, plan, holdPlan, Capture: capture);
            // The saved record takes the amount the bridge reports as captured, not the requested
            // cap.AmountMinor.
            await SaveQuietAsync(d, cap.Hold with
            {
                Status = "captured",
                AmountMinor = cOk.AmountMinor,
                At = BarPreauth.IsoNow(d.Now())
            }, ct).ConfigureAwait(false);
        }

        FolioReceiptOutcome? receipt = null;
        // With no positive receipt amount, receipt stays null and the payment records carry no
        // receipt id.
        if (plan.ReceiptMinor > 0)
        {
            // A non-cancellation exception becomes a failed outcome, so the caller gets
            // ReceiptFailed instead of an exception; a capture already made stays in the result.
            try { receipt = await d.IssueReceipt(plan, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                receipt = new FolioReceiptOutcome(false, null, false);
            }
            if (!receipt.Ok)
                return new FolioSettleResult(FolioSettleStatus.ReceiptFailed, plan, holdPlan, capture, receipt);
        }

        IReadOnlyList<JsonObject> payments = FolioSettle.TenderPayments(
            plan.PaymentId, plan.PayTenders, currency, BarPreauth.IsoNow(d.Now()),
            d.ShiftId, receipt?.ReceiptId, plan.PaySign);
        SignalResult signal = await d.WriteSignal(
            FolioSettle.Signal(folio.Id, plan.Op, payments), ct).ConfigureAwait(false);
        // A pending delivery counts as delivered, and Done is returned whatever the signal
        // outcome.
        bool delivered = signal.Success || signal.DeliveryStatus == "pending";

        bool? released = null;
        string? releaseError = null;
        // A failed release does not change the Done status; it is reported through Released false
        // and the error text.
        if (!plan.PayOnly && holdPlan is HoldSettlePlan.Release rel)
        {
            (bool rOk, string rErr, _) = await BarPreauth.ReleaseHoldAsync(
                d.Bridge, rel.Hold, d.HoldDeviceId, ct).ConfigureAwait(false);
            released = rOk;
            releaseError = rErr;
            if (rOk)
                await SaveQuietAsync(d, rel.Hold with
                {
                    Status = "voided",
                    At = BarPreauth.IsoNow(d.Now())
                }, ct).ConfigureAwait(false);
        }
        return new FolioSettleResult(FolioSettleStatus.Done, plan, holdPlan, capture, receipt,
            payments, delivered, released, releaseError);
    }

    /// <summary>本地 audit 非致命:失败仅吞,取消仍带上抛。</summary>
    private static async Task SaveQuietAsync(FolioSettleDeps d, PosFolioHold hold, CancellationToken ct)
    {
        try { await d.SaveHold(hold, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }
}

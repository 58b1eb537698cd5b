using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Orders;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Advance;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Money.Layaway;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.Print;
using Garvora.Scan;

namespace Garvora.Pos.Controller;

/// <summary>
/// The order screen as an object: fiscal-first payments and layaway changes on the selected order.
/// </summary>
public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>
    /// «Способ иной» (<see cref="FiscalFirstOtherMethodAsync"/>) for a fiscal-first pending: a refund
    /// of the recorded payments and an income on the new method, each through the correction
    /// resolver. A half-done switch is saved on the pending and resumed with its own method and
    /// switch number.
    /// </summary>
    public async Task<FiscalFirstOtherResult> FiscalFirstOtherMethodAsync(
        FiscalFirstPending p, string to, bool correctionItems,
        Func<JsonObject, CancellationToken, Task<AdjustCorrectionOutcome>>? correction = null,
        CancellationToken ct = default)
    {
        if (PosWriteGate.Current.Refuses(PosWritePoint.Fiscal, nameof(FiscalFirstOtherMethodAsync)))
        { return new FiscalFirstOtherResult(null, DesignFrozenText); }
        var t = FiscalFirstT;
        var awaiting = FiscalFirstAwaitingOf(p.LocationId, p.OrderId);
        if (awaiting is null || awaiting.OpId != p.OpId)
        { return new FiscalFirstOtherResult(null, t.OtherFailed); }
        var half = FiscalFirstOtherHalf(awaiting);
        // A saved half overrides the caller's target, so a resumed switch always finishes on the
        // method its refund was made for.
        if (half is not null) { to = half; }
        if (!PosPrecheckFiscalRu.IsMethod(to))
        { return new FiscalFirstOtherResult(null, t.Mixed); }
        // With no half to finish, choosing the current method is a no-op.
        if (half is null && to == awaiting.Method)
        { return new FiscalFirstOtherResult(awaiting, null); }
        if (!correctionItems)
        { return new FiscalFirstOtherResult(null, t.NoCorrection); }
        var items = awaiting.Sale?["items"] as JsonArray;
        if (items is null || items.Count == 0)
        { return new FiscalFirstOtherResult(null, t.NoCorrection); }
        var oldPays = awaiting.Sale?["payments"] as JsonArray;
        long amount = 0;
        foreach (var pay in oldPays ?? new JsonArray())
        { if (pay?["amount"] is JsonValue av && av.TryGetValue<long>(out var m)) { amount += m; } }
        // Amounts are in minor units. With no usable payment sums, the pending's Amount is scaled
        // and rounded away from zero, so 12.5 becomes 1250.
        if (amount <= 0) { amount = (long)Math.Round(awaiting.Amount * 100, MidpointRounding.AwayFromZero); }
        // A sale without a payments array is refunded as one payment on the pending's method. Any
        // method other than "card" is refunded as cash.
        oldPays ??= [new JsonObject { ["mode"] = awaiting.Method == "card" ? "card" : "cash", ["amount"] = amount }];
        // The switch number: a resumed half keeps its own n, otherwise the saved count plus one.
        var prior = awaiting.Sale?[OtherSwitchesKey] is JsonValue pv && pv.TryGetValue<int>(out var pn) ? pn : 0;
        // A half saved without a readable "n" falls back to the saved count plus one.
        var sw = half is null || awaiting.Sale?[OtherHalfKey]?["n"] is not JsonValue sn || !sn.TryGetValue<int>(out var q) ? prior + 1 : q;
        // The operation ids come from the pending's OpId and the switch number, so retrying the
        // same switch computes the same refund and income ids, and each new switch gets fresh
        // ones.
        var (refundOp, incomeOp) = PosPaymentAdjustFiscal.OpIds(PosPrecheckFiscalRu.OtherMethodOpId(awaiting.OpId, sw));
        var one = new JsonArray(new JsonObject { ["mode"] = to, ["amount"] = amount });
        // On a resume the refund is sent again with the same operation id.
        var refund = await CorrectionOrFailAsync(correction,
            CorrectionBody(refundOp, "income_refund", oldPays, items, amount), ct);
        if (!refund.Ok)
        { return new FiscalFirstOtherResult(null, t.OtherFailed + (string.IsNullOrEmpty(refund.Error) ? "" : " (" + refund.Error + ")")); }
        if (half is null)
        {
            // The refund went through: mark the half before the income leg, so a failed income
            // is resumed on the same switch.
            var nextSale = (JsonObject)awaiting.Sale.DeepClone();
            nextSale[OtherSwitchesKey] = sw;
            nextSale[OtherHalfKey] = new JsonObject { ["to"] = to, ["n"] = sw };
            awaiting = awaiting with { Sale = nextSale };
            FiscalFirstSaveSafe(awaiting, "fiscal-first: other-method half not saved");
        }
        var move = await CorrectionOrFailAsync(correction, CorrectionBody(incomeOp, "income", one, items, amount), ct);
        if (!move.Ok)
        {
            // The refund exists, the income does not: the pending keeps its half for a retry.
            return new FiscalFirstOtherResult(awaiting,
                t.OtherFailed + (string.IsNullOrEmpty(move.Error) ? "" : " (" + move.Error + ")"), true);
        }
        // Once both legs succeed, the single new payment replaces the old ones and the half is
        // cleared, so the next switch takes the next number.
        var switchedSale = (JsonObject)awaiting.Sale.DeepClone();
        switchedSale["payments"] = one.DeepClone();
        switchedSale[OtherSwitchesKey] = sw;
        switchedSale.Remove(OtherHalfKey);
        var switchedPending = awaiting with { Method = to, Sale = switchedSale };
        FiscalFirstSaveSafe(switchedPending, "fiscal-first: other-method not saved");
        return new FiscalFirstOtherResult(switchedPending, null);
    }

    /// <summary>
    /// Fiscal-first punch: the receipt is printed first and the sale is kept as a pending card
    /// (saved to file, or held in memory when the file cannot be written).
    /// </summary>
    public async Task<FiscalFirstStartResult> FiscalFirstStartAsync(
        PosPayRequest r,
        CancellationToken ct = default)
    {
        if (PosWriteGate.Current.Refuses(PosWritePoint.Fiscal, nameof(FiscalFirstStartAsync)))
        { return new FiscalFirstStartResult(null, DesignFrozenText); }
        var s = r.Order;
        var t = FiscalFirstT;
        // Only one pending is allowed per order, so a second punch is refused.
        if (FiscalFirstAwaitingOf(s.LocationId, s.OrderId) is not null)
        { return new FiscalFirstStartResult(null, t.LinePaid); }
        if (!_issuer.HasFiscalChannel)
        { return new FiscalFirstStartResult(null, t.NoKkt); }
        // Each punch attempt gets its own income operation id.
        var attempt = FiscalFirstNextAttempt(s.LocationId, s.OrderId);
        var pay = new PosFiscalFirstPay
        {
            Punch = true,
            OpId = PosFiscalFirst.IncomeOpId(s.OrderId, attempt),
        };
        string? failed = null;
        await PayOrderCoreAsync(r, pay, _ => { }, null, message => failed = message, ct);
        if (pay.Refusal is not null)
        { return new FiscalFirstStartResult(null, pay.Refusal); }
        var outcome = pay.Outcome;
        if (outcome is null)
        { return new FiscalFirstStartResult(null, failed ?? Texts.FlashActionFailed); }
        if (!outcome.Ok)
        {
            // A skipped outcome means no fiscal channel took the receipt.
            return new FiscalFirstStartResult(null, outcome.Skipped
                ? t.NoKkt
                : t.PunchFailed + (string.IsNullOrEmpty(outcome.Error) ? "" : " (" + outcome.Error + ")"));
        }
        var actor = Actor();
        var pending = new FiscalFirstPending
        {
            LocationId = s.LocationId,
            OrderId = s.OrderId,
            OrderNumber = s.OrderNumber > 0
                ? s.OrderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null,
            Method = r.Method,
            Amount = pay.Due,
            Tip = r.Tip,
            OpId = pay.OpId,
            Attempt = attempt,
            FiscalNo = outcome.ReceiptNo,
            At = NowIso(),
            By = actor?.Sub ?? r.CashierSub,
            Sale = pay.Sale,
            Result = outcome.Result?.DeepClone(),
            Via = outcome.Via,
        };
        // Only IO and access errors fall back to memory. Any other exception propagates after the
        // receipt has printed.
        try { FiscalFirstSave(pending); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            _o.OnError?.Invoke(ex, "fiscal-first: pending not saved");
            // In-memory pendings are keyed "location/order".
            _fiscalFirstMem[pending.LocationId + "/" + pending.OrderId] = pending;
        }
        return new FiscalFirstStartResult(pending, null);
    }

    /// <summary>
    /// Moves a layaway's hold date: renews the hold on the order's items until the new date and
    /// writes the layaway into the order's <c>posPayment</c> fields.
    /// </summary>
    public async Task<(bool Ok, PosLayaway Layaway)> LayawayChangeUntilAsync(
        LayawayState s, string until, CancellationToken ct = default)
    {
        PosWriteGate.Current.Ensure(PosWritePoint.OrderSignal, nameof(LayawayChangeUntilAsync));
        var current = s.Active ?? throw new InvalidOperationException("not a layaway");
        // The hold is renewed before the order fields are written, so a failed write still leaves
        // the renewed hold.
        var hold = await LayawayHoldAsync(s.LocationId, s.Order.OrderId, PosLayaways.HoldItems(s.File.Items), until, ct);
        var next = current with { Until = until, Hold = hold };
        var fields = new JsonObject { ["posPayment"] = new JsonObject { ["layaway"] = next.Json() } };
        var signal = await _orders.Actions.UpdateOrderFieldsAsync(_orders.OrderFolder(s.LocationId), s.Order.OrderId, fields, ct);
        // The updated layaway is returned even when the write fails.
        return (signal.Success, next);
    }
}

/*
 * Handles the order controller's payment steps. A plain pay without receipt lines writes only the
 * payment signal and reports its stages through callbacks. The rest-of-bill sale turns earlier
 * partial payments into the remaining lines, totals, tenders and a closing fiscal op. A tip added
 * after payment is planned from the order's stored canon before anything is written.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    // ── Pay ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Pays with no receipt lines: nothing fiscal, just the posPayment
    /// fields and the paid status.
    /// </summary>
    private Task PayWithoutDetailsAsync(
        PosPayRequest r, Action<PayStage>? onStage, Action? onSuccess,
        CancellationToken ct)
    {
        var o = r.Order;
        // Total, received amount and change come from the order total, tip, method and cash
        // received. The written body and the reported Paid stage both use them, so the two agree.
        var fb = FallbackPosPayment.Of(o.TotalAmount, r.Tip, r.Method)
            .WithCashReceived(r.CashReceived);
        // The action runs under the "paid" status. The body below does the write. The two trailing
        // callbacks turn what the runner passes them into a Paid stage or a Failed stage.
        return _orders.RunOrderActionAsync(o, "paid", true,
            async () =>
            {
                var body = StoredValueWire.PosPaymentBody(r.Method, fb.Total,
                    r.Tip, fb.Received, fb.Change, NowIso(), r.ShiftId,
                    r.CashierSub, r.Audit?.Operator?.Sub, r.Terminal,
                    null);
                var result = await _orders.Actions.UpdateOrderFieldsAsync(
                    _orders.OrderFolder(o.LocationId),
                    o.OrderId, Receipts.PaySignal(r.Method, body), ct);
                if (result.Success)
                {
                    // onSuccess fires first, then Paid, then a Fiscal stage with the no-receipt
                    // text. The listener always learns that no fiscal receipt follows this
                    // payment.
                    onSuccess?.Invoke();
                    onStage?.Invoke(new PayStage.Paid(fb.Total,
                        r.Tip, r.Method, null));
                    onStage?.Invoke(new PayStage.Fiscal(null,
                        Texts.PayNoDetailsNoReceipt));
                }
                else
                {
                    // A refused write reports the sync error text, or the generic failure text
                    // when that text is null.
                    onStage?.Invoke(new PayStage.Failed(
                        SyncErrorText(result.Error)
                        ?? Texts.FlashActionFailed));
                }
                return (result, _orders.FlashMarkedPaidText);
            },
            c => onStage?.Invoke(new PayStage.Paid(fb.Total, r.Tip, r.Method, c)),
            why => onStage?.Invoke(new PayStage.Failed(why)));
    }

    /// <summary>
    /// The rest-of-bill sale: null unless the partials put the order in
    /// rest mode; otherwise the planned lines, totals, tenders and the
    /// closing fiscal op id.
    /// </summary>
    internal RestClose? RestSaleOf(OrderFile file, string orderId,
        IReadOnlyList<ReceiptItemInput>? items, PayQuote q, StoredValueSettle sv,
        IReadOnlySet<string>? ownReceiptOnline = null)
    {
        // Each partial becomes a view. An online partial whose id is in ownReceiptOnline is marked
        // OwnReceipt; a null set marks none.
        var partials = file.PosPayment?.Partials?.Select(p =>
        {
            var view = PartialView.Of(p);
            return QrPay.IsOnlinePart(p) && p.Id is { } id
                && (ownReceiptOnline?.Contains(id) ?? false)
                ? view with { OwnReceipt = true }
                : view;
        }).ToList();
        // Amounts enter the plan in minor units, rounded rather than truncated. For example, 12.34
        // times 100 can come out as 1233.999…, which rounds to 1234.
        var plan = RestSale.Plan(items, partials,
            KotlinMath.RoundToLong(q.ChargedTotal * 100d),
            KotlinMath.RoundToLong(q.Tip * 100d));
        // Without rest mode there is no rest-of-bill sale, and the caller gets null.
        if (!plan.RestMode)
            return null;
        // When the plan has nothing to fiscalize, the fiscal list is empty. Otherwise it carries
        // the items plus the service fee line and the check discount.
        IReadOnlyList<FiscalItemLine> fiscalItems = plan.NothingToFiscalize
            ? Array.Empty<FiscalItemLine>()
            : RestSale.FiscalItems(plan.Items, plan.ServiceFeeMinor,
                Texts.FiscalServiceLine, plan.CheckDiscountMinor);
        var opId = RestSale.ClosingFiscalOpId(orderId, partials);
        var tender = sv.Tender;
        // The charged shares are the tender's payments when it has at least one. Otherwise they
        // are a single share of the quoted due in the settle method.
        IReadOnlyList<PaymentShare> charged = tender?.Payments is { Count: > 0 } pays
            ? pays
            : [new PaymentShare(sv.Method, q.Due, null, null)];
        // Partial tenders come first, then charged shares above zero. Zero or negative shares are
        // dropped.
        IReadOnlyList<PaymentShare> orderPayments =
            [.. RestSale.PartTenders(partials), .. charged.Where(p => p.Amount > 0d)];
        // Minor sums convert back to major units. The grand total is target plus tip: 4500 and 500
        // give 50.00. A null tender starts from an empty one, and the receipt id is "rcp_" plus
        // the op id.
        return new RestClose(plan.Items, plan.GoodsMinor / 100d,
            plan.ServiceFeeMinor / 100d, plan.TipMinor / 100d,
            (plan.TargetMinor + plan.TipMinor) / 100d,
            (tender ?? new StoredValueTender()) with { OrderPayments = orderPayments },
            new RestSaleFiscal(fiscalItems, opId, "rcp_" + opId));
    }

    public string FiscalFlashMessage(FiscalOutcome fiscal)
        => Receipts.FiscalText(fiscal, Texts.FiscalPrinted, Texts.FiscalViaLanSuffix,
            Texts.FiscalSkipped, Texts.FiscalFailed);

    /// <summary>
    /// A tip added after payment: plans it against the order's canon and,
    /// when <paramref name="write"/>, writes the signal. A duplicate is
    /// answered as an empty success.
    /// </summary>
    public async Task<TipAfterPlan> TipAfterPaymentAsync(string locationId, string orderId,
        double amount, string method, string shiftId, string tipAfterId,
        JsonObject? terminal = null, bool write = true, CancellationToken ct = default)
    {
        // The gate check runs only when writing; a planning-only call skips it.
        if (write)
            PosWriteGate.Current.Ensure(PosWritePoint.Payment, nameof(TipAfterPaymentAsync));
        var folder = _orders.OrderFolder(locationId);
        var canon = await _orders.FetchOrderCanonAsync(folder, orderId, ct);
        var actor = Actor();
        // The timestamp is UTC with milliseconds and a Z suffix. It uses the invariant culture, so
        // the locale never changes its digits or separators.
        var plan = TipAfterPayment.Plan(canon, amount, method, shiftId, tipAfterId,
            _time.GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                CultureInfo.InvariantCulture),
            actor?.Item1, actor?.Item2, terminal);
        // A duplicate is answered as Ok with an empty signal and the requested amount. This
        // returns before the write, so nothing is written a second time.
        if (plan is TipAfterPlan.Rejected { Reason: "duplicate" })
            return new TipAfterPlan.Ok(new JsonObject(), amount);
        // Without write, or on any other rejection, the plan comes back unchanged. A dry run
        // therefore returns an Ok plan whose signal was never sent.
        if (!write || plan is not TipAfterPlan.Ok ok)
            return plan;
        var result = await _orders.Actions.UpdateOrderFieldsAsync(folder, orderId, ok.Signal, ct);
        // A refused write throws instead of returning the plan, so a caller never receives Ok for
        // a tip that was not stored.
        if (!result.Success)
            throw new InvalidOperationException(SyncErrorText(result.Error) ?? "tip write failed");
        return plan;
    }
}

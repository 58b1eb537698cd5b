using System.Text.Json.Nodes;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.RuSale;
using Garvora.Orders.State;

namespace Garvora.Orders.Pay;

/// <summary>
/// Action: pay an order. An order without loaded detail records the POS
/// payment only; otherwise the order is closed by issuing its itemised
/// receipt through the selected remote receipt provider, with tips.
/// </summary>
public sealed class OrderPayment
{
    private readonly OrdersMonitorController _ctl;
    private readonly RemoteReceipt _remote;
    private readonly Func<PaymentTexts> _texts;
    // Re-check durability before billing; nullable so callers without a shift
    // still work. A throw is treated as "not pending" (fail safe: don't block
    // on a transport fault).
    private readonly Func<string, bool>? _paymentUnreconciled;
    // RU fiscal gate: the catalog index used to refuse a basket holding marked or
    // alcohol items that cannot be sold this way. Null skips the gate.
    private readonly Func<CancellationToken, Task<RuSaleIndex>>? _ruIndex;
    // Bound on the fresh detail fetch before billing; on expiry the cached
    // detail is used instead.
    private readonly TimeSpan _canonTimeout;

    public OrderPayment(OrdersMonitorController ctl, RemoteReceipt remote, Func<PaymentTexts> texts,
        Func<string, bool>? paymentUnreconciled = null, TimeSpan? canonTimeout = null,
        Func<CancellationToken, Task<RuSaleIndex>>? ruIndex = null)
    {
        _ctl = ctl;
        _remote = remote;
        _texts = texts;
        _paymentUnreconciled = paymentUnreconciled;
        _ruIndex = ruIndex;
        // The default is four seconds; past it, billing falls back on the cached detail.
        _canonTimeout = canonTimeout ?? TimeSpan.FromSeconds(4);
    }

    /// <summary>The loaded detail iff it belongs to <paramref name="o"/>;
    /// an order with no fetched detail still pays fiscal-free.</summary>
    private OrderFile? DetailOf(OrderSummary o)
    {
        var d = _ctl.Detail.Order;
        // A detail for another order, which is possible after the selection moved, is treated as
        // no detail. The comparison ignores case.
        return d != null && string.Equals(d.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase) ? d : null;
    }

    private string CurrencyFor(string locationId)
        => _ctl.Orders.Locations.FirstOrDefault(l => l.Id == locationId)?.Currency ?? "GEL";

    /// <summary>The bill math lives in <see cref="PayCalc"/>. <c>null</c> while
    /// the order has no loaded detail.</summary>
    public PayQuote? Quote(OrderSummary o, string method, double extraTip)
    {
        var d = DetailOf(o);
        return d == null ? null : PayCalc.Quote(d, CurrencyFor(o.LocationId), method, extraTip, CashDiscountPercent(o.LocationId));
    }

    /// <summary>Cash-payment discount, e.g. 0.03 = 3%; zero for a location
    /// without one. Read live from the location.</summary>
    public double CashDiscountPercent(string locationId)
    {
        var p = _ctl.Orders.Locations.FirstOrDefault(l => l.Id == locationId)?.CashDiscountPercent;
        // NaN, infinity, zero and negative values all mean "no discount", so a bad setting can
        // never raise the bill.
        return p is { } v && double.IsFinite(v) && v > 0d ? v : 0d;
    }

    public async Task PayAsync(PayRequest r, Action<PayStage> onStage, CancellationToken ct = default)
    {
        var t = _texts();
        var order = r.Order;
        var d = DetailOf(order);
        onStage(new PayStage.Sending());

        // The order of the gates matters. The merged-bill check runs first so the RU gate and the
        // payment both see a basket that has not changed under the cashier.
        var refusal = await MergedRefusalAsync(order, d, t, ct).ConfigureAwait(false);
        if (refusal != null)
        {
            onStage(new PayStage.Failed(refusal));
            return;
        }

        var saleRefusal = await RuSaleRefusalAsync(order, d, t, ct).ConfigureAwait(false);
        if (saleRefusal != null)
        {
            onStage(new PayStage.Failed(saleRefusal));
            return;
        }

        // Last durability check before paying. Fail safe: an unknown store
        // must not block the pay.
        if (_paymentUnreconciled != null && SafeUnreconciled(order.OrderId))
        {
            onStage(new PayStage.Failed(t.PaymentUncertain));
            _ctl.ShowFlash(t.PaymentUncertain);
            return;
        }

        // Without detail there is nothing to itemise, so the payment is recorded as POS-only.
        if (d == null)
        {
            await PayWithoutDetailsAsync(r, t, onStage, ct).ConfigureAwait(false);
            return;
        }

        await PayWithDetailsAsync(r, d, t, onStage, ct).ConfigureAwait(false);
    }

    private bool SafeUnreconciled(string orderId)
    {
        // Any exception counts as "settled" so that a store fault cannot lock the till.
        try { return _paymentUnreconciled!(orderId); }
        catch { return false; }
    }

    /// <summary>The RU mark gate over the cached basket. <c>null</c> = no catalog /
    /// no basket / not an RU marking country / nothing refused → pay proceeds.
    /// A faulted catalog lookup uses the empty index.</summary>
    private async Task<string?> RuSaleRefusalAsync(OrderSummary o, OrderFile? file, PaymentTexts t, CancellationToken ct)
    {
        if (_ruIndex == null || file == null) return null;   // no catalog or no basket yet
        if (!RuSaleGate.IsRuMarkingCountry(_ctl.Orders.Locations.FirstOrDefault(l => l.Id == o.LocationId)?.Country)) return null;
        RuSaleIndex index;
        // Only cancellation escapes. Any other catalog fault checks against the empty index, so
        // pay is never blocked by a failing lookup.
        try { index = await _ruIndex(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { index = RuSaleIndex.Empty; }
        // A nameless item falls back on its id for the refusal text.
        var lines = file.Items.Select(i => new RuSaleLine(i.ItemId, i.VariantId, i.ItemName ?? i.ItemId));
        return RuSaleGate.SaleRefusalText(lines, index, true,
            t.EgaisSaleRefused, t.MarkingSaleRefused,
            AlcoholRemoteSale.Of(file), t.AlcoholRemoteRefused);
    }

    /// <summary>
    /// The basket the bill must be built from: a fresh fetch of the order detail,
    /// bounded by the canon timeout. A failed or timed-out fetch falls back on the
    /// cached detail. Pure decision: <see cref="MergedBill.Refusal"/>.
    /// </summary>
    private async Task<string?> MergedRefusalAsync(OrderSummary o, OrderFile? cached, PaymentTexts t, CancellationToken ct)
    {
        OrderFile? fresh = null;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_canonTimeout);
            fresh = await _ctl.OrdersRepository.FetchOrderDetailsAsync(_ctl.OrderFolder(o.LocationId), o.OrderId, cts.Token).ConfigureAwait(false);
        }
        // Our own deadline or an unreachable backend falls back on the cache.
        // The caller's cancel still propagates.
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { fresh = null; }
        // A null fresh detail with no cache still reaches the decision. MergedBill decides what an
        // absent basket means.
        return MergedBill.Refusal(o.Status, fresh ?? cached, t.BillMergedRefused);
    }

    /// <summary>Detail-less POS fallback: the cashier confirmed the method + tip
    /// (+ cash received). One <c>pay_order</c>; no receipt is posted (no items to
    /// fiscalise).</summary>
    private Task PayWithoutDetailsAsync(PayRequest r, PaymentTexts t, Action<PayStage> onStage, CancellationToken ct)
    {
        var o = r.Order;
        // The cash received is applied to the fallback amount, which yields the received and
        // change amounts posted with pay_order.
        var fb = FallbackPosPayment.Of(o.TotalAmount, r.Tip, r.Method).WithCashReceived(r.CashReceived);
        return _ctl.RunOrderActionAsync(
            o, "paid", true,
            async () =>
            {
                var result = await _ctl.Actions.PayWithPosPaymentAsync(
                    _ctl.OrderFolder(o.LocationId), o.OrderId,
                    r.Method, fb.Total, r.Tip, fb.Received, fb.Change,
                    r.ShiftId, r.CashierSub, r.OperatorSub, null, ct).ConfigureAwait(false);
                // Success and failure are reported to the dialog here. The flash text returned
                // below is separate.
                if (result.Success)   // the cashier dialog reads this, never the flash
                {
                    onStage(new PayStage.Paid(fb.Total, r.Tip, r.Method));
                    // The Fiscal stage is still emitted with no fiscal result, so the dialog can
                    // finish and show why no receipt was printed.
                    onStage(new PayStage.Fiscal(null, t.NoDetailsNoReceipt));
                }
                else onStage(new PayStage.Failed(result.Error ?? t.ActionFailed));
                return (result, t.FlashMarkedPaid);
            },
            c => onStage(new PayStage.Paid(fb.Total, r.Tip, r.Method, c)),
            e => onStage(new PayStage.Failed(e)));
    }

    /// <summary>
    /// The detailed path: the bill is quoted from the loaded detail, and the
    /// itemised receipt is issued through the selected remote receipt provider.
    /// When earlier partial payments put the order in rest mode, the receipt
    /// carries only the rest (see <see cref="RestClose"/>).
    /// </summary>
    private Task PayWithDetailsAsync(
        PayRequest r, OrderFile file, PaymentTexts t, Action<PayStage> onStage, CancellationToken ct)
    {
        var o = r.Order;
        // Display names for the coded modifiers; unknown codes show their own id.
        var optionNames = _ctl.Orders.MenuNames.Options;
        var items = Receipts.FromOrderItems(
            BillBuilder.ActiveItems(file), id => optionNames.TryGetValue(id, out var n) ? n : id);
        var q = PayCalc.Quote(file, CurrencyFor(o.LocationId), r.Method, r.Tip, CashDiscountPercent(o.LocationId));
        // Tender is resolved only for cash with an entered amount. It is resolved against the
        // quoted due, not the charged total, so the change excludes what earlier parts paid.
        CashTender.Result? tender = r.Method == "cash" && r.CashReceived is { } received
            ? CashTender.Resolve(received, q.Due)
            : null;
        // Rest mode replaces the items and totals with what remains after partials. Add-on tax,
        // packaging and delivery lines are then left off, because they belong only to a full
        // receipt.
        var rest = RestClose(file, o.OrderId, items, q, r.Method, t.FiscalServiceLine);
        // A blank QR name falls back on the QR code itself, with the file's values preferred over
        // the summary's.
        var qrCodeName = string.IsNullOrWhiteSpace(file.QrCodeName ?? o.QrCodeName)
            ? file.QrCode ?? o.QrCode
            : file.QrCodeName ?? o.QrCodeName;
        var input = new IssueRemoteReceiptInput(
            _ctl.OrderFolder(o.LocationId), o.OrderId, o.LocationId,
            rest?.Items ?? items,
            rest?.Subtotal ?? q.Subtotal,
            rest?.ServiceFee ?? q.ServiceFee,
            rest?.Tip ?? q.Tip,
            rest?.ReceiptTotal ?? q.ChargedTotal,
            r.Method, null,
            tender?.Received, tender?.Change,
            r.ShiftId, r.CashierSub,
            // The cash discount is posted as a receipt reduction.
            q.CashDiscount > 0d ? new ReceiptDiscountInfo(q.CashDiscount, null, "cash") : null,
            rest?.OrderPayments,
            t.FiscalServiceLine,
            rest?.Fiscal,
            20000,
            rest == null ? q.AddOnTax?.ReceiptBlock() : null,
            qrCodeName,
            q.FiscalCheckDiscountMinor(items),
            rest == null ? q.PackagingLine(OrderPackagingFee.NameOf(file.PackagingFee, t.PackagingLine)) : null,
            rest == null ? q.DeliveryLine(t.DeliveryLine) : null);
        return _ctl.RunOrderActionAsync(
            o, "paid", true,
            async () =>
            {
                try
                {
                    var result = await _remote.IssueAsync(input, r.OperatorSub, step => onStage(step switch
                    {
                        RemoteReceiptStep.Paid => new PayStage.Paid(q.Due, q.Tip, r.Method),
                        RemoteReceiptStep.ReceiptRecorded => new PayStage.Receipt(true),
                        _ => new PayStage.Receipt(false),
                    }), ct).ConfigureAwait(false);
                    var text = Receipts.FiscalText(result.Fiscal, t.FiscalPrinted, t.FiscalViaLanSuffix, t.FiscalSkipped, t.FiscalFailed);
                    onStage(new PayStage.Fiscal(result.Fiscal, text));
                    // The fiscal text doubles as the flash message, whether the print succeeded,
                    // was skipped or failed.
                    return (new SignalResult(true, "success", null, null, null), text);
                }
                catch (IssueReceiptException ex)
                {
                    onStage(new PayStage.Failed(ex.Result?.Error ?? ex.Message));
                    return (ex.Result ?? new SignalResult(false, "failed", null, ex.Message, null), t.ActionFailed);
                }
            },
            c => onStage(new PayStage.Paid(q.Due, q.Tip, r.Method, c)),
            e => onStage(new PayStage.Failed(e)));
    }

    /// <summary>The rest-mode close of an order with earlier partial payments:
    /// the remaining items and totals, the earlier part tenders plus the due
    /// share, and the closing fiscal operation. <c>null</c> when the order is
    /// not in rest mode.</summary>
    internal static RestCloseData? RestClose(
        OrderFile file, string orderId, IReadOnlyList<ReceiptItemInput> items, PayQuote q, string method, string serviceLine)
    {
        // Partials are read from the loaded detail, so rest mode only engages when that detail
        // already carries the earlier part payments. An order whose part payments are absent from
        // the detail closes as a full receipt.
        var partials = file.PosPayment?.Partials?.Select(PartialView.Of).ToList();
        // Amounts cross into RestSale in minor units. A charged total of 12.345 becomes 1235 after
        // RoundLong, and a tip of 2.5 becomes 250, so the plan never sums floating cents.
        var plan = RestSale.Plan(items, partials,
            BillMoney.RoundLong(q.ChargedTotal * 100d), BillMoney.RoundLong(q.Tip * 100d));
        if (!plan.RestMode) return null;
        // When the earlier parts already covered every item, the closing receipt still carries its
        // operation id but fiscalises no lines.
        IReadOnlyList<FiscalItemLine> fiscalItems = plan.NothingToFiscalize
            ? Array.Empty<FiscalItemLine>()
            : RestSale.FiscalItems(plan.Items, plan.ServiceFeeMinor, serviceLine, plan.CheckDiscountMinor);
        var opId = RestSale.ClosingFiscalOpId(orderId, partials);
        var due = new PaymentShare(method, q.Due, null, null);
        // A fully prepaid rest gives a zero due, which adds no share. The receipt then lists only
        // the earlier part tenders.
        IEnumerable<PaymentShare> dueShares = due.Amount > 0d ? [due] : [];
        var payments = RestSale.PartTenders(partials).Concat(dueShares).ToList();
        return new RestCloseData(
            plan.Items,
            plan.GoodsMinor / 100d,
            plan.ServiceFeeMinor / 100d,
            plan.TipMinor / 100d,
            (plan.TargetMinor + plan.TipMinor) / 100d,
            payments,
            new RestSaleFiscal(fiscalItems, opId, "rcp_" + opId));
    }

    internal sealed record RestCloseData(
        IReadOnlyList<ReceiptItemInput> Items,
        double Subtotal,
        double ServiceFee,
        double Tip,
        double ReceiptTotal,
        IReadOnlyList<PaymentShare> OrderPayments,
        RestSaleFiscal Fiscal);
}

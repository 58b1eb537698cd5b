using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Orders.Pay;
using Garvora.Orders.Signals;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;
using Garvora.Core.Models;
using Garvora.Sync;

namespace Garvora.Pos.Controller;

/// <summary>
/// POS receipt issuance. The payment-method signal is the trigger; the receipt is recorded
/// BEFORE the fiscal sale — a lost fiscal receipt is recoverable, a lost commercial record is not.
/// </summary>
public sealed partial class PosReceiptIssuer
{
    private OrderActionsRepository _actions;

    private ReceiptsClient _receipts;

    private PosFiscalChannel _fiscal;

    private readonly System.TimeProvider _time;

    /// <summary>Durable local ledger; absent, receipts are recorded over direct HTTP.</summary>
    private System.Func<Garvora.Pos.Sync.ReceiptsJournal> _journal;

    private SaleSagaStore _sagas;

    /// <summary>The unresolved-sale store, for the GUI's pending affordances — null when sales
    /// have no durable capture at all.</summary>
    public SaleSagaStore Sagas => _sagas;

    public PosReceiptIssuer(OrderActionsRepository actions, ReceiptsClient receipts, PosFiscalChannel fiscal,
        System.TimeProvider time = null, System.Func<Garvora.Pos.Sync.ReceiptsJournal> journal = null,
        SaleSagaStore sagas = null)
    {
        _actions = actions;
        _receipts = receipts;
        _fiscal = fiscal;
        _journal = journal;
        _sagas = sagas;
        _time = time ?? System.TimeProvider.System;
    }

    internal sealed record Recorded(Receipt Receipt, bool Pending = false, string OpId = null,
        string Code = null, bool NotQueued = false);

    /// <summary>One receipt record → its single decision. Durable-local when a journal is
    /// injected; otherwise, or when the journal did not queue it and the fallback is allowed,
    /// direct HTTP.</summary>
    private async System.Threading.Tasks.Task<Recorded> RecordAsync(
        RecordReceiptInput input, bool httpFallback, System.Threading.CancellationToken ct)
    {
        // The factory is invoked on every call, so a journal attached or detached later is picked
        // up; a null result means direct HTTP.
        var journal = _journal?.Invoke();
        if (journal != null)
        {
            // The body is built once so the opId read here is the same one the journal stores and
            // later writes back.
            var body = _receipts.RecordBody(input);
            var opId = JsonText.Str(body, "opId");
            var result = await journal.RecordAsync(body, input.OrderId, null, ct).ConfigureAwait(false);
            Recorded decided;
            switch (result)
            {
                case ReceiptsJournal.Result.Applied a:
                    decided = new Recorded(a.Receipt, OpId: opId);
                    break;
                case ReceiptsJournal.Result.Pending:
                    decided = new Recorded(null, Pending: true, OpId: opId);
                    break;
                // The guard order matters: this case must stay above the plain Failed case, or a
                // failure with no operation id would be reported as queued.
                case ReceiptsJournal.Result.Failed f when f.OperationId is null:
                    // The journal did not durably accept it — a local write error, not a
                    // connectivity problem.
                    decided = new Recorded(null, Code: f.Code, NotQueued: true);
                    break;
                case ReceiptsJournal.Result.Failed f:
                    // Journaled and retained for writeback — the stable opId is on the result.
                    decided = new Recorded(null, OpId: opId, Code: f.Code);
                    break;
                case ReceiptsJournal.Result.Refused refused:
                    // Nothing was recorded.
                    decided = new Recorded(null, Code: refused.Code, NotQueued: true);
                    break;
                default:
                    decided = new Recorded(null, Code: "unknown");
                    break;
            }
            // Only a record the journal did not queue may fall through to HTTP; an applied,
            // pending or retained one returns here so the same receipt is never sent twice.
            if (!decided.NotQueued || !httpFallback) return decided;
        }
        try
        {
            var record = await _receipts.RecordReceiptAsync(input, ct).ConfigureAwait(false);
            return new Recorded(record);
        }
        catch (System.Exception ex) when (!(ex is System.OperationCanceledException && ct.IsCancellationRequested))
        {
            return new Recorded(null, Code: ex.Message);
        }
    }

    /// <summary>
    /// Millisecond UTC with a literal Z and invariant culture, so the timestamp does not vary with
    /// the machine's locale.
    /// </summary>
    private string NowIso() =>
        _time.GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Issue the sale receipt: signal-first (the update carries paymentMethod + payment, whose
    /// change IS the trigger), then record the receipt, then the fiscal sale. Each stage fires
    /// <paramref name="onStep"/> so the UI mirrors the busy states.
    /// </summary>
    public async System.Threading.Tasks.Task<PosReceiptResult> IssueAsync(
        PosIssueInput input, System.Action<RemoteReceiptStep> onStep = null,
        System.Threading.CancellationToken ct = default)
    {
        var sale = input.Sale;
        var now = NowIso();
        var payment = sale.PaymentMethod;
        // Money is rounded to two decimals away from zero before it enters the payment body, so
        // the signal and the receipt agree on cents.
        var round2 = Receipts.Round2Away(sale.Total);
        var tip = Receipts.Round2Away(sale.Tip);
        var payData = StoredValueWire.PosPaymentBody(
            payment, round2, tip,
            sale.Received is double r ? Receipts.Round2Away(r) : null,
            sale.Change is double c ? Receipts.Round2Away(c) : null,
            now, sale.ShiftId, sale.CashierSub, input.Audit?.Operator?.Sub,
            input.Terminal, input.StoredValue);
        var payload = Receipts.PaySignal(sale.PaymentMethod, payData);
        // Corporate consequences ride their OWN key, never inside payment.*.
        var corporate = input.StoredValue?.Corporate;
        // The clone keeps the caller's corporate node from being reparented into this payload; a
        // JsonNode can only have one parent.
        if (corporate is { Count: > 0 }) payload["corporate"] = corporate.DeepClone();
        var record = RecordInput(input);
        // The saga is saved before the update signal, so a crash after the signal still leaves a
        // durable record of a paid sale to resume.
        var saga = BeginSale(record, sale.Domain, now, offline: false);
        var updated = await _actions.UpdateOrderFieldsAsync(sale.Domain, sale.OrderId, payload, ct)
            .ConfigureAwait(false);
        // A failed signal means the order was not marked paid, so dropping the saga leaves nothing
        // half-done.
        if (!updated.Success)
        {
            // Nothing was recorded — the sale is fully undone (the cashier just retries).
            SaleDropped(saga);
            throw new IssueReceiptException($"update signal failed: {updated.Error}", updated);
        }
        SalePaid(saga);
        onStep?.Invoke(RemoteReceiptStep.Paid);
        var rec = await RecordAsync(record, httpFallback: true, ct).ConfigureAwait(false);
        // Pending counts as accepted: the journal owns the record from here, so the saga can be
        // removed.
        SaleRecorded(saga, accepted: rec.Receipt != null || rec.Pending, rec.Code);
        onStep?.Invoke(rec.Receipt != null || rec.Pending ? RemoteReceiptStep.ReceiptRecorded : RemoteReceiptStep.ReceiptFailed);
        // The fiscal sale runs even when the record failed; the saga keeps the unrecorded sale for
        // ResumeSalesAsync.
        // A fiscal-first sale was printed before it was paid: its outcome stands, nothing prints twice.
        var fiscal = input.PreIssued ?? await FiscalSaleAsync(input, allowCloud: true, ct).ConfigureAwait(false);
        return new PosReceiptResult(rec.Receipt, fiscal, rec.Pending, rec.OpId, rec.Code);
    }

    /// <summary>A part-pay sale: the part receipt + fiscal sale only — no signal
    /// (<see cref="IssueAsync"/>'s signal-first part is the single-settlement path).</summary>
    public async System.Threading.Tasks.Task<PosReceiptResult> IssuePartAsync(
        PosIssueInput input, System.Threading.CancellationToken ct = default)
    {
        // Rest carries the part's opId and items, which the record and the fiscal payload both
        // rely on.
        if (input.Sale.Rest == null)
            throw new System.ArgumentException("part receipt needs Rest (opId of the part)", nameof(input));
        var rec = await RecordAsync(RecordInput(input), httpFallback: true, ct).ConfigureAwait(false);
        var fiscal = await FiscalSaleAsync(input, allowCloud: true, ct).ConfigureAwait(false);
        return new PosReceiptResult(rec.Receipt, fiscal, rec.Pending, rec.OpId, rec.Code);
    }

    /// <summary>
    /// An offline sale: one durable receipt record, no signal and no fiscal sale.
    /// Null without a journal (the caller persists a local receipt itself).
    /// </summary>
    public async System.Threading.Tasks.Task<PosReceiptResult> RecordOfflineSaleAsync(
        PosIssueInput input, System.Threading.CancellationToken ct = default, SaleSaga saga = null)
    {
        // Without a journal there is nowhere durable to keep an offline record, so the caller is
        // told by a null result.
        if (_journal?.Invoke() == null) return null;
        var rec = await RecordAsync(RecordInput(input), httpFallback: false, ct).ConfigureAwait(false);
        SaleRecorded(saga, accepted: rec.Receipt != null || rec.Pending, rec.Code);
        // The fiscal outcome is marked skipped because an offline sale issues no fiscal receipt
        // here; see OfflineFiscalAsync.
        return new PosReceiptResult(rec.Receipt,
            new FiscalOutcome(false, true, null, null, null), rec.Pending, rec.OpId, rec.Code);
    }

    /// <summary>
    /// Persist the unresolved sale BEFORE anything can fail past the signal — null while sagas
    /// are absent or the sale has no order.
    /// </summary>
    internal SaleSaga BeginSale(RecordReceiptInput record, string domain, string paidAt, bool offline)
    {
        // A sale with no order id cannot be matched to an order later, so it gets no saga.
        if (_sagas == null || string.IsNullOrWhiteSpace(record.OrderId)) return null;
        // The SAME body the journal will carry.
        var body = _receipts.RecordBody(record);
        var saga = new SaleSaga
        {
            Id = JsonText.Str(body, "opId") ?? "rcp_" + record.OrderId,
            OrderId = record.OrderId,
            LocationId = record.LocationId,
            DomainFolder = domain,
            PaidAt = paidAt,
            ReceiptBody = body.ToJsonString(),
            Offline = offline,
            CreatedAtMs = _time.GetUtcNow().ToUnixTimeMilliseconds(),
        };
        // A saga write failure refuses the sale before the signal is sent, so nothing is marked
        // paid without a durable owner.
        try { _sagas.Save(saga); }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // No durable owner for the sale — refuse it.
            throw new IssueReceiptException(
                "sale saga write failed: " + ex.Message,
                new SignalResult(false, "failed", null, "journal_write_failed", null));
        }
        return saga;
    }

    /// <summary>Convenience: the domain/paidAt/offline of a live sale attempt.</summary>
    internal SaleSaga BeginSale(PosIssueInput input, string paidAt, bool offline) =>
        BeginSale(RecordInput(input), input.Sale.Domain, paidAt, offline);

    /// <summary>The sale prepared nothing past the signal → forget it (the cashier retries).</summary>
    internal void SaleDropped(SaleSaga saga)
    {
        if (saga == null) return;
        // Removal failures are swallowed; at worst the saga survives and a later resume records it
        // again under the same opId.
        try { _sagas?.Remove(saga.Id); } catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { }
    }

    /// <summary>The payment signal landed.</summary>
    internal void SalePaid(SaleSaga saga)
    {
        if (saga == null) return;
        try { _sagas?.Save(saga with { Phase = SalePhase.Paid }); }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { }
    }

    /// <summary>The receipt record returned — an accepted record resolves the sale; otherwise
    /// the sale is kept for another attempt.</summary>
    internal void SaleRecorded(SaleSaga saga, bool accepted, string code)
    {
        if (saga == null || _sagas == null) return;
        try
        {
            // A failed record keeps the saga in the Paid phase with a higher attempt count and the
            // last code, ready for the next resume.
            if (accepted) _sagas.Remove(saga.Id);
            else _sagas.Save(saga with { Phase = SalePhase.Paid, Attempts = saga.Attempts + 1, LastCode = code });
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Drive the sale sagas: for a sale whose payment is not yet confirmed, ask
    /// <paramref name="paymentLanded"/> (true — paid; false — drop the saga; null or a failed
    /// probe — keep it and probe later), then retry the receipt record of each paid sale.
    /// Returns how many sagas it resolved.
    /// </summary>
    public async System.Threading.Tasks.Task<int> ResumeSalesAsync(
        System.Func<SaleSaga, System.Threading.CancellationToken, System.Threading.Tasks.Task<bool?>> paymentLanded,
        System.Threading.CancellationToken ct = default)
    {
        if (_sagas == null) return 0;
        var resolved = 0;
        foreach (var item in _sagas.All())
        {
            ct.ThrowIfCancellationRequested();
            var saga = item;
            // Only sagas whose payment is unconfirmed are probed; Paid ones go straight to the
            // record retry.
            if (saga.Phase == SalePhase.Intent)
            {
                bool? landed;
                try { landed = await paymentLanded(saga, ct).ConfigureAwait(false); }
                catch (System.Exception ex) when (ex is not System.OperationCanceledException) { landed = null; }
                if (landed == null) continue;           // still unknown — keep, probe later
                if (landed == false) { SaleDropped(saga); continue; }   // nothing landed
                saga = saga with { Phase = SalePhase.Paid };
            }
            var body = JsonText.ParseObject(saga.ReceiptBody);
            // A body that no longer parses is skipped and the saga is left in place.
            if (body == null) continue;
            var rec = await RecordBodyAsync(body, saga.OrderId,
                httpFallback: !saga.Offline, ct).ConfigureAwait(false);
            var accepted = rec.Receipt != null || rec.Pending;
            SaleRecorded(saga, accepted, rec.Code);
            if (accepted) resolved++;
        }
        return resolved;
    }

    /// <summary>The receipt-record step over a prebuilt body (sale resumption): the journal
    /// when attached, else the direct HTTP client — same outcome contract as
    /// <see cref="RecordAsync"/>.</summary>
    internal async System.Threading.Tasks.Task<Recorded> RecordBodyAsync(
        JsonObject body, string orderId, bool httpFallback, System.Threading.CancellationToken ct)
    {
        var opId = JsonText.Str(body, "opId");
        var journal = _journal?.Invoke();
        if (journal != null)
        {
            var result = await journal.RecordAsync(body, orderId, null, ct).ConfigureAwait(false);
            Recorded decided;
            switch (result)
            {
                case ReceiptsJournal.Result.Applied a:
                    decided = new Recorded(a.Receipt, OpId: opId);
                    break;
                case ReceiptsJournal.Result.Pending:
                    decided = new Recorded(null, Pending: true, OpId: opId);
                    break;
                case ReceiptsJournal.Result.Failed f when f.OperationId is null:
                    // The journal did not durably accept it — local write error (see RecordAsync).
                    decided = new Recorded(null, Code: f.Code, NotQueued: true);
                    break;
                case ReceiptsJournal.Result.Failed f:
                    decided = new Recorded(null, OpId: opId, Code: f.Code);
                    break;
                case ReceiptsJournal.Result.Refused refused:
                    decided = new Recorded(null, Code: refused.Code, NotQueued: true);
                    break;
                default:
                    decided = new Recorded(null, Code: "unknown");
                    break;
            }
            // Same rule as RecordAsync: fall through only when the journal did not queue it and
            // fallback is allowed.
            if (!decided.NotQueued || !httpFallback) return decided;
        }
        // Reached with no journal and no fallback, so nothing could record the body; the sale is
        // reported as not queued.
        if (!httpFallback)
            return new Recorded(null, Code: "journal_write_failed", NotQueued: true);
        try
        {
            var record = await _receipts.RecordReceiptBodyAsync(body, ct).ConfigureAwait(false);
            return new Recorded(record, OpId: opId);
        }
        catch (System.Exception ex) when (!(ex is System.OperationCanceledException && ct.IsCancellationRequested))
        {
            return new Recorded(null, Code: ex.Message);
        }
    }

    /// <summary>The fiscal sale of an offline sale — the local transport only, never the cloud.</summary>
    public System.Threading.Tasks.Task<FiscalOutcome> OfflineFiscalAsync(
        PosIssueInput input, System.Threading.CancellationToken ct = default) =>
        FiscalSaleAsync(input, allowCloud: false, ct);

    /// <summary>Fiscal tail of a sale: the local transport first; a decided local outcome is
    /// final. The cloud is tried only when no local transport exists or it gave no answer.</summary>
    /// <param name="allowCloud">False for offline sales — gates ONLY the cloud path, the local
    /// attempt is untouched.</param>
    public async System.Threading.Tasks.Task<FiscalOutcome> FiscalSaleAsync(
        PosIssueInput input, bool allowCloud, System.Threading.CancellationToken ct = default)
    {
        var sale = input.Sale;
        // A part with an empty item list has nothing to fiscalize, so it is reported as skipped
        // instead of sending an empty receipt.
        if (sale.Rest?.Items is { Count: 0 })
            return new FiscalOutcome(false, true, null, null, null);
        try
        {
            var fiscalItems = Receipts.FiscalItemsOf(sale, false);
            var fiscalMinor = Receipts.SumFiscalMinor(fiscalItems);
            // When the corporate share is excluded and nothing else is left to report, no fiscal
            // receipt is issued.
            if (CorporateReceiptSkipped(input, fiscalMinor))
                return new FiscalOutcome(false, true, null, null, null);
            var payload = SalePayload(input, fiscalItems, fiscalMinor, null);
            var lanSale = _fiscal.LanSale;
            if (lanSale != null)
            {
                var lanPayload = payload;
                // The capability-shaped payload needs the device status first.
                if (StoredValueWire.NeedsFiscalCaps(input.StoredValue) || Receipts.HasDeliveryLine(sale))
                {
                    var caps = StoredValueWire.FiscalPayCapsOf(
                        await StatusAsync(sale.LocationId, ct).ConfigureAwait(false));
                    lanPayload = SalePayload(input,
                        Receipts.FiscalItemsOf(sale, caps?.SubjectSign ?? false), fiscalMinor, caps);
                }
                var local = await LanAsync(lanSale, sale.LocationId, lanPayload, ct).ConfigureAwait(false);
                if (local != null)
                {
                    var decided = LanFiscal.Decide(local);
                    // A decided local outcome is final, whether success or failure, so the cloud
                    // never prints a second receipt.
                    if (decided != null) return decided;
                    // An undecided local answer on an offline sale is reported as skipped and
                    // tagged "lan".
                    if (!allowCloud) return new FiscalOutcome(false, true, null, null, "lan");
                    // The cloud gets the capability-free payload, because it has no device status
                    // to shape it.
                    return await CloudAsync(sale.LocationId, payload, sale.TimeoutMs, ct).ConfigureAwait(false);
                }
            }
            if (!allowCloud) return new FiscalOutcome(false, true, null, null, null);
            return await CloudAsync(sale.LocationId, payload, sale.TimeoutMs, ct).ConfigureAwait(false);
        }
        catch (System.Exception ex) when (!(ex is System.OperationCanceledException && ct.IsCancellationRequested))
        {
            return new FiscalOutcome(false, false, ex.Message, null, null);
        }
    }

    /// <summary>The sale's fiscal payments, shaped by the device capabilities when known.</summary>
    internal static System.Collections.Generic.IReadOnlyList<(string Mode, int Amount)> SalePayments(
        PosIssueInput input, int fiscalMinor, FiscalPayCaps caps)
    {
        var st = input.StoredValue;
        return StoredValueWire.FiscalSalePayments(fiscalMinor, input.Sale.PaymentMethod,
            st?.GiftCardFiscalMinor ?? 0, st?.DebtFiscalMinor ?? 0, caps,
            st?.CorporateFiscalMinor ?? 0, st?.CorporateFiscalMode ?? "prepaid");
    }

    /// <summary>
    /// Whether a sale whose corporate-covered part is excluded from fiscalization skips the
    /// fiscal receipt altogether — never for part receipts.
    /// </summary>
    internal static bool CorporateReceiptSkipped(PosIssueInput input, int fiscalMinor)
    {
        var st = input.StoredValue;
        if (st == null) return false;
        // Only an excluded corporate share that is positive, on a whole sale and not a part, can
        // skip the receipt.
        if (st.CorporateFiscalMode != "exclude" || st.CorporateFiscalMinor <= 0
            || input.Sale.Rest != null) return false;
        var reported = SalePayments(input, fiscalMinor, null);
        return StoredValueWire.CorporateReceiptSkipped(st.CorporateFiscalMode,
            System.Math.Min(st.CorporateFiscalMinor, fiscalMinor), fiscalMinor, reported,
            st.GiftCardFiscalMinor > 0 || st.CoveredMinor - st.CorporateMinor > 0,
            input.Sale.Items.Any(i => i.Egais is not null || i.MarkingCode is not null));
    }

    /// <summary>The fiscal sale payload: items, payments and — for a corporate or debt leg —
    /// the paymentMethodSign.</summary>
    public static JsonObject SalePayload(PosIssueInput input,
        System.Collections.Generic.IReadOnlyList<FiscalItemLine> fiscalItems, int fiscalMinor, FiscalPayCaps caps)
    {
        var sale = input.Sale;
        var st = input.StoredValue;
        var payments = SalePayments(input, fiscalMinor, caps);
        // A corporate sign wins; the debt sign is set only when no corporate sign applies.
        var sign = st == null || st.CorporateFiscalMinor <= 0
            ? null
            : StoredValueWire.CorporateSaleSign(st.CorporateFiscalMode, caps,
                st.GiftCardFiscalMinor > 0 || st.CoveredMinor - st.CorporateMinor > 0
                || payments.Any(p => p.Mode is "cash" or "card"));
        sign ??= st == null || st.DebtFiscalMinor <= 0
            ? null
            : StoredValueWire.DebtSaleSign(caps,
                st.CoveredMinor > 0 || payments.Any(p => p.Mode is "cash" or "card"));
        var payload = new JsonObject
        {
            ["opId"] = sale.Rest?.OpId ?? sale.OrderId,
            ["items"] = new JsonArray(fiscalItems.Select(l => l.ToJson()).ToArray()),
            ["payments"] = new JsonArray(payments
                .Select(p => (JsonNode)new JsonObject { ["mode"] = p.Mode, ["amount"] = p.Amount })
                .ToArray()),
        };
        if (sign != null) payload["paymentMethodSign"] = sign;
        return payload;
    }

    /// <summary>A refund's fiscal lines reconstructed FROM the refund record, with the residual
    /// on the service line (the delivery part on the delivery line), and its total in minor
    /// units.</summary>
    public static (System.Collections.Generic.IReadOnlyList<FiscalItemLine> Fiscal, int MinorTotal) RefundFiscalLines(
        Receipt refund, string serviceLineName, FiscalDeliveryLine delivery = null)
    {
        var fiscal = RefundItemLines(refund);
        // The absolute total is used because a refund record may carry a negative total; e.g.
        // -12.345 becomes 1235 minor units with away-from-zero rounding.
        var totalMinor = (int)KotlinMath.RoundToLong(System.Math.Abs(refund.Total) * 100);
        // A positive residual — rounding, discounts, a refunded delivery fee — is fiscalized so
        // the lines add up to the total.
        var residual = RefundResidualMinor(fiscal, totalMinor);
        if (residual > 0)
        {
            var deliveryLine = delivery?.FiscalLine(false);
            // The residual is split with the delivery line taking up to its fee first, e.g.
            // residual 700 with fee 500 gives delivery 500 and service 200.
            var svc = System.Math.Min(deliveryLine?.Price ?? 0, residual);
            if (residual > svc)
                fiscal.Add(new FiscalItemLine(serviceLineName, residual - svc));
            if (deliveryLine != null && svc > 0)
                fiscal.Add(deliveryLine with { Price = svc });
        }
        return (fiscal, totalMinor);
    }

    public static int RefundFiscalResidualMinor(Receipt refund) =>
        RefundResidualMinor(RefundItemLines(refund),
            (int)KotlinMath.RoundToLong(System.Math.Abs(refund.Total) * 100));

    /// <summary>The refund's delivery line — only for a delivery order with a positive, finite
    /// fee; otherwise null.</summary>
    public static FiscalDeliveryLine RefundDeliveryOf(OrderFile order, string name)
    {
        // A missing, non-finite or non-positive fee gives no delivery line, so the residual all
        // goes on the service line.
        if (order?.OrderType != "delivery"
            || order.Delivery?.Fee is not double fee || !double.IsFinite(fee) || fee <= 0)
            return null;
        return new FiscalDeliveryLine(name, fee);
    }

    /// <summary>Fiscal refund lines from the refund record: the negative-quantity rows, options
    /// folded into the name as <c>Base (Options)</c>, priced in minor units.</summary>
    private static System.Collections.Generic.List<FiscalItemLine> RefundItemLines(Receipt refund) =>
        refund.Items
            .Where(i => i.Qty < 0)
            .Select(i => new FiscalItemLine(
                i.Options != null ? $"{i.Name} ({i.Options})" : i.Name,
                (int)KotlinMath.RoundToLong(i.UnitPrice * 100),
                System.Math.Abs(i.Qty)))
            .ToList();

    private static int RefundResidualMinor(System.Collections.Generic.List<FiscalItemLine> lines, int totalMinor)
    {
        // With no refund lines there is no residual; a negative difference is clamped to zero, so
        // lines over the total add no line.
        return lines.Count == 0 ? 0 : System.Math.Max(0, totalMinor - Receipts.SumFiscalMinor(lines));
    }

    /// <summary>The receipt record of ONE sale (opId-idempotent).</summary>
    private static RecordReceiptInput RecordInput(PosIssueInput input)
    {
        var sale = input.Sale;
        return new RecordReceiptInput
        {
            LocationId = sale.LocationId, OrderId = sale.OrderId, ShiftId = sale.ShiftId,
            Items = sale.Items, Subtotal = sale.Subtotal, ServiceFee = sale.ServiceFee,
            Tip = sale.Tip, Total = sale.Total, Currency = sale.Currency,
            PayMethod = ReceiptWire.PayMethodOf(sale.PaymentMethod),
            Payments = input.StoredValue?.Payments ?? System.Array.Empty<PaymentShare>(),
            Received = sale.Received, Change = sale.Change,
            Audit = input.Audit,
            Discount = sale.Discount == null ? null : new ReceiptDiscount
            {
                Amount = sale.Discount.Amount, Percent = sale.Discount.Percent,
                Kind = sale.Discount.Kind,
            },
            TerminalTransactionId = TransactionIdOf(input.Terminal),
            ReceiptOpId = sale.Rest?.ReceiptOpId,
            Tax = sale.Tax,
            TableLabel = sale.TableLabel,
            Terminal = input.Terminal,
        };
    }

    private static string TransactionIdOf(JsonObject terminal) =>
        terminal?["transactionId"] is JsonValue v && v.TryGetValue<string>(out var id) && !string.IsNullOrWhiteSpace(id)
            ? id : null;

    /// <summary>The local fiscal device status — null when there is no local probe or it failed.</summary>
    private async System.Threading.Tasks.Task<JsonNode> StatusAsync(
        string locationId, System.Threading.CancellationToken ct)
    {
        var probe = _fiscal.LanStatus;
        if (probe == null) return null;
        try { return await probe(locationId, ct).ConfigureAwait(false); }
        catch (System.Exception ex) when (!(ex is System.OperationCanceledException && ct.IsCancellationRequested))
        { return null; }
    }

    private static async System.Threading.Tasks.Task<Garvora.Orders.Pay.LanSaleOutcome> LanAsync(
        System.Func<string, JsonObject, System.Threading.CancellationToken, System.Threading.Tasks.Task<Garvora.Orders.Pay.LanSaleOutcome>> lanSale,
        string locationId, JsonObject payload, System.Threading.CancellationToken ct)
    {
        // The payload is cloned so the local transport cannot change the copy that may later go to
        // the cloud.
        try { return await lanSale(locationId, (JsonObject)payload.DeepClone(), ct).ConfigureAwait(false); }
        catch (System.Exception ex) when (!(ex is System.OperationCanceledException && ct.IsCancellationRequested))
        {
            return new Garvora.Orders.Pay.LanSaleOutcome.Failed(ex.Message);
        }
    }

    private async System.Threading.Tasks.Task<FiscalOutcome> CloudAsync(
        string locationId, JsonObject payload, int timeoutMs, System.Threading.CancellationToken ct)
    {
        var cloud = _fiscal.Cloud;
        // No cloud channel is reported as skipped, not as a failure.
        if (cloud == null) return new FiscalOutcome(false, true, null, null, "cloud");
        try
        {
            var raw = await cloud.SendAsync(locationId, "fiscal.sale", payload,
                System.TimeSpan.FromMilliseconds(timeoutMs), ct).ConfigureAwait(false);
            return new FiscalOutcome(true, false, null, raw, "cloud");
        }
        catch (System.Exception ex) when (!(ex is System.OperationCanceledException && ct.IsCancellationRequested))
        {
            // Errors matching Receipts.Skippable are reported as skipped; any other error is
            // reported as a failure with its message.
            return Receipts.Skippable.IsMatch(ex.Message)
                ? new FiscalOutcome(false, true, null, null, "cloud")
                : new FiscalOutcome(false, false, ex.Message, null, "cloud");
        }
    }

    /// <summary>Whether any fiscal transport (local or cloud) is wired.</summary>
    public bool HasFiscalChannel => _fiscal.LanSale != null || _fiscal.Cloud != null;

    /// <summary>A finished fiscal body (its own items and payments) sent as it is: a decided local
    /// outcome is final, else the cloud is asked.</summary>
    public async System.Threading.Tasks.Task<FiscalOutcome> SendFiscalBodyAsync(
        string locationId, JsonObject body, int timeoutMs = 20000, System.Threading.CancellationToken ct = default)
    {
        if (_fiscal.LanSale is { } lanSale
            && await LanAsync(lanSale, locationId, body, ct).ConfigureAwait(false) is { } local
            && LanFiscal.Decide(local) is { } decided)
            return decided;
        return await CloudAsync(locationId, body, timeoutMs, ct).ConfigureAwait(false);
    }

    /// <summary>The local fiscal device's capabilities for school receipts; null when unknown.</summary>
    public async System.Threading.Tasks.Task<Garvora.Pos.Service.School.SchoolFiscalCaps?> SchoolCapsAsync(
        string locationId, System.Threading.CancellationToken ct = default) =>
        Garvora.Pos.Service.School.SchoolFiscalCaps.Of(await StatusAsync(locationId, ct).ConfigureAwait(false));

    /// <summary>The sale with each line's scanned marking code set, keyed by line id.</summary>
    internal static IssueRemoteReceiptInput WithMarkingCodes(IssueRemoteReceiptInput sale,
        System.Collections.Generic.IReadOnlyDictionary<string, string> codes) =>
        codes is not { Count: > 0 } ? sale : sale with
        {
            Items = [.. sale.Items.Select(i => i.LineId is { } id && codes.TryGetValue(id, out var code) ? i with { MarkingCode = code } : i)],
        };

    /// <summary>Whether the sale carries an alcohol line that EGAIS fixes.</summary>
    internal static bool HasEgaisFixation(PosIssueInput input) => input.Sale.Items.Any(i => i.Egais is not null);
}

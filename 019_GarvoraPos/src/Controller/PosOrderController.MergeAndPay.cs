using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Orders.Bill;
using Garvora.Orders.Data;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Print;
using Garvora.Sync;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Hall;
using Garvora.Pos.Hall.Timeline;
using Garvora.Pos.Money;
using Garvora.Pos.Money.NetworkReturn;
using Garvora.Pos.Print;
using Garvora.Pos.Taking;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Pos.Controller;

/// <summary>Payment + signal-pull flow (POS counterpart to Taking's TakingCreation + OrderPayment).</summary>
public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>Moves the checked lines of one bill either onto another open bill or onto a new bill at a table.
    /// The target is written first; the source is only updated once the target write is confirmed (an unconfirmed
    /// write leaves the source untouched). When every line moved, the source is marked superseded by the target.
    /// Voiding sent lines may require an approval through <see cref="MoveApproval"/>.</summary>
    public async Task<MoveLinesOutcome> MoveLinesAsync(
        OrderSummary o, IReadOnlyList<MoveRef> refs, MoveTarget target, CancellationToken ct = default)
    {
        // Offline returns before any read or write, so nothing can be half-moved.
        if (!_s.IsOnline()) return new MoveLinesOutcome.Offline();
        LocationInfo? loc = LocationFor(o.LocationId);
        if (loc is null) return new MoveLinesOutcome.Failed();
        string domain = _orders.OrderFolder(o.LocationId);
        // Trust is checked before the canon reads; a refusal here leaves both bills untouched.
        if (!await _orders.EnsureWriterTrustAsync()) return new MoveLinesOutcome.NoAccess();
        // The canon is authoritative: a blocked surface can hide rows confirmed after its build.
        JsonObject? src = await CanonOrNullAsync(domain, o.OrderId, ct);
        if (LineTransfer.SourceBlock(src) is { } b) return new MoveLinesOutcome.Blocked(b);
        JsonObject? targetCanon = null;
        string targetOrderId;
        string targetLabel;
        switch (target)
        {
            case MoveTarget.Order ord:
                // A race below this gate is the same last-writer-wins caveat as the target's own fields; re-moves
                // fold via mergedFrom.
                targetCanon = await CanonOrNullAsync(domain, ord.OrderId, ct);
                if (LineTransfer.TargetBlock(targetCanon) is { } tb) return new MoveLinesOutcome.Blocked(tb);
                targetOrderId = ord.OrderId;
                targetLabel = ord.Label;
                break;
            case MoveTarget.Table tbl:
                // A table target always gets a fresh order id and has no canon to read or block
                // on.
                targetOrderId = NewOrderId();
                targetLabel = tbl.Name;
                break;
            default:
                return new MoveLinesOutcome.Failed();
        }

        // Without a NewOpId hook the op id is six random base-36 characters, lowercased.
        string opId = _o.NewOpId?.Invoke() ?? SignalFile.RandomBase36(6).ToLowerInvariant();
        // The plan comes from the canon's items, not the caller's view; any result other than Ok
        // reports Stale before anything is written.
        if (LineTransfer.PlanLineMove(LineTransfer.CanonItems(src), refs, opId, targetOrderId) is not LineMoveResult.Ok okPlan)
            return new MoveLinesOutcome.Stale();
        LineMovePlan plan = okPlan.Plan;
        string names = LineTransfer.MovedNames(plan);
        // Approval gate: when moving would void a sent line that needs a PIN, ask for approval; a null approval
        // cancels the move.
        ReceiptApproval? approval = null;
        // Approval is only asked when the move voids at least one line and the location's void
        // policy requires a PIN for this user.
        if (plan.VoidLineIds.Count > 0
            && VoidAfterSend.NeedsPin(VoidPolicyOf(loc.Id), VoidRights()))
        {
            Func<string, Task<ReceiptApproval>>? gate = MoveApproval;
            // With no gate wired the move goes ahead, and the risk record gets a null approval.
            if (gate is not null)
            {
                approval = await gate(names);
                if (approval is null) return new MoveLinesOutcome.Cancelled();
            }
        }
        (string? actorSub, string? actorName, string? actorRole)? actor = Actor();
        JsonObject? posActor = null;
        // The actor is attached only when it has a non-blank sub; name and role are optional.
        if (actor is { } a && !string.IsNullOrWhiteSpace(a.Item1))
        {
            posActor = new JsonObject { ["sub"] = a.Item1 };
            if (!string.IsNullOrWhiteSpace(a.Item2)) posActor["name"] = a.Item2;
            if (!string.IsNullOrWhiteSpace(a.Item3)) posActor["role"] = a.Item3;
        }
        // One timestamp is shared by the merged-from entry and the new bill's created, updated and
        // placed fields.
        string now = NowIso();
        if (target is MoveTarget.Order)
        {
            // Pure money fold before any write, only when every line moves onto an existing bill.
            MergeMoneyPlan? moneyPlan = plan.Remaining.Count == 0 && plan.Moved.Count > 0 && targetCanon is not null
                ? MergeMoneyPlanFor(loc, targetCanon, src)
                : null;
            JsonObject entry = LineTransfer.MoveAllMergedFromEntry(
                plan, src, o.OrderId, now, actor?.Item1, string.IsNullOrWhiteSpace(actor?.Item2) ? null : actor.Value.Item2,
                moneyPlan?.MergedFromMoney());
            // The target's existing mergedFrom is passed in so the new entry is folded into it
            // rather than replacing it.
            JsonObject update = LineTransfer.TargetMoveSignal(plan, entry, targetCanon?["mergedFrom"], moneyPlan?.Fields);
            // Cloned because a System.Text.Json node can have only one parent, and posActor is
            // attached again to the source update.
            if (posActor is not null) update["posActor"] = posActor.DeepClone();
            SignalResult tr = await _orders.Actions.UpdateOrderFieldsAsync(domain, targetOrderId, update, ct: ct);
            // Nothing has succeeded yet: a refused or unconfirmed receiving write leaves everything as it was.
            if (!tr.Success || tr.DeliveryStatus == "pending") return new MoveLinesOutcome.Failed();
        }
        else
        {
            var codes = _codeCache;
            // The table is matched by id ignoring case; a service fee is copied only when that
            // table has it enabled.
            TableCode? table = codes.FirstOrDefault(c => string.Equals(c.Id, ((MoveTarget.Table)target).Id, StringComparison.OrdinalIgnoreCase));
            TableCode? fee = table is { ServiceFeeEnabled: true } ? table : null;
            MoveTarget.Table tgt = (MoveTarget.Table)target;
            JsonObject newOrder = new()
            {
                ["orderId"] = targetOrderId,
                ["items"] = new JsonArray([.. plan.Moved.Select(m => (JsonNode?)m.DeepClone())]),
                ["createdAt"] = now,
                ["updatedAt"] = now,
                ["placedAt"] = now,
                ["status"] = "new",
                ["orderType"] = "dine-in",
                ["interfaceLanguage"] = _o.Locale,
                ["createdVia"] = "pos",
                ["qrCode"] = tgt.Id,
                ["qrCodeName"] = tgt.Name
            };
            if (fee is not null)
            {
                newOrder["serviceFee"] = new JsonObject { ["enabled"] = true, ["type"] = fee.ServiceFeeType, ["value"] = fee.ServiceFeeValue };
            }
            // Moved lines carry their tax rate; the new bill keeps the source's tax settings.
            if (src?["tax"] is JsonObject tax) newOrder["tax"] = tax.DeepClone();
            if (posActor is not null) newOrder["posActor"] = posActor.DeepClone();
            SignalResult cr = await _orders.Actions.CreateOrderAsync(domain, targetOrderId, newOrder, loc.Id, ct);
            // A success-looking retry/offline state is not a confirmed new bill: archive nothing until the canonical
            // target create has actually finished confirmation.
            if (!cr.Success || cr.DeliveryStatus == "pending") return new MoveLinesOutcome.Failed();
        }

        // Only now leave the source: success is never reported on a failed source update (bills are money).
        bool all = plan.Remaining.Count == 0;
        // The source update is built only after the target is confirmed, whichever branch ran.
        JsonObject sourceUpdate = LineTransfer.SourceMoveSignal(plan);
        if (posActor is not null) sourceUpdate["posActor"] = posActor.DeepClone();
        // Superseded only when no line remains; a partial move keeps the source open with its
        // remaining lines.
        if (all)
        {
            sourceUpdate["status"] = "superseded";
            sourceUpdate["supersededBy"] = targetOrderId;
        }
        bool sourceOk = false;
        // Up to three attempts, stopping at the first success; a refused call and a thrown
        // exception each use one attempt, while cancellation escapes the loop.
        for (int attempt = 0; attempt < 3 && !sourceOk; attempt++)
        {
            try
            {
                // Deep clone per attempt: each call gets its own payload.
                sourceOk = (await _orders.Actions.UpdateOrderFieldsAsync(domain, o.OrderId, sourceUpdate.DeepClone().AsObject(), ct: ct)).Success;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                sourceOk = false;
            }
        }

        // The target is already confirmed here, so SourceFailed is reported separately from Failed
        // rather than as a plain failure.
        if (!sourceOk) return new MoveLinesOutcome.SourceFailed();

        // The bill number prefers the canon's; the summary number is used only when positive,
        // otherwise none is recorded.
        string fromNum = LineTransfer.OrderNumberOf(src) ?? (o.OrderNumber > 0 ? o.OrderNumber.ToString(CultureInfo.InvariantCulture) : null);
        // The risk record carries the moved amount and "names → target label" as its detail.
        RecordRisk("line_move", loc.Id, plan.Amount, names + " → " + targetLabel, o.OrderId, fromNum, null, approval);
        // The order this tablet is currently taking was the source: close it when everything moved away,
        // otherwise re-open it for adding items.
        if (T.Active
            && string.Equals(T.TargetOrder?.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase))
        {
            if (all)
            {
                CloseTaking();
            }
            else
            {
                StartAddItems(o);
            }
        }
        // Refresh shortly after the writes so both bills are read back.
        LaunchRefresh(RefreshAfterMove);
        // Done carries whether every line moved, that is, whether the source was superseded.
        return new MoveLinesOutcome.Done(all);
    }

    private MergeMoneyPlan? MergeMoneyPlanFor(
        LocationInfo loc, JsonObject target, JsonObject source)
    {
        // A qrCode is used only when it is a JSON string; any other kind means no table fee.
        string? qr = target["qrCode"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : null;
        TableFee? table;
        if (qr is not null)
        {
            // Matched by id ignoring case, as tables are matched elsewhere.
            TableCode? code = _codeCache.FirstOrDefault(c => string.Equals(c.Id, qr, StringComparison.OrdinalIgnoreCase));
            table = code is null ? null : new TableFee(code.ServiceFeeEnabled, code.ServiceFeeType, code.ServiceFeeValue, code.LocationId);
        }
        else
        {
            table = null;
        }
        // One instant is captured so every fee evaluation in the plan uses the same time.
        long now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        return MergeMoney.PlanMergeMoney(
            target,
            source,
            CurrencyFor(loc.Id),
            (tgt, guests) => MergeMoney.EffectiveServiceFee(tgt, loc.PointRules, table, guests, now));
    }

    /// <summary>Merges one open bill INTO another: every movable line of <paramref name="source"/> with a positive
    /// quantity moves via <see cref="MoveLinesAsync"/>. When the target had already been prechecked, a risk record
    /// is written for review; the merge itself stands either way.</summary>
    public async Task<MoveLinesOutcome> MergeBillsAsync(
        OrderSummary source, OrderSummary target, string targetLabel, CancellationToken ct = default)
    {
        if (!_s.IsOnline()) return new MoveLinesOutcome.Offline();
        MoveSource sourceState = await LoadMoveSourceAsync(source, ct);
        if (sourceState.Block is { } b) return new MoveLinesOutcome.Blocked(b);
        // Every line with a positive quantity moves at its full quantity.
        List<MoveRef> refs = [.. sourceState.Lines.Where(l => l.Quantity > 0).Select(l => new MoveRef(l.LineId, l.Quantity))];
        // A source with nothing movable is reported as an empty merge, not as a failure.
        if (refs.Count == 0) return new MoveLinesOutcome.Blocked(MergeBlock.Empty);
        // Read the target's precheck stamp before the move.
        string? precheck = await PrecheckAtAsync(target, ct);
        MoveLinesOutcome outcome = await MoveLinesAsync(source, refs, new MoveTarget.Order(target.OrderId, targetLabel), ct);
        // SourceFailed still continues: the target already received the lines, so it needs the
        // review record and the tablet refresh.
        if (outcome is not (MoveLinesOutcome.Done or MoveLinesOutcome.SourceFailed)) return outcome;
        // A prechecked target received new lines: the record means "review the target".
        if (precheck is not null
            && LocationFor(target.LocationId) is { } loc)
            RecordRisk(PrecheckCancelRisk, loc.Id, target.TotalAmount, MergeRiskDetail, target.OrderId, target.OrderNumber > 0 ? target.OrderNumber.ToString(CultureInfo.InvariantCulture) : null);
        // When this tablet is taking the target, it is re-opened for adding items so it shows the
        // merged lines.
        if (T.Active
            && string.Equals(T.TargetOrder?.OrderId, target.OrderId, StringComparison.OrdinalIgnoreCase))
        {
            StartAddItems(target);
        }
        return outcome;
    }

    /// <summary>An order's fresh canon <c>precheckAt</c> string when it is a non-empty string; null otherwise or on
    /// a failed read.</summary>
    public async Task<string?> PrecheckAtAsync(OrderSummary order, CancellationToken ct = default)
        => (await CanonOrNullAsync(_orders.OrderFolder(order.LocationId), order.OrderId, ct))?["precheckAt"] is JsonValue v
            && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            && v.GetValue<string>() is { Length: > 0 } at
                ? at : null;

    /// <summary>The picker's eligible merge targets (the single-source rule lives in
    /// <see cref="Garvora.Pos.Hall.Timeline.BillMergePick"/>).</summary>
    public BillMergeOptions MergeOptionsFor(OrderSummary current)
        => BillMergePick.Options(current, _orders.Orders.Orders, _codeCache);

    private async Task<JsonObject?> CanonOrNullAsync(string domain, string orderId, CancellationToken ct)
    {
        // Any failure other than cancellation becomes null; the block checks then decide what a
        // missing canon means.
        try { return await _orders.FetchOrderCanonAsync(domain, orderId, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    /// <summary>Looks up receipts across locations for a network return.
    /// <para><paramref name="online"/> is the caller's connectivity snapshot. Throws <see cref="NetworkLookupFailure"/>
    /// when offline, forbidden or failed; returns the parsed result otherwise (its rows may be empty).</para></summary>
    public async Task<NetworkLookupResult> NetworkLookupAsync(
        string locationId, string query, IReadOnlyList<string> searchLocationIds, bool online, CancellationToken ct = default)
    {
        // Offline fails fast without a request.
        if (!online) throw new NetworkLookupFailure(NetworkLookupError.Offline);
        try
        {
            return PosNetworkReturn.ParseLookup(await _receipts.NetworkLookupAsync(
                PosNetworkReturn.LookupBody(locationId, query, searchLocationIds), ct));
        }
        catch (StaffApiException ex) when (ex.Status == (int)HttpStatusCode.Forbidden)
        {
            throw new NetworkLookupFailure(NetworkLookupError.Forbidden);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not NetworkLookupFailure)
        {
            _o.OnError?.Invoke(ex, "network lookup failed");
            throw new NetworkLookupFailure(NetworkLookupError.Failed);
        }
    }

    /// <summary>The payable of <paramref name="orderId"/>'s offline sale at <paramref name="method"/> + tip + cash
    /// rounding — the same quote (<see cref="OfflineQuoteOf"/>) the sale itself is priced from.
    /// <paramref name="rounding"/> null = no rounding. Null when the order is no longer an offline sale.</summary>
    public PayQuote? OfflinePayQuote(string orderId, string method, double tipAmount, CashRoundingRule? rounding = null)
    {
        OfflineSaleContext? sale = OfflineSaleOf(orderId);
        return sale is null ? null : OfflineQuoteOf(sale, method, tipAmount, rounding);
    }

    private PayQuote OfflineQuoteOf(
        OfflineSaleContext sale, string method, double tipAmount, CashRoundingRule? rounding)
    {
        (double subtotal, double discount, AddOnTaxAmount? addOnTax, double due) = OfflineTotals(sale, tipAmount);
        // Due is rounded to two decimals before cash rounding, e.g. 10.004 becomes 10.00, and the
        // same value fills every due field of the quote.
        due = BillMoney.Round2(due);
        return PosCashRounding.Apply(
            new PayQuote(
                CurrencyFor(sale.LocationId),
                subtotal,
                sale.CheckDiscount,
                discount,
                0,
                tipAmount,
                due,
                0,
                due,
                0,
                due,
                false,
                addOnTax?.Amount ?? 0,
                addOnTax,
                0,
                0,
                0,
                0),
            method,
            rounding,
            false);
    }

    /// <summary>The offline money figures for one cash charge: the quote, the donation, the stored total, the
    /// tender fields and the stored method.</summary>
    internal sealed record OfflineSaleMoney(
        PayQuote Quote,
        double Donation,
        double Total,
        StoredValueTender? Tender,
        string Method,
        // What the customer handed (and the change) only when a cash amount was entered.
        double? Received,
        double? Change);

    /// <summary>Prices the offline money for a payment. Returns null when there is nothing to price (no extras and
    /// no rounding, or no extras and a zero rounding step). Sets <c>@short = true</c> (and returns null) when a
    /// foreign cash tender's local value is below the amount due — the caller must refuse the sale.</summary>
    internal OfflineSaleMoney? OfflineMoneyOf(
        OfflineSaleContext sale, string method,
        double tipAmount, PosPayExtras? extras, CashRoundingRule? rounding, double? cashReceived,
        out bool @short)
    {
        @short = false;
        // Empty extras count as no extras.
        PosPayExtras? chargeExtras = extras is { IsEmpty: false } ? extras : null;
        // With neither extras nor a rounding rule there is nothing to price.
        if (chargeExtras is null && rounding is null) return null;
        string currency = CurrencyFor(sale.LocationId);
        // Extras may change the method the quote is priced at; the caller's method still decides
        // the cash-only checks below.
        PayQuote quote = OfflineQuoteOf(sale, PosPayExtras.PriceMethod(method, chargeExtras), tipAmount, rounding);
        // A rounding rule that produces no adjustment, with no extras, gives nothing to store
        // either.
        if (chargeExtras is null && quote.CashRounding == 0) return null;
        // A foreign cash tender worth less than the amount due is refused.
        ForeignCashLine? fx = chargeExtras?.Fx;
        // Only for cash; the 1e-9 margin keeps floating-point noise from refusing an exact match,
        // e.g. local 20.00 against due 20.00 passes.
        if (fx is not null && method == "cash" && fx.Local + 1e-9 < quote.Due)
        {
            @short = true;
            return null;
        }
        double donation = PosPayExtras.DonationOf(chargeExtras);
        // The stored total includes the donation, e.g. due 18.50 plus donation 1.50 gives 20.00.
        double total = DualPricing.Round2(quote.Due + donation);
        StoredValueSettle settle = new(method, null);
        if (chargeExtras is not null)
            settle = PayOptionsWire.Apply(settle, quote.Due, chargeExtras, donation, currency);
        // The rounding adjustment is written onto the tender, creating one when the extras
        // produced none.
        if (quote.CashRounding != 0)
            settle = settle with { Tender = (settle.Tender ?? new StoredValueTender()) with { CashRounding = quote.CashRounding } };
        // Received and change are resolved against the total including the donation, and only for
        // cash with an entered amount.
        CashTender.Result? cashAmounts = method == "cash" && cashReceived is { } r
            ? CashTender.Resolve(r, total)
            : null;
        return new OfflineSaleMoney(quote, donation, total, settle.Tender, settle.Method, cashAmounts?.Received, cashAmounts?.Change);
    }

    /// <summary>The offline-shape payment patch for one cash charge at the sale's stored <paramref name="paidAt"/>.
    /// A tip rides its own field.</summary>
    private static JsonObject OfflineMoneyPatch(
        OfflineSaleMoney m, string shiftId, string cashierSub, string operatorSub, string paidAt, JsonObject terminal)
    {
        string method = m.Method;
        // Every stored amount goes through Round2Away before it is written.
        double total = Receipts.Round2Away(m.Total);
        double tip = Receipts.Round2Away(m.Quote.Tip);
        double? received = m.Received is { } x ? Receipts.Round2Away(x) : null;
        double? change = m.Change is { } c ? Receipts.Round2Away(c) : null;
        JsonObject payment = StoredValueWire.PosPaymentBody(
            method, total, tip, received, change, paidAt, shiftId, cashierSub,
            operatorSub, terminal, m.Tender);
        // The settled method is used, which may differ from the caller's after extras were
        // applied.
        JsonObject patch = Receipts.PaySignal(m.Method, payment);
        patch["updatedAt"] = paidAt;
        return patch;
    }

    /// <summary>The POS payment screen's quote for <paramref name="o"/> at <paramref name="method"/> + tip (see
    /// <see cref="PayCalc.Quote"/>), with <paramref name="cashDiscountPercent"/> and the cash
    /// <paramref name="rounding"/> rule (null = no rounding) applied; a partially-paid order is passed to the
    /// rounding step. Null when there is no cached detail file to price.</summary>
    public PayQuote? PayQuote(OrderSummary o, string method, double extraTip, double cashDiscountPercent = 0, CashRoundingRule? rounding = null)
    {
        OrderFile? file = DetailOf(o);
        return file is null
            ? null
            : PosCashRounding.Apply(Money.Layaway.PosLayaways.Remaining(PayCalc.Quote(file, CurrencyFor(o.LocationId), method, extraTip,
                cashDiscountPercent), file.PosPayment, CurrencyFor(o.LocationId)), method, rounding, PosCashRounding.HasPartials(file));
    }

    /// <summary>The total the card terminal charges (bill + tip); falls back to the order's own total when its
    /// detail file hasn't been cached.</summary>
    public double CardChargeAmount(OrderSummary o, double tipAmount, double cashDiscountPercent = 0)
        => PayQuote(o, "card", tipAmount, cashDiscountPercent)?.Due ?? FallbackPosPayment.Of(o.TotalAmount, tipAmount, "card").Total;

    /// <summary>Pre-charge gate for a card payment: refuses before the terminal is armed when the bill was merged
    /// away, lacks the required details, fails the marking check, or still has an unresolved payment.
    /// Returns null when charging may proceed.</summary>
    public async Task<string?> CardPrecheckAsync(OrderSummary o, CancellationToken ct = default)
    {
        // The order already open in the detail view is reused as the cached file.
        OrderFile? detail = _orders.DetailOrder is { } d && string.Equals(d.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase)
            ? d
            : null;
        // The merged check runs first, so a merged-away bill is refused before any other gate
        // reads data.
        if (await MergedRefusalAsync(o, detail, ct) is { } mergedRefusal) return mergedRefusal;
        // The no-details refusal applies only when neither the detail view nor the local cache has
        // a file.
        if (detail is null && DetailOf(o) is null
            && await NoDetailsCzRefusalAsync(o, ct) is { } noDetails) return noDetails;
        // Marking-country gate.
        if (detail is not null
            && RuSaleGate.IsRuMarkingCountry(LocationFor(o.LocationId)?.Country)
            && await RuOrderRefusalAsync(detail, ct) is { } ruRefusal) return ruRefusal;
        // Honest-or-refuse: never queue more money while another
        // card attempt of this order is still resolving.
        if (_s.PaymentUnreconciled is not null && await PaymentUnreconciledAsync(o.OrderId, ct))
            return Texts.SyncPaymentUncertain;
        return null;
    }

    /// <summary>The merged-away refusal: never charge a bill another cashier merged into another one. The fresh
    /// details are read with a <see cref="MergedCanonTimeout"/> bound; a failed read falls back to the caller's
    /// cached file or the local detail file.</summary>
    private async Task<string?> MergedRefusalAsync(OrderSummary o, OrderFile? cached, CancellationToken ct)
    {
        OrderFile? canon = null;
        try
        {
            using CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
            bounded.CancelAfter(MergedCanonTimeout);
            canon = await _orders.FetchOrderDetailsAsync(_orders.OrderFolder(o.LocationId), o.OrderId, bounded.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            canon = null;
        }
        // Called even when the read failed and canon is null.
        NoteFreshOnlineParts(o.OrderId, canon);
        // Fallback order is the fresh read, then the caller's file, then the local detail file.
        return Garvora.Orders.Pay.MergedBill.Refusal(o.Status, canon ?? cached ?? DetailOf(o), Texts.BillMergedRefused);
    }

    /// <summary>Charges an order after the design-mode, merge, age, marking and open-payment gates. A refusal
    /// before any money moved is reported through <paramref name="onStage"/> and returns quietly.</summary>
    public Task PayOrderAsync(
        PosPayRequest r,
        Action<PayStage>? onStage = null, Action? onSuccess = null, Action<string>? onRefused = null, CancellationToken ct = default)
        => PayOrderCoreAsync(r, null, onStage, onSuccess, onRefused, ct);

    private async Task PayOrderCoreAsync(
        PosPayRequest r,
        PosFiscalFirstPay? ff,
        Action<PayStage>? onStage,
        Action? onSuccess,
        Action<string>? onRefused,
        CancellationToken ct)
    {
        // A closed design session refuses the payment before any charge.
        if (PosWriteGate.Current.Refuses(PosWritePoint.Payment, nameof(PayOrderCoreAsync)))
        {
            onStage?.Invoke(new PayStage.Failed(DesignFrozenText));
            onRefused?.Invoke(DesignFrozenText);
            return;
        }
        OrderSummary o = r.Order;
        // The merged check runs against the cached file first, before any other gate.
        OrderFile? file = DetailOf(o);
        // Sending is reported before the merged read so the screen reacts during the bounded wait.
        onStage?.Invoke(new PayStage.Sending());
        if (await MergedRefusalAsync(o, file, ct) is { } mergedRefusal)
        {
            onStage?.Invoke(new PayStage.Failed(mergedRefusal));
            onRefused?.Invoke(mergedRefusal);
            return;
        }
        // Re-read only when a file existed; the merged read may have refreshed the local copy. A
        // missing file stays null.
        if (file is not null) file = DetailOf(o) ?? file;
        if (await WriteAgeRuleForBill(file, o, ct) is { } ageRefusal)
        {
            onStage?.Invoke(new PayStage.Failed(ageRefusal));
            onRefused?.Invoke(ageRefusal);
            return;
        }
        if (file is not null && RuSaleGate.IsRuMarkingCountry(LocationFor(o.LocationId)?.Country)
            && await RuOrderRefusalAsync(file, ct) is { } ruRefusal)
        {
            onStage?.Invoke(new PayStage.Failed(ruRefusal));
            onRefused?.Invoke(ruRefusal);
            return;
        }
        // Not finalized while another card attempt of this order still resolves.
        if (_s.PaymentUnreconciled is not null && await PaymentUnreconciledAsync(o.OrderId, ct))
        {
            onStage?.Invoke(new PayStage.Failed(Texts.SyncPaymentUncertain));
            _orders.ShowFlash(Texts.SyncPaymentUncertain);
            return;
        }
        // The public entry passes no fiscal-first context, so ff is null there.
        await ChargeOrderCheckedAsync(file, r, onStage, onSuccess, ct, ff);
    }
}

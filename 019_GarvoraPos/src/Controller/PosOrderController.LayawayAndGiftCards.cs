using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Config;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Orders.Signals;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Advance;
using static Garvora.Pos.Money.EqualPartQuote;
using Garvora.Pos.Money.GiftCardLoad;
using Garvora.Pos.Money.Layaway;
using Garvora.Pos.Money.Membership;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Taking;
using static Garvora.Pos.Money.KotlinMath;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>
    /// Pay one equal part of the bill: issue ITS OWN receipt (keyed by <paramref name="partId"/>), then
    /// append the part to <c>posPayment.partials</c>. A refused receipt still writes the part, without a
    /// receipt id; a failed write returns <c>WriteFailed</c> carrying the fiscal outcome.
    /// NEVER touches the order head.
    /// </summary>
    public async Task<GuestPartOutcome> PayEqualPartAsync(OrderSummary o, Ready quote, string method, string partId, string? shiftId, string? cashierSub, ReceiptAudit? audit, JsonObject? terminal = null, CancellationToken ct = default)
    {
        var plan = quote.Plan;
        var cash = method == "cash";
        var input = new PosIssueInput(new IssueRemoteReceiptInput(_orders.OrderFolder(o.LocationId),
            o.OrderId, o.LocationId, plan.Items, plan.Subtotal, plan.ServiceFee, plan.Tip, plan.Total,
            method, CurrencyFor(o.LocationId), cash ? plan.Total : null, cash ? 0d : null, shiftId, cashierSub,
            null, null, Texts.FiscalServiceLine,
            new RestSaleFiscal(plan.FiscalItems, o.OrderId + "_" + partId, "rcp_" + o.OrderId + "_" + partId),
            20000, null, ReceiptTableLabel(o.QrCodeName, o.QrCode), 0L, null, null), audit, terminal, null);
        PosReceiptResult issued;
        // A failed receipt becomes a refused fiscal outcome, so the part below is still written,
        // just without a receipt id. Only cancellation skips the write.
        try { issued = await _issuer.IssuePartAsync(input, ct); }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            _o.OnError?.Invoke(x, "equal part: receipt failed");
            issued = new PosReceiptResult(null, new FiscalOutcome(false, false, x.Message, null, null), false, null, null, false);
        }
        var part = EqualSplit.PartJson(partId, plan, method, NowIso(), shiftId, issued.Receipt?.Id);
        SignalResult? wrote = null;
        try
        {
            wrote = await _orders.Actions.UpdateOrderFieldsAsync(_orders.OrderFolder(o.LocationId), o.OrderId,
                new JsonObject { ["posPayment"] = new JsonObject { ["partials"] = new JsonArray(part) } }, ct);
        }
        catch (Exception x) when (x is not OperationCanceledException)
        { _o.OnError?.Invoke(x, "equal part: partial write failed"); }
        // A null result means the write threw. The fiscal outcome is still returned, since a
        // receipt may already exist for a part the order does not record.
        if (wrote?.Success != true) return new GuestPartOutcome.WriteFailed(issued.Fiscal);
        // The partial is on the wire now; pull a fresh head a moment later, off the caller's path.
        _ = Task.Run(async () =>
        {
            // Uses its own token so the caller's cancellation cannot stop the refresh. Errors are
            // swallowed because nothing observes this task.
            await Task.Delay(1500, CancellationToken.None);
            try { await _orders.RefreshAsync(); } catch (Exception) { }
        }, CancellationToken.None);
        return new GuestPartOutcome.Done(plan, issued.Fiscal);
    }

    /// <summary>The gift-card client over the session's Post, one instance.</summary>
    private GiftCardLoadClient GiftCardLoadApi => _giftCardLoad ??= new GiftCardLoadClient(_s.Post);

    /// <summary>
    /// Look the code up before the seller takes money: the projection says whether
    /// this is a fresh card to open or one to top up.
    /// </summary>
    public async Task<GiftCardLoadMode> GiftCardLoadLookupAsync(string locationId, string code, CancellationToken ct = default)
    {
        var digits = PosGiftCardLoad.Normalize(code);
        if (!PosGiftCardLoad.IsCardNumber(digits)) return new GiftCardLoadMode.Blocked("invalid");
        var projection = await GiftCardLoadApi.LookupAsync(await OwnerAsync(ct), locationId, digits, CurrencyFor(locationId).ToUpperInvariant(), ct);
        return PosGiftCardLoad.Mode(projection);
    }

    /// <summary>
    /// Open a card or add to one, then sell it: load first, the receipt second,
    /// and a cash movement when a cash sale went through.
    /// </summary>
    public async Task<GiftCardLoadResult> LoadGiftCardAsync(
        string locationId, string shiftId, string kind, string code, double amountMajor,
        string method, string opKey, Func<string, string> lineName, ReceiptAudit? audit = null, JsonObject? terminal = null, CancellationToken ct = default)
    {
        PosWriteGate.Current.Ensure(PosWritePoint.StoredValue, "LoadGiftCardAsync");
        var cur = CurrencyFor(locationId);
        // Rounds to cents before both conversions, e.g. 12.3456 becomes 12.35.
        var amount = Math.Round(amountMajor, 2, MidpointRounding.AwayFromZero);
        var amountMinor = BillMoney.ToMinor(amount, cur);
        var digits = PosGiftCardLoad.Normalize(code);
        var owner = await OwnerAsync(ct);
        var done = kind == "load"
            ? await GiftCardLoadApi.LoadAsync(owner, locationId, digits, amountMinor, cur.ToUpperInvariant(), opKey, ct)
            : await GiftCardLoadApi.ActivateAsync(owner, locationId, digits, amountMinor, cur.ToUpperInvariant(), "POS " + shiftId, opKey, ct);
        // Load ids are used only for a "load" that returned a non-empty LoadId. Anything else
        // takes the ids derived from the card id, so a retry with the same inputs reuses the same
        // receipt and movement ids.
        var loadId = kind == "load" && !string.IsNullOrEmpty(done.LoadId) ? done.LoadId : null;
        var receiptOpId = loadId is not null ? PosGiftCardLoad.LoadReceiptOpId(loadId) : PosGiftCardLoad.ActivateReceiptOpId(done.CardId);
        var movementOpId = loadId is not null ? PosGiftCardLoad.LoadMovementOpId(loadId) : PosGiftCardLoad.ActivateMovementOpId(done.CardId);
        var line = lineName(done.Last4);
        var res = await _issuer.IssueStandaloneAsync(new StandaloneReceiptInput(
            StandaloneReceiptKind.GiftCardSale, locationId, receiptOpId, line, amount,
            (int)KotlinMath.RoundToLong(amount * 100.0), cur, method, shiftId, audit, terminal, 20000), ct);
        // A cash movement is recorded only for a cash sale whose receipt was not refused;
        // otherwise it is null.
        var movement = method == "cash" && !res.Refused ? await MovementBestEffortAsync(locationId, shiftId, amount, line, movementOpId, ct) : null;
        return new GiftCardLoadResult(done, new StandaloneSaleResult(res.Receipt, res.Fiscal, movement, null, res.ReceiptPending));
    }

    /// <summary>
    /// Read the order + caps for the layaway drawer (client-side gate state).
    /// </summary>
    public async Task<LayawayPrepare> PrepareLayawayAsync(OrderSummary o, bool ru, CancellationToken ct = default)
    {
        if (!_s.IsOnline()) return new LayawayPrepare(LayawayBlock.Offline, null);
        OrderFile file;
        // A cancellation of the caller's own token propagates. Any other failure, including an
        // internal cancellation, is reported as Offline. A missing order is reported as
        // BillMissing.
        try { file = await _orders.FetchOrderDetailsAsync(_orders.OrderFolder(o.LocationId), o.OrderId, ct); }
        catch (GarvoraCoreException x) when (x.Kind == CoreErrorKind.NotFound)
        { _o.OnError?.Invoke(x, "layaway: order canon not found"); return new LayawayPrepare(LayawayBlock.BillMissing, null); }
        catch (Exception x) when (x is not OperationCanceledException || !ct.IsCancellationRequested)
        { _o.OnError?.Invoke(x, "layaway: order canon read failed"); return new LayawayPrepare(LayawayBlock.Offline, null); }
        var caps = await AdvanceCapsAsync(o.LocationId, ct);
        var currency = CurrencyFor(o.LocationId);
        // Quoted with no tip and no extras, so BillTotal is the plain bill.
        var quote = PayCalc.Quote(file, currency, null, 0d, 0d);
        return new LayawayPrepare(LayawayBlock.None, new LayawayState(
            o, file, o.LocationId, currency, quote.BillTotal, PosLayaways.Of(file.PosPayment),
            PosAdvances.Of(file.PosPayment), file.PosPayment?.Partials is { Count: > 0 }, caps, ru));
    }

    /// <summary>
    /// Cancel = full refund + release, in order: per deposit a key-scoped fiscal refund, the
    /// receipt refund and, for cash, the payout movement; then the money-only update_order
    /// (status → cancelled, refundedMinor). A receiptless legacy deposit refunds in the books
    /// alone. Idempotent by opIds.
    /// </summary>
    public async Task<LayawayCancelResult> LayawayCancelAsync(
        LayawayState s, string shiftId, string reason, string lineName, string refundReason, ReceiptAudit? audit, ReceiptApproval? approval, CancellationToken ct = default)
    {
        PosWriteGate.Current.Ensure(PosWritePoint.Refund, "LayawayCancelAsync");
        var lay = s.Active ?? throw new InvalidOperationException("not a layaway");
        var why = reason?.Trim() ?? "";
        var plan = PosLayaways.RefundPlan(s.Advances);
        // A shift is demanded only when there are deposits to refund. An empty plan just cancels.
        if (plan.Count > 0 && string.IsNullOrEmpty(shiftId)) throw new InvalidOperationException("shift required");
        var opId = PosLayaways.CancelOpId(s.Order.OrderId);
        // Missing caps are treated as allowing an explicit fiscal refund.
        var canRefundFiscal = s.Caps is null || s.Caps.ExplicitRefund;
        long refunded = 0, cash = 0, card = 0;
        int registryMissing = 0, fiscalFailed = 0, movementFailed = 0;
        bool unsupported = false;
        // Keyed by reference, so two deposits with equal values still get their own keys.
        var keys = new Dictionary<PosAdvanceEntry, string>(ReferenceEqualityComparer.Instance);
        for (var i = 0; i < plan.Count; i++)
        {
            var a = plan[i];
            var minor = PosLayaways.ToMinor(a.Amount);
            // Key order is receipt id, then op id, then loop index. The key is stable across
            // reruns, which keeps the refund, receipt and movement calls below idempotent. The
            // index fallback holds only while the plan keeps its order.
            var key = opId + "_" + (a.ReceiptId ?? a.OpId ?? i.ToString(CultureInfo.InvariantCulture));
            var fiscal = PosLayaways.Fiscalized(a);
            // A fiscalized deposit the caps cannot refund is flagged and not fiscally refunded.
            // Its receipt refund and payout still run.
            if (fiscal && !canRefundFiscal) unsupported = true;
            if (fiscal && canRefundFiscal)
            {
                var f = await _issuer.FiscalRefundAsync(s.LocationId, "refund-" + key,
                    [new FiscalItemLine(lineName, (int)minor, 1, null)], a.Method, (int)minor, 20000, ct, s.Caps?.PaymentMethodSign == true ? a.Sign : null);
                // A skipped fiscal refund is not counted as a failure.
                if (!f.Ok && !f.Skipped) fiscalFailed++;
            }
            // A deposit without a receipt counts toward registryMissing, the same counter as a
            // failed receipt refund.
            if (!string.IsNullOrEmpty(a.ReceiptId))
            {
                try
                {
                    await _receipts.RefundReceiptAsync(new RefundReceiptInput
                    {
                        LocationId = s.LocationId, OriginalReceiptId = a.ReceiptId, Full = true,
                        RefundMethod = a.Method == "card" ? ReceiptPayMethod.Card : ReceiptPayMethod.Cash,
                        ShiftId = shiftId, Restock = false, Reason = why.Length > 0 ? why : refundReason, Audit = audit,
                    }, ct, key);
                }
                catch (Exception x) when (x is not OperationCanceledException)
                { _o.OnError?.Invoke(x, "layaway: refund receipt failed"); registryMissing++; }
            }
            else registryMissing++; // legacy receiptless: books-only
            if (a.Method == "cash")
            {
                try { await AddShiftMovementAsync(s.LocationId, shiftId, CashMovementType.PayOut, PosLayaways.Major(minor), lineName, "mv_" + key, ct); }
                catch (Exception x) when (x is not OperationCanceledException)
                { _o.OnError?.Invoke(x, "layaway: refund cash movement failed"); movementFailed++; }
                // Cash totals include the amount even when the payout movement failed.
                cash += minor;
            }
            else card += minor;
            // Every planned deposit counts toward RefundedMinor, whatever its per-step failures.
            refunded += minor;
            keys[a] = key;
        }
        var now = NowIso();
        var refunds = PosLayawayRefunds.MarkRefunded(PosAdvances.RawOf(s.File.PosPayment), plan.Select(a => (a, keys[a])));
        var next = lay with { Status = "cancelled", CancelledAt = now, CancelReason = why.Length > 0 ? why : null, RefundedMinor = refunded };
        var actor = Actor();
        var authority = actor is { } who && !string.IsNullOrWhiteSpace(who.Item1)
            ? new CancelledBy(who.Item1, string.IsNullOrWhiteSpace(who.Item2) ? null : who.Item2, null)
            : null;
        var fields = OrderPayloads.Cancel(now, why.Length > 0 ? why : refundReason, authority, OrdersApproval(approval), null);
        var posPayment = new JsonObject { ["layaway"] = next.Json() };
        // Advances are rewritten only when there were deposits, leaving an empty list untouched.
        if (plan.Count > 0) posPayment["advances"] = refunds;
        fields["posPayment"] = posPayment;
        // Unlike the per-deposit steps, a throw here propagates. The refunds above are already
        // made, and a rerun reuses their keys.
        var wrote = await _orders.Actions.UpdateOrderFieldsAsync(_orders.OrderFolder(s.LocationId), s.Order.OrderId, fields, ct);
        // Release the server hold — best-effort.
        _ = LayawayFinishAsync(s.LocationId, s.Order.OrderId, "release");
        if (wrote.Success)
        {
            var orderNumberText = s.Order.OrderNumber > 0 ? s.Order.OrderNumber.ToString(CultureInfo.InvariantCulture) : null;
            var riskRef = (orderNumberText is null ? "" : "#" + orderNumberText + " · ") + lay.CustomerName + (why.Length > 0 ? " · " + why : "");
            RecordRisk("order_cancel", s.LocationId, s.Total, riskRef, s.Order.OrderId, orderNumberText, null, approval, 0d,
                why.Length > 0 ? why : null, null);
            // The order is terminal: if it is open on the ticket, clear the basket and leave.
            if (T.TargetOrder?.OrderId == s.Order.OrderId)
            {
                // The target is checked again inside the updater because the ticket may have
                // changed since the outer check.
                SetTaking(x => x.TargetOrder?.OrderId != s.Order.OrderId ? x
                    : x with { Lines = [], SentLines = [] });
                CloseTaking();
            }
            LaunchRefresh(RefreshAfterAppend);
        }
        return new LayawayCancelResult(wrote.Success, refunded, cash, card, registryMissing, fiscalFailed, unsupported, movementFailed,
            wrote.Success ? null : SyncErrorText(wrote.Error) ?? wrote.Error);
    }

    /// <summary>
    /// Place the order's held products: posts to <c>/admin/inventory/layaway-hold</c> through the
    /// session's Post. Best-effort: <c>untracked</c> with no items, <c>failed</c> on error.
    /// </summary>
    private async Task<string> LayawayHoldAsync(string locationId, string orderId, IReadOnlyList<LayawayHoldItem> items, string until, CancellationToken ct)
    {
        // With nothing to hold, no request is sent.
        if (items.Count == 0) return "untracked";
        try
        {
            var post = _s.Post;
            var body = LayawayHoldWire.HoldBody(await OwnerAsync(ct), locationId, orderId, items, until);
            return LayawayHoldWire.Outcome(await post("/admin/inventory/layaway-hold", body, ct));
        }
        catch (Exception x) when (x is not OperationCanceledException)
        { _o.OnError?.Invoke(x, "layaway: hold failed"); return "failed"; }
    }

    /// <summary>
    /// Finish the server hold (<c>release</c> or <c>consume</c>). Best-effort.
    /// </summary>
    /// <returns>Whether the finish was posted.</returns>
    private async Task<bool> LayawayFinishAsync(string locationId, string orderId, string action)
    {
        try
        {
            var post = _s.Post;
            // Uses no caller token because callers fire and forget this; a cancelled caller must
            // not abandon the release or consume.
            var body = LayawayHoldWire.FinishBody(await OwnerAsync(CancellationToken.None), locationId, orderId, action);
            await post("/admin/inventory/layaway-hold", body, CancellationToken.None);
            return true;
        }
        catch (Exception x) when (x is not OperationCanceledException)
        { _o.OnError?.Invoke(x, "layaway: " + action + " failed"); return false; }
    }

    /// <summary>
    /// A paid layaway consumes its server hold — fire-and-forget.
    /// </summary>
    private void LayawayConsumeAfterPay(OrderSummary o, OrderPosPayment? posPayment)
    {
        var lay = PosLayaways.Of(posPayment);
        // Only an active layaway still has a hold to consume.
        if (lay is null || !lay.Active) return;
        _ = LayawayFinishAsync(o.LocationId, o.OrderId, "consume");
    }

    // ── Memberships ──

    /// <summary>
    /// The membership client over the session's Post, one instance.
    /// </summary>
    private MembershipsClient Memberships => _memberships ??= new MembershipsClient(_s.Post);

    /// <summary>Sellable plans for this location, in its currency. No local cache.</summary>
    public async Task<IReadOnlyList<MembershipPlan>> LoadMembershipPlansAsync(string locationId, CancellationToken ct = default)
    {
        var m = Memberships;
        var owner = await OwnerAsync(ct);
        return PosMembershipSale.Sellable(await m.ListPlansAsync(owner, locationId, ct), CurrencyFor(locationId));
    }

    /// <summary>
    /// Issue the membership at the server, keyed by <paramref name="saleKey"/>.
    /// </summary>
    public async Task<IssuedMembership> IssueMembershipAsync(string locationId, MembershipSaleDraft draft, string saleKey, CancellationToken ct = default)
    {
        PosWriteGate.Current.Ensure(PosWritePoint.StoredValue, "IssueMembershipAsync");
        var m = Memberships;
        var owner = await OwnerAsync(ct);
        return await m.IssueAsync(owner, locationId, draft, saleKey, ct);
    }

    /// <summary>
    /// The guest's QR pay link for the order. Reuses the local key when asked to and one exists;
    /// otherwise reads the canon, and a newly minted key is stamped on the order first
    /// (a failed stamp yields no link).
    /// </summary>
    public async Task<QrPayLink?> QrPayLinkAsync(OrderSummary o, string locale, CancellationToken ct = default, bool preferLocal = false)
    {
        var loc = LocationFor(o.LocationId);
        if (loc is null) return null;
        string key;
        bool isNew;
        var local = preferLocal ? LocalQrKey(o) : null;
        if (local is not null) { key = local; isNew = false; }
        else
        {
            JsonObject? canon = null;
            try
            {
                var file = await FetchCanonAsync(o, ct);
                // A failed or timed-out read leaves canon null; then only a locally stored key is used.
                if (file is not null) canon = JsonSerializer.SerializeToNode(file, GarvoraJson.Options) as JsonObject;
            }
            catch (Exception x) when (x is not OperationCanceledException) { }
            if (canon is null)
            {
                var stored = LocalQrKey(o);
                if (stored is null) return null;
                key = stored;
                isNew = false;
            }
            else (key, isNew) = QrPay.KeyFor(canon, null);
        }
        // A link is handed out only for a key already stored on the order. If the stamp fails,
        // null is returned rather than a link the order cannot match.
        if (isNew)
        {
            var patch = QrPay.KeyPatch(key);
            ((JsonObject)patch["posPayment"]!["qrPay"]!)["at"] = NowIso();
            SignalResult? wrote = null;
            try { wrote = await _orders.Actions.UpdateOrderFieldsAsync(_orders.OrderFolder(o.LocationId), o.OrderId, patch, ct); }
            catch (Exception x) when (x is not OperationCanceledException)
            { _o.OnError?.Invoke(x, "qr pay: key write failed"); }
            if (wrote?.Success != true) return null;
        }
        var brand = SessionBrand.Shared.Current.Domain;
        var demo = await DemoZoneAsync(loc.S3Prefix, brand, ct);
        var storefront = QrPayFlow.Storefront(loc.S3Prefix, brand, locale, demo);
        return new QrPayLink(o.OrderId, key, QrPay.BillUrl(storefront, o.OrderId, key));
    }

    /// <summary>The QR key already on the local order copy, or null when none is stored yet.</summary>
    private string? LocalQrKey(OrderSummary o)
    {
        try
        {
            var file = DetailOf(o) ?? _orders.PeekOrderDetails(_orders.OrderFolder(o.LocationId), o.OrderId);
            if (file is null || JsonSerializer.SerializeToNode(file, GarvoraJson.Options) is not JsonObject node) return null;
            var (key, isNew) = QrPay.KeyFor(node, null);
            // A key that KeyFor would have to mint is not stored locally, so it is treated as
            // absent.
            return isNew ? null : key;
        }
        catch (Exception x) when (x is not OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Read the order canon within <see cref="MergedCanonTimeout"/>; null when it could not be read.
    /// </summary>
    public async Task<OrderFile?> FetchCanonAsync(OrderSummary o, CancellationToken ct = default)
    {
        try
        {
            // Bounded by MergedCanonTimeout while still honouring the caller's token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(MergedCanonTimeout);
            var file = await _orders.FetchOrderDetailsAsync(_orders.OrderFolder(o.LocationId), o.OrderId, cts.Token);
            // Noted only after a successful read.
            NoteFreshOnlineParts(o.OrderId, file);
            return file;
        }
        catch (Exception x) when (x is not OperationCanceledException || !ct.IsCancellationRequested)
        { return null; }
    }

    public string QrPayCurrency(OrderSummary o) => CurrencyFor(o.LocationId);
}

/*
 * Moves order lines to another order or to a new table order, gates and runs payments, and derives
 * amounts for card charges, tips, quotes and closing a partly paid bill. MoveLinesAsync plans the
 * move on the source's canonical items. It writes the target first, by update or create, then
 * marks the source with up to three attempts, records the risk and adjusts the taking buffer.
 * PayOrderAsync and CardPrecheckAsync apply the same refusal chain in the same order: merged bill,
 * country sale rules, then unreconciled payment. CanonOrNullAsync, shared by several methods,
 * turns fetch failures into null.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Auth.Canon;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    public async Task<MoveLinesOutcome> MoveLinesAsync(OrderSummary o, IReadOnlyList<MoveRef> refs,
        MoveTarget target, CancellationToken ct = default)
    {
        // Being online, a known location and writer trust are all checked before any fetch, and
        // each failure maps to its own outcome.
        if (!_s.IsOnline()) return new MoveLinesOutcome.Offline();
        LocationInfo? loc = LocationFor(o.LocationId);
        if (loc == null) return new MoveLinesOutcome.Failed();
        string domain = _orders.OrderFolder(o.LocationId);
        if (!await _orders.EnsureWriterTrustAsync()) return new MoveLinesOutcome.NoAccess();

        JsonObject? src = await CanonOrNullAsync(domain, o.OrderId, ct);
        // A block reason from the source stops the move before the target is read.
        if (LineTransfer.SourceBlock(src) is { } block) return new MoveLinesOutcome.Blocked(block);

        JsonObject? targetCanon = null;
        string targetOrderId;
        string targetLabel;
        // Moving to an existing order also reads and checks its canon. Moving to a table uses a
        // fresh order id and leaves targetCanon null, which later rules out the money merge.
        switch (target)
        {
            case MoveTarget.Order toOrder:
                targetCanon = await CanonOrNullAsync(domain, toOrder.OrderId, ct);
                if (LineTransfer.TargetBlock(targetCanon) is { } targetBlock) return new MoveLinesOutcome.Blocked(targetBlock);
                targetOrderId = toOrder.OrderId;
                targetLabel = toOrder.Label;
                break;
            case MoveTarget.Table table:
                targetOrderId = NewOrderId();
                targetLabel = table.Name;
                break;
            default:
                return new MoveLinesOutcome.Failed();
        }

        // The op id comes from the injected generator when one is set, else six random base-36
        // characters lowercased; it is passed into the plan.
        string opId = _o.NewOpId?.Invoke() ?? SignalFile.RandomBase36(6).ToLowerInvariant();
        // Any plan result other than Ok is reported as Stale, and nothing has been written at this
        // point.
        if (LineTransfer.PlanLineMove(LineTransfer.CanonItems(src), refs, opId, targetOrderId) is not
            LineMoveResult.Ok ok) return new MoveLinesOutcome.Stale();
        LineMovePlan plan = ok.Plan;

        string names = LineTransfer.MovedNames(plan);
        ReceiptApproval? approval = null;
        // A PIN approval is requested only when the plan voids lines and the location's void
        // policy, given the actor's permissions, needs one. A null answer cancels before any
        // write.
        if (plan.VoidLineIds.Count > 0 &&
            VoidAfterSend.NeedsPin(VoidPolicyOf(loc.Id), VoidPermissions()))
        {
            if (MoveApproval is { } pinFor)
            {
                approval = await pinFor(names);
                if (approval == null) return new MoveLinesOutcome.Cancelled();
            }
        }

        (string? Sub, string? Name, string? Role)? actor = Actor();
        // posActor is built only for an actor with a sub, adding name and role when present. It is
        // deep-cloned into each payload because a JsonNode can have only one parent.
        JsonObject? posActor = null;
        if (actor is { } a && !string.IsNullOrWhiteSpace(a.Sub))
        {
            posActor = new JsonObject { ["sub"] = a.Sub };
            if (!string.IsNullOrWhiteSpace(a.Name)) posActor["name"] = a.Name;
            if (!string.IsNullOrWhiteSpace(a.Role)) posActor["role"] = a.Role;
        }

        string now = NowIso();
        if (target is MoveTarget.Order)
        {
            // Money is merged only when every line moves to an existing order. For example, 3
            // moved with 0 remaining builds a merge plan; 2 moved with 1 remaining does not.
            MergeMoneyPlan? mergePlan = plan.Remaining.Count == 0 && plan.Moved.Count > 0 && targetCanon != null
                ? MergeMoneyPlanFor(loc, targetCanon, src!)
                : null;
            JsonObject? mergedFrom = LineTransfer.MoveAllMergedFromEntry(plan, src!, o.OrderId, now,
                actor?.Sub, string.IsNullOrWhiteSpace(actor?.Name) ? null : actor!.Value.Name, mergePlan?.MergedFromMoney());
            JsonObject targetUpdate = LineTransfer.TargetMoveSignal(plan, mergedFrom, targetCanon?["mergedFrom"],
                mergePlan?.Fields);
            if (posActor != null) targetUpdate["posActor"] = posActor.DeepClone();
            SignalResult targetRes = await _orders.Actions.UpdateOrderFieldsAsync(domain, targetOrderId,
                targetUpdate, ct);
            // A pending delivery counts as failure, so the source is left unchanged unless the
            // target write fully succeeded.
            if (!targetRes.Success || targetRes.DeliveryStatus == "pending") return new MoveLinesOutcome.Failed();
        }
        else
        {
            MoveTarget.Table table = (MoveTarget.Table)target;
            // The table's cached code decides the service fee; the fee block is added only when
            // that code has the fee enabled.
            TableCode? code = _codeCache!.FirstOrDefault(c =>
                string.Equals(c.Id, table.Id, StringComparison.OrdinalIgnoreCase));
            TableCode? applyCode = code is { ServiceFeeEnabled: true } ? code : null;
            var create = new JsonObject
            {
                ["orderId"] = targetOrderId,
                ["items"] = new JsonArray(plan.Moved.Select(m => (JsonNode?)m.DeepClone()).ToArray()),
                ["createdAt"] = now,
                ["updatedAt"] = now,
                ["placedAt"] = now,
                ["status"] = "new",
                ["orderType"] = "dine-in",
                ["interfaceLanguage"] = _o.Locale,
                ["createdVia"] = "pos",
                ["qrCode"] = table.Id,
                ["qrCodeName"] = table.Name,
            };
            if (applyCode != null)
            {
                create["serviceFee"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["type"] = applyCode.ServiceFeeType,
                    ["value"] = applyCode.ServiceFeeValue,
                };
            }
            // The source's tax object, when it is a JSON object, is copied so the new order
            // carries the same tax settings.
            if (src?["tax"] is JsonObject tax) create["tax"] = tax.DeepClone();
            if (posActor != null) create["posActor"] = posActor.DeepClone();
            SignalResult created = await _orders.Actions.CreateOrderAsync(domain, targetOrderId,
                create, loc.Id, ct);
            if (!created.Success || created.DeliveryStatus == "pending") return new MoveLinesOutcome.Failed();
        }

        bool all = plan.Remaining.Count == 0;
        JsonObject sourceUpdate = LineTransfer.SourceMoveSignal(plan);
        if (posActor != null) sourceUpdate["posActor"] = posActor.DeepClone();
        // When nothing remains on the source, it is marked superseded by the target order id.
        if (all)
        {
            sourceUpdate["status"] = "superseded";
            sourceUpdate["supersededBy"] = targetOrderId;
        }
        bool ok2 = false;
        // The source update is tried up to three times, each with a fresh clone of the same
        // payload. Exceptions other than cancellation count as a failed try.
        for (int attempt = 0; attempt < 3 && !ok2; attempt++)
        {
            try
            {
                ok2 = (await _orders.Actions.UpdateOrderFieldsAsync(domain, o.OrderId,
                    (JsonObject)sourceUpdate.DeepClone(), ct)).Success;
            }
            catch (Exception x) when (x is not OperationCanceledException) { ok2 = false; }
        }
        // At this point the target write has already succeeded, so SourceFailed means the target
        // holds the moved lines while the source update did not go through.
        if (!ok2)
            return new MoveLinesOutcome.SourceFailed();

        // Risk is recorded only after both writes. The order number prefers the canon's number,
        // then the summary's number if it is positive, else null.
        RecordRisk("line_move", loc.Id, plan.Amount, names + " → " + targetLabel,
            o.OrderId, LineTransfer.OrderNumberOf(src) ?? (o.OrderNumber > 0
                ? o.OrderNumber.ToString(CultureInfo.InvariantCulture)
                : null), null, approval);

        TakingUi t = T;
        // Only a taking buffer open on the source order is affected: it is closed when every line
        // left, and restarted for adding items otherwise.
        if (t.Active && string.Equals(t.TargetOrder?.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase))
        {
            if (all) CloseTaking();
            else StartAddItems(o);
        }
        LaunchRefresh(RefreshAfterMove);
        return new MoveLinesOutcome.Done(all);
    }

    /// <summary>
    /// The target's qrCode is used only when it is a JSON string; it is matched case-insensitively
    /// against cached table codes. Those fee settings and the current time in milliseconds go to
    /// the service fee calculation that the merge plan calls.
    /// </summary>
    private MergeMoneyPlan MergeMoneyPlanFor(LocationInfo loc, JsonObject target, JsonObject source)
    {
        string? qr = target["qrCode"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>() : null;
        TableFee? table = null;
        if (qr != null)
        {
            TableCode? code = _codeCache!.FirstOrDefault(c => string.Equals(c.Id, qr, StringComparison.OrdinalIgnoreCase));
            table = code == null
                ? null
                : new TableFee(code.ServiceFeeEnabled, code.ServiceFeeType, code.ServiceFeeValue, code.LocationId);
        }
        long now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        return MergeMoney.PlanMergeMoney(target, source, CurrencyFor(loc.Id),
            (tgt, guests) => MergeMoney.EffectiveServiceFee(tgt, loc.PointRules, table, guests, now));
    }

    private async Task<JsonObject?> CanonOrNullAsync(string domain, string orderId,
        CancellationToken ct)
    {
        // Any non-cancellation error becomes null, so callers treat an unreachable canon like a
        // missing one.
        try { return await _orders.FetchOrderCanonAsync(domain, orderId, ct); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Uses the card quote's Due when order details are loaded; otherwise it falls back to a card
    /// total built from the summary total and the tip.
    /// </summary>
    public double CardChargeAmount(OrderSummary o, double tipAmount, double cashDiscountPercent = 0d)
        => PayQuote(o, "card", tipAmount, cashDiscountPercent)?.Due
            ?? FallbackPosPayment.Of(o.TotalAmount, tipAmount, "card").Total;

    public async Task<string?> CardPrecheckAsync(OrderSummary o, CancellationToken ct = default)
    {
        OrderFile? used = _orders.DetailOrder;
        // The loaded detail order is reused only when its id matches, compared case-insensitively.
        OrderFile? file = used != null && string.Equals(used.OrderId, o.OrderId,
            StringComparison.OrdinalIgnoreCase) ? used : null;
        string? merged = await MergedRefusalAsync(o, file, ct);
        if (merged != null) return merged;
        if (file != null && RuSaleGate.IsRuMarkingCountry(LocationFor(o.LocationId)?.Country) &&
            await RuOrderRefusalAsync(file, ct) is { } ru) return ru;
        // The unreconciled-payment check runs only when PaymentUnreconciled is set on the sync
        // service.
        if (_s.PaymentUnreconciled != null &&
            await PaymentUnreconciledAsync(o.OrderId, ct)) return Texts.SyncPaymentUncertain;
        return null;
    }

    private async Task<string?> MergedRefusalAsync(OrderSummary o, OrderFile? cached, CancellationToken ct)
    {
        OrderFile? detail = null;
        try
        {
            using CancellationTokenSource tm =
                CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source bounds the detail fetch by MergedCanonTimeout. A timeout or fetch
            // error falls back to cached data, while cancellation of ct itself propagates.
            tm.CancelAfter(MergedCanonTimeout);
            detail = await _orders.FetchOrderDetailsAsync(_orders.OrderFolder(o.LocationId), o.OrderId,
                tm.Token);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            detail = null; // canon unavailable -> summary/cached fold
        }
        // The refusal check uses the fresh detail first, then the cached detail, then DetailOf(o).
        return MergedBill.Refusal(o.Status, detail ?? cached ?? DetailOf(o), Texts.BillMergedRefused);
    }

    public async Task PayOrderAsync(PosPayRequest r, Action<PayStage>? onStage = null,
        Action? onSuccess = null, Action<string>? onRefused = null, CancellationToken ct = default)
    {
        OrderSummary o = r.Order;
        OrderFile? file = DetailOf(o);
        // Sending is reported before the refusal checks; each refusal reports Failed and returns
        // before ChargeOrderCheckedAsync is reached.
        onStage?.Invoke(new PayStage.Sending());
        string? merged = await MergedRefusalAsync(o, file, ct);
        if (merged != null)
        {
            onStage?.Invoke(new PayStage.Failed(merged));
            onRefused?.Invoke(merged);
            return; // refused -> no write, no fiscalize, no EGAIS
        }
        string? ru = null;
        if (file != null && RuSaleGate.IsRuMarkingCountry(LocationFor(o.LocationId)?.Country))
            ru = await RuOrderRefusalAsync(file, ct);
        if (ru != null)
        {
            onStage?.Invoke(new PayStage.Failed(ru));
            onRefused?.Invoke(ru);
            return; // refused -> no write, no fiscalize, no EGAIS
        }
        if (_s.PaymentUnreconciled != null &&
            await PaymentUnreconciledAsync(o.OrderId, ct))
        {
            onStage?.Invoke(new PayStage.Failed(Texts.SyncPaymentUncertain));
            // Unlike the two refusals above, this block shows a flash and does not call onRefused.
            _orders.ShowFlash(Texts.SyncPaymentUncertain);
            return; // blocked: no write, no fiscalize, no EGAIS repeat
        }
        await ChargeOrderCheckedAsync(file, r, onStage, onSuccess, ct);
    }

    private Task PayWithoutDetailsAsync(PosPayRequest r, Action<PayStage>? onStage, Action? onSuccess,
        CancellationToken ct)
    {
        OrderSummary o = r.Order;
        // Without order details, the amounts come from the summary total and the tip through the
        // fallback, with the cash received and change applied.
        var fb = FallbackPosPayment.Of(o.TotalAmount, r.Tip, r.Method).WithCashReceived(r.CashReceived);
        return _orders.RunOrderActionAsync(o, "paid", writerOnly: true, run: async () =>
        {
            JsonObject signal = StoredValueWire.PosPaymentBody(r.Method, fb.Total, r.Tip, fb.Received,
                fb.Change, NowIso(), r.ShiftId, r.CashierSub, r.Audit?.Operator?.Sub, r.Terminal, null);
            SignalResult res = await _orders.Actions.UpdateOrderFieldsAsync(_orders.OrderFolder(o.LocationId),
                o.OrderId, Receipts.PaySignal(r.Method, signal), ct);
            if (res.Success)
            {
                onSuccess?.Invoke();
                onStage?.Invoke(new PayStage.Paid(fb.Total, r.Tip, r.Method, null));
                // A Fiscal stage with no outcome and the no-details text tells the caller that
                // this path prints no receipt.
                onStage?.Invoke(new PayStage.Fiscal(null, Texts.PayNoDetailsNoReceipt));
            }
            else onStage?.Invoke(new PayStage.Failed(SyncErrorText(res.Error) ?? Texts.FlashActionFailed));
            return (res, _orders.FlashMarkedPaidText);
        }, onPaid: canon => { onStage?.Invoke(new PayStage.Paid(fb.Total, r.Tip, r.Method, canon)); },
            onError: why => { onStage?.Invoke(new PayStage.Failed(why)); });
    }

    public bool HasOpenVisitOrder(string rsvId) => OpenVisitOrder(rsvId) != null;

    private OrderSummary? OpenVisitOrder(string rsvId)
    {
        IReadOnlyList<OrderSummary> orders = _orders.Orders.Orders;
        // Visit order ids are derived for n from 0 to 5. The first one present that is neither
        // void nor settled is returned, so at most six ids are checked per reservation.
        for (int n = 0; n < 6; n++)
        {
            string id = ReservationPreorder.VisitOrderId(rsvId, n);
            OrderSummary? next = orders.FirstOrDefault(x =>
                string.Equals(x.OrderId, id, StringComparison.OrdinalIgnoreCase) &&
                !ReservationPreorder.Void(x.Status) && !ReservationPreorder.Settled(x.Status, x.PaymentStatus));
            if (next != null) return next;
        }
        return null;
    }

    public string? FiscalFlashMessage(FiscalOutcome? fiscal) =>
        Receipts.FiscalText(fiscal, Texts.FiscalPrinted, Texts.FiscalViaLanSuffix, Texts.FiscalSkipped,
            Texts.FiscalFailed);

    public async Task<TipAfterPlan> TipAfterPaymentAsync(string locationId, string orderId, double amount,
        string method, string? shiftId, string? tipAfterId, JsonObject? terminal = null, bool write = true,
        CancellationToken ct = default)
    {
        string folder = _orders.OrderFolder(locationId);
        // Unlike CanonOrNullAsync, this fetch lets errors propagate to the caller.
        JsonObject canon = await _orders.FetchOrderCanonAsync(folder, orderId, ct);
        (string? Sub, string? Name, string? Role)? actor = Actor();
        // The timestamp is UTC with milliseconds and a Z suffix, formatted with the invariant
        // culture.
        TipAfterPlan plan = TipAfterPayment.Plan(canon, amount, method, shiftId, tipAfterId,
            _time.GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                System.Globalization.CultureInfo.InvariantCulture),
            actor?.Sub, actor?.Name, terminal);
        // A duplicate tip becomes an Ok with an empty signal and the requested amount, and nothing
        // is written.
        if (plan is TipAfterPlan.Rejected { Reason: "duplicate" })
            return new TipAfterPlan.Ok(new JsonObject(), amount); // duplicate = no-op
        // With write false the plan is returned without writing; rejected plans are returned as
        // they are.
        if (!write || plan is not TipAfterPlan.Ok ok) return plan;
        SignalResult r = await _orders.Actions.UpdateOrderFieldsAsync(folder, orderId, ok.Signal, ct);
        // A failed write throws, unlike plan rejections, which are returned.
        if (!r.Success) throw new InvalidOperationException(SyncErrorText(r.Error) ?? "tip write failed");
        return plan;
    }

    // === Cash & card ===

    public PayQuote? PayQuote(OrderSummary o, string method, double extraTip,
        double cashDiscountPercent = 0d)
    {
        // Returns null when the order's details are not loaded; CardChargeAmount handles that with
        // its fallback.
        OrderFile? file = DetailOf(o);
        return file == null
            ? null
            : PayCalc.Quote(file, CurrencyFor(o.LocationId), method, extraTip, cashDiscountPercent);
    }

    internal RestClose? RestSaleOf(OrderFile file, string orderId, IReadOnlyList<ReceiptItemInput>? items,
        PayQuote q, StoredValueSettle? sv)
    {
        List<PartialView>? parts = file.PosPayment?.Partials?.Select(PartialView.Of).ToList();
        // Earlier partial payments become views, and the charged total and tip go to the plan in
        // minor units, e.g. 12.50 becomes 1250.
        RestSalePlan plan = RestSale.Plan(items, parts, KotlinMath.RoundToLong(q.ChargedTotal * 100d),
            KotlinMath.RoundToLong(q.Tip * 100d));
        // Returns null when the plan is not in rest mode.
        if (!plan.RestMode) return null;

        // When nothing is left to fiscalize, the fiscal line list is empty.
        IReadOnlyList<FiscalItemLine> lines = !plan.NothingToFiscalize
            ? RestSale.FiscalItems(plan.Items, plan.ServiceFeeMinor, Texts.FiscalServiceLine,
                plan.CheckDiscountMinor)
            : [];
        // The closing op id derives from the order id and the partials, and the receipt key is
        // that id with an rcp_ prefix.
        string keyRef = RestSale.ClosingFiscalOpId(orderId, parts);
        StoredValueTender? svTender = sv.Tender;
        // The final tender is the stored-value split when it has payments, else one share of the
        // quote's due in the settle method.
        IReadOnlyList<PaymentShare> finalTender = svTender?.Payments is { Count: > 0 } fs
            ? fs
            : [new PaymentShare(sv.Method, q.Due, null, null)];
        // Engine tenders list the earlier partial tenders first, then the final shares with a
        // positive amount; zero shares are dropped.
        IReadOnlyList<PaymentShare> engineTenders = [..RestSale.PartTenders(parts), ..finalTender.Where(p => p.Amount > 0)];
        // Minor-unit values are divided by 100 to get money amounts, e.g. 1250 becomes 12.50; the
        // total adds the tip to the target amount.
        return new RestClose(plan.Items, plan.GoodsMinor / 100d, plan.ServiceFeeMinor / 100d,
            plan.TipMinor / 100d, (plan.TargetMinor + plan.TipMinor) / 100d,
            (svTender ?? new StoredValueTender()) with { OrderPayments = engineTenders },
            new RestSaleFiscal(lines, keyRef, $"rcp_{keyRef}"));
    }
}

/*
 * Builds the JSON payload for a new order from the taking screen, patches only the changed live
 * fields of an existing order, and settles a sale parked while offline. Settling an offline sale
 * runs the gates first: write gate, marking rules, unreconciled payment and any earlier attempt.
 * It then begins a sale saga, writes the payment patch to the order, marks the saga paid, records
 * the receipt and turns the fiscal result into flash text. The parked sale lives in
 * `_offlineSale`, and `SetOfflineSale` mirrors it to the saga store and tracks whether that write
 * worked in `_offlineSaleSaved`. `_offlinePayBusy` lets only one settlement run at a time.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.Taking;
using CoreOrders = Garvora.Core.Orders;
using A = Garvora.Pos.Card;
using S = Garvora.Pos.Service;
using SA = Garvora.Pos.Service.Appointments;
using Garvora.Pos.Sync;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>
    /// Starts from the base payload built by `TakingLogic.CreatePayload` and then adds or
    /// overwrites keys, so a key written later in this method wins over the same key written
    /// earlier.
    /// </summary>
    private JsonObject CreatePayload(string orderId, TakingUi t)
    {
        // The waiter callback is used when it is set and returns a value; otherwise the current
        // staff member is used.
        var payload = TakingLogic.CreatePayload(orderId, t.Lines, NowIso(), _o.Locale, t.Table, t.OrderNotes,
            t.Guests, _s.Waiter?.Invoke() ?? _s.Staff()!, t.Location?.AddOnTax, t.Currency, new TicketCharges(t.ServiceFeeRule, t.CheckDiscountAmount));
        // A manual discount takes priority over a scheduled one, so at most one of the two
        // discount shapes is written. Values are deep-cloned because a JsonNode can belong to only
        // one parent.
        if (t.ManualDiscount is { } rule)
        {
            foreach (var (k, v) in PosCheckDiscount.OrderFields(rule, t.Subtotal, t.Currency)) payload[k] = v?.DeepClone();
        }
        else if (t.ScheduledDiscount is { } sched)
        {
            // A scheduled discount writes three keys: the amount, a `discount` object and a
            // `checkDiscount` object. The `discount` reason is added only for a non-blank label,
            // while `checkDiscount` always carries the label, even when it is null.
            payload["discountAmount"] = t.CheckRuleAmount;
            var d = new JsonObject { ["type"] = "pct", ["value"] = sched.Percent };
            if (!string.IsNullOrWhiteSpace(sched.Label)) d["reason"] = sched.Label;
            d["reasonCode"] = "discount.promo";
            d["scheduledId"] = sched.Id;
            payload["discount"] = d;
            payload["checkDiscount"] = new JsonObject
            {
                ["type"] = "pct",
                ["value"] = sched.Percent,
                ["amountMinor"] = t.CheckDiscountMinor,
                ["currency"] = t.Currency.ToUpperInvariant(),
                ["reason"] = sched.Label,
                ["reasonCode"] = "discount.promo",
                ["loyalty"] = false,
                ["source"] = "pos"
            };
        }

        // Coupon fields are written after the discount fields, so a key the two share ends up
        // holding the coupon value.
        if (t.Coupon is { } coupon)
            foreach (var (k, v) in PosCoupon.OrderFields(coupon, t.CouponOrderAmount)) payload[k] = v?.DeepClone();

        PutCompApprovals(payload, t.Lines);
        var guestAllergy = CoreOrders.GuestAllergies.Normalize(t.GuestAllergy);
        if (guestAllergy is not null)
            payload["guestAllergy"] = CoreOrders.GuestAllergies.ToJson(guestAllergy);
        PosKitchenRush.PutCreate(payload, t, NowIso());
        if (PosCustomer.OrderField(t.Customer, false, t.OrderType) is { } customer)
            payload["customer"] = customer;
        S.LastCaller.CallerLinks.PutCreate(this, payload, orderId, t.Location?.Id);
        if (ExchangeForReceiptId.Value is { } exchangeForId)
            payload["exchangeForReceiptId"] = exchangeForId;
        if (t.Preorder is { } preorder)
        {
            // A supplement preorder gets no `reservationRef`. The appointment checkout fields are
            // still added.
            if (!preorder.Supplement)
                payload["reservationRef"] = ReservationPreorder.ReservationRef(preorder.Reservation.Id, preorder.LocationId);
            SA.PosAppointmentCheckout.PutCreate(payload, preorder);
            // `dineIn.scheduledFor` is set only for a held preorder, and only when a default time
            // can be worked out from the reservation start and the current UTC time in
            // milliseconds.
            if (t.PreorderHold && ReservationPreorder.DefaultScheduleAt(
                preorder.Reservation.Start, _time.GetUtcNow().ToUnixTimeMilliseconds()) is { } scheduledFor)
            {
                payload["dineIn"] = new JsonObject { ["scheduledFor"] = scheduledFor };
            }
        }

        // The tab name is trimmed, and a blank or whitespace-only name is left out.
        if (t.TabName?.Trim() is { Length: > 0 } tn) payload["tabName"] = tn;
        if (t.FolioId is { Length: > 0 } folioId) payload["folioId"] = folioId;
        // The meal package field is added only when the out flag reports that the lines are
        // covered.
        var meal = Garvora.Pos.Hotel.MealPackage.OrderField(t.MealStamp, t.Lines, out var mealCovered);
        if (mealCovered) payload["mealPackage"] = meal;
        // A `delivery` type without a delivery ticket is sent as `dine-in`.
        payload["orderType"] = t.OrderType == "delivery" && !t.IsDeliveryTicket ? "dine-in" : t.OrderType;
        PosDelivery.PutCreate(payload, t);
        // The custom type's id and name are added only when its base matches `t.OrderType` as
        // entered on the screen, not the value written to `orderType` above.
        if (t.CustomOrderType is { } custom && custom.Base == t.OrderType)
        {
            var (id, name) = PosOrderTypes.OrderTypeFields(custom);
            payload["orderTypeId"] = id;
            payload["orderTypeName"] = name;
        }

        return payload;
    }

    /// <summary>
    /// Saves the changed live fields (tab name, order type, guest allergy, kitchen rush) as one field
    /// patch and closes the taking screen. A failed patch leaves the sent values as they were.
    /// </summary>
    private async Task<SubmitResult> SubmitLiveFieldsAsync(TakingUi t,
        LocationInfo loc, OrderSummary target, CancellationToken ct)
    {
        // Marks the screen as submitting and clears any old error before the await, so the UI
        // shows progress during the patch.
        Taking.Value = t with { Submitting = true, Error = null };
        // The session is captured here so the code can tell, after the await, whether the taking
        // screen was replaced in the meantime.
        var session = Interlocked.Read(ref _takingSession);
        var patch = new JsonObject();
        // Only changed fields go into the patch. A null tab name is sent as an empty string so
        // that clearing the name is still written.
        if (t.TabNameChanged) patch["tabName"] = t.TabName?.Trim() ?? "";
        if (t.OrderTypeChanged) PutOrderTypeFields(patch, t);
        if (t.GuestAllergyChanged) patch["guestAllergy"] = CoreOrders.GuestAllergies.ToJson(t.GuestAllergy);
        PosKitchenRush.PutPatch(patch, t, NowIso());
        // `updatedAt` is always added, so the patch is never empty, even when no field changed.
        patch["updatedAt"] = NowIso();
        var ok = false;
        // Any failure other than cancellation is reported and leaves `ok` false. Cancellation
        // propagates to the caller.
        try { ok = (await _orders.Actions.UpdateOrderFieldsAsync(loc.S3Prefix, target.OrderId, patch, ct)).Success; }
        catch (Exception ex) when (ex is not OperationCanceledException) { _o.OnError?.Invoke(ex, "order fields patch failed"); }
        // If another taking session started during the patch, its state is left alone and only a
        // refresh is started.
        if (!SameTakingSession(session))
        {
            LaunchRefresh(RefreshAfterAppend);
            return new SubmitResult(target.OrderId, false);
        }
        // A sent value moves forward only when the patch succeeded and that field had changed. In
        // every other case the earlier sent value is kept.
        SetTaking(x => x with
        {
            Submitting = false,
            SentTabName = ok && t.TabNameChanged ? t.TabName : x.SentTabName,
            SentOrderType = ok && t.OrderTypeChanged ? t.OrderType : x.SentOrderType,
            SentCustomOrderType = ok && t.OrderTypeChanged ? t.CustomOrderType : x.SentCustomOrderType,
            SentGuestAllergy = ok && t.GuestAllergyChanged ? t.GuestAllergy : x.SentGuestAllergy,
            SentKitchenRush = ok && t.KitchenRushChanged ? t.KitchenRush : x.SentKitchenRush,
        });
        // The screen closes whether or not the patch succeeded.
        CloseTaking();
        LaunchRefresh(RefreshAfterAppend);
        return new SubmitResult(target.OrderId, false);
    }

    private static void PutOrderTypeFields(JsonObject patch, TakingUi t)
    {
        var (id, name) = PosOrderTypes.OrderTypeFields(t.CustomOrderType);
        patch["orderType"] = t.OrderType;
        patch["orderTypeId"] = id;
        patch["orderTypeName"] = name;
    }

    /// <summary>Queued offline order: base POS order plus an offline marker and its offline reference.</summary>
    private static JsonObject OfflineCreatePayload(JsonObject @base, string offlineRef)
    {
        // The base is deep-cloned so the caller's object is left unchanged by the two added keys.
        var payload = (JsonObject)@base.DeepClone();
        payload["createdOffline"] = true;
        payload["offlineRef"] = offlineRef;
        return payload;
    }

    /// <summary>Settles the parked offline sale and returns the outcome's flash text.</summary>
    public async Task<string> PayOrderOfflineAsync(double tipAmount, string paymentMethod,
        string shiftId = null, string cashierSub = null, ReceiptAudit audit = null, CancellationToken ct = default)
        => (await PayOrderOfflineOutcomeAsync(tipAmount, paymentMethod, shiftId, cashierSub, audit, null, ct)).Flash;

    /// <summary>
    /// Typed settlement of the parked offline sale, for a UI that must not guess from the flash text.
    /// <see cref="PayOrderOfflineAsync"/> returns only the flash text.
    /// </summary>
    public async Task<A.OfflinePayOutcome> PayOrderOfflineOutcomeAsync(double tipAmount, string paymentMethod,
        string shiftId, string cashierSub, ReceiptAudit audit,
        JsonObject terminal, CancellationToken ct = default, PosPayExtras extras = null,
        CashRoundingRule rounding = null, double? cashReceived = null)
    {
        // The write gate is checked before anything else, so a refused payment never touches the
        // sale or the busy flag.
        if (PosWriteGate.Current.Refuses(PosWritePoint.Payment, nameof(PayOrderOfflineOutcomeAsync)))
            return A.OfflinePayOutcome.Refused(DesignFrozenText);
        // The field is read once, so later changes to `_offlineSale` don't affect this run.
        var sale = _offlineSale;
        if (sale is null) return A.OfflinePayOutcome.Closed(Texts.FlashActionFailed);
        // One offline settlement at a time. The surface can disappear while the outbox write is still in
        // flight, but a second method must not overwrite the same sale's saga and count money twice.
        if (Interlocked.CompareExchange(ref _offlinePayBusy, 1, 0) != 0)
            return A.OfflinePayOutcome.Busy;
        // The `finally` releases the busy flag after success, failure or cancellation alike.
        try { return await PayOfflineSaleAsync(sale, tipAmount, paymentMethod, shiftId, cashierSub, audit, terminal, ct, extras, rounding, cashReceived); }
        finally { Volatile.Write(ref _offlinePayBusy, 0); }
    }

    private async Task<A.OfflinePayOutcome> PayOfflineSaleAsync(OfflineSaleContext sale, double tipAmount,
        string paymentMethod, string shiftId, string cashierSub, ReceiptAudit audit, JsonObject terminal, CancellationToken ct,
        PosPayExtras extras = null, CashRoundingRule rounding = null, double? cashReceived = null)
    {
        // Priced and marking-gated from the queued ticket in memory.
        var items = TicketLinesToReceiptItems(sale.Lines);
        var (subtotal, serviceFeeAmount, addOnTaxAmount, total) = OfflineTotals(sale, tipAmount);
        // A set `requisite` flag refuses the payment before any marking or reconciliation check
        // runs.
        var money = OfflineMoneyOf(sale, paymentMethod, tipAmount, extras, rounding, cashReceived, out var requisite);
        if (requisite) return A.OfflinePayOutcome.Refused(Texts.FlashActionFailed);
        var flash = await OfflineRuRefusalAsync(sale, ct);
        // A marking refusal also clears the parked sale, so it cannot be paid again.
        if (flash is not null) { SetOfflineSale(null); return A.OfflinePayOutcome.Closed(flash); }
        if (await PaymentUnreconciledAsync(sale.OrderId, ct))
            return A.OfflinePayOutcome.Reconcile(Texts.SyncPaymentUncertain);
        // `Landed` means an earlier attempt already completed, so the sale is cleared and reported
        // as queued without paying again. `Unknown` asks for reconciliation and `Unreadable`
        // refuses. Any other result falls through to a fresh attempt.
        switch (await ConfirmPriorAttemptAsync(sale, ct))
        {
            case PriorAttempt.Landed:
                SetOfflineSale(null);
                return A.OfflinePayOutcome.Accepted(Texts.OfflineOrderQueued.Replace("{ref}", sale.OfflineRef ?? "—", StringComparison.Ordinal));
            case PriorAttempt.Unknown:
                return A.OfflinePayOutcome.Reconcile(Texts.SyncPaymentUncertain);
            case PriorAttempt.Unreadable:
                return A.OfflinePayOutcome.Refused(Texts.SyncJournalWriteFailed);
        }
        // A sale whose earlier store write failed is saved again here, before the saga begins.
        if (!_offlineSaleSaved)
            SetOfflineSale(sale);
        var now = NowIso();

        var issue = OfflineIssueInput(sale, items, subtotal, serviceFeeAmount,
            tipAmount, total, paymentMethod, shiftId, cashierSub, addOnTaxAmount, audit, terminal, money);
        SaleSaga saga;
        // The saga is begun before the order write, so the attempt is already on record while the
        // money is in flight.
        try { saga = _issuer.BeginSale(issue, now, offline: true); }
        catch (IssueReceiptException ex)
        {
            _o.OnError?.Invoke(ex, "offline sale saga write failed");
            return A.OfflinePayOutcome.Refused(Texts.FlashActionFailed + (SyncErrorText(ex.Result?.Error) is { } er ? ": " + er : ""));
        }
        // With a computed money object, the patch comes from that object. Otherwise it is built
        // from the method, total and tip.
        var patch = money is null
            ? PosPaymentPatch(paymentMethod, total, tipAmount, shiftId, cashierSub, audit?.Operator?.Sub, now, terminal)
            : OfflineMoneyPatch(money, shiftId, cashierSub, audit?.Operator?.Sub, now, terminal);

        SignalResult res;
        // A thrown write keeps the saga and asks for reconciliation. Only a reported refusal drops
        // the saga below.
        try { res = await _orders.Actions.UpdateOrderFieldsAsync(sale.DomainFolder, sale.OrderId, patch, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "offline payment write failed"); return A.OfflinePayOutcome.Reconcile(Texts.FlashActionFailed); }
        if (!res.Success)
        {
            // `OfflinePayFailure` splits a failed write into a clean refusal and an uncertain
            // result. Only a refusal drops the saga, while an uncertain result keeps it and asks
            // for reconciliation.
            var refused = OfflinePayFailure(res) == A.OfflinePayStatus.Refused;
            // Don't keep the saga from an order that was never queued (closed / replaced / not found).
            if (refused) _issuer.SaleDropped(saga);
            var flashText = Texts.FlashActionFailed + (SyncErrorText(res.Error) is { } error ? ": " + error : "");
            return refused
                ? A.OfflinePayOutcome.Refused(flashText) : A.OfflinePayOutcome.Reconcile(flashText);
        }
        // The order write succeeded, so the parked sale is cleared before the saga is marked paid.
        SetOfflineSale(null);

        _issuer.SalePaid(saga);
        // Record the offline receipt; a failure here is only reported.
        try
        {
            var receipt = await _issuer.RecordOfflineSaleAsync(issue, ct, saga);
            // The issuer returned a result with no receipt and nothing pending. Its receipt code
            // is reported as an error, but the sale still counts as paid.
            if (receipt is not null && receipt.Receipt is null && !receipt.ReceiptPending)
                _o.OnError?.Invoke(new InvalidOperationException(receipt.ReceiptCode), "offline receipt record failed");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "offline receipt record failed"); }

        FiscalOutcome fiscal;
        // A fiscal exception becomes a failed outcome that carries the message, and the sale is
        // still returned as accepted.
        try { fiscal = await _issuer.OfflineFiscalAsync(issue, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            fiscal = new FiscalOutcome(false, false, ex.Message, null);
        }
        return A.OfflinePayOutcome.Accepted(OfflineFiscalFlash(fiscal, sale.OfflineRef));
    }

    /// <summary>
    /// A result counts as uncertain when its error is `payment_uncertain` or it carries an
    /// operation id. For example, a result with error "not_found" and no operation id counts as
    /// refused.
    /// </summary>
    internal static A.OfflinePayStatus OfflinePayFailure(SignalResult res)
        => res.Error == "payment_uncertain" || res.OperationId is not null
            ? A.OfflinePayStatus.NeedsReconciliation : A.OfflinePayStatus.Refused;

    /// <summary>The amount as the offline ticket queued it, computed locally without a server quote.</summary>
    private (double Subtotal, double Service, AddOnTaxAmount AddOnTax, double Total) OfflineTotals(OfflineSaleContext sale, double tipAmount)
    {
        // The service charge is worked out on the subtotal minus the check discount, rounded to
        // two decimals. For example, subtotal 50 with a discount of 5 gives a service base of 45.
        var subtotal = Ticket.Subtotal(sale.Lines);
        var serviceFeeAmount = Ticket.ServiceCharge(BillMoney.Round2(subtotal - sale.CheckDiscount), sale.Fee);
        var addOnTaxAmount = AddOnTax.OfRule(LocationFor(sale.LocationId)?.AddOnTax, subtotal, sale.CheckDiscount, serviceFeeAmount, CurrencyFor(sale.LocationId));
        // The total is not rounded here. With subtotal 50, discount 5, service 4.5, no add-on tax
        // and a tip of 3, the total is 52.5.
        return (subtotal, serviceFeeAmount, addOnTaxAmount,
            subtotal - sale.CheckDiscount + serviceFeeAmount + (addOnTaxAmount?.Amount ?? 0) + tipAmount);
    }

    /// <summary>Marking refusal for the parked sale, then the marking capability check where marking applies.</summary>
    private async Task<string> OfflineRuRefusalAsync(OfflineSaleContext sale, CancellationToken ct)
    {
        var inventory = await _s.Products.InventoryIndexAsync(ct);
        // `location` is a flag for whether the sale's location country is a marking country, not
        // the location itself.
        var location = Garvora.Orders.RuSale.RuSaleGate.IsRuMarkingCountry(LocationFor(sale.LocationId)?.Country);
        var flash = Garvora.Orders.RuSale.RuSaleGate.SaleRefusalText(
            sale.Lines.Select(RuLineOf), inventory.Ru,
            location, EgaisOfflineTemplate, MarkScanRequiredTemplate, null, "");
        // The capability check runs only when no refusal came back and the country uses marking.
        // It is limited to LAN-only devices.
        return flash is not null || !location
            ? flash
            : await MarkingCapsRefusalAsync(sale.LocationId, MarkedNamesOf(sale.Lines), lanOnly: true, ct);
    }

    private OfflineSaleContext OfflineSaleOf(string orderId)
    {
        var value = _offlineSale;
        // The parked sale is returned only when its order id matches, ignoring case. Any other id
        // gets null.
        return value is not null && string.Equals(value.OrderId, orderId, StringComparison.OrdinalIgnoreCase)
            ? value : null;
    }

    /// <summary>The total the offline terminal is opened with, before any click.</summary>
    public A.OfflineCardQuote OfflineCardQuoteFor(string orderId, double tipAmount)
    {
        var sale = OfflineSaleOf(orderId);
        if (sale is null) return null;
        var (subtotal, _, _, total) = OfflineTotals(sale, tipAmount);
        // Only the total is rounded to two decimals. The subtotal is passed through as computed.
        return new A.OfflineCardQuote(subtotal, BillMoney.Round2(total));
    }

    /// <summary>
    /// Refusals checked before the offline terminal takes the money; <c>null</c> lets the payment go ahead.
    /// </summary>
    public async Task<string> OfflineCardPrecheckAsync(string orderId, CancellationToken ct = default)
    {
        // Runs the same marking and reconciliation checks as the settlement, but skips the
        // requisite and earlier-attempt checks.
        var sale = OfflineSaleOf(orderId);
        if (sale is null) return Texts.FlashActionFailed;
        var refusal = await OfflineRuRefusalAsync(sale, ct);
        if (refusal is not null) return refusal;
        if (await PaymentUnreconciledAsync(sale.OrderId, ct)) return Texts.SyncPaymentUncertain;
        return null;
    }

    /// <summary>
    /// When money is given, its tip, total, method, amount received, change, tender and quoted
    /// check discount are used. Otherwise the arguments are used, and the sale's check discount is
    /// converted to minor units in the location's currency.
    /// </summary>
    private PosIssueInput OfflineIssueInput(OfflineSaleContext sale, IReadOnlyList<ReceiptItemInput> items,
        double subtotal, double serviceFeeAmount, double tipAmount, double total, string paymentMethod, string shiftId,
        string cashierSub, AddOnTaxAmount addOnTax, ReceiptAudit audit, JsonObject terminal = null, OfflineSaleMoney money = null) =>
        money is not null
            ? new PosIssueInput(new IssueRemoteReceiptInput(sale.DomainFolder, sale.OrderId, sale.LocationId, items,
                subtotal, serviceFeeAmount, money.Quote.Tip, money.Total,
                money.Method, CurrencyFor(sale.LocationId), money.Received, money.Change,
                shiftId, cashierSub, ServiceFeeLineName: Texts.FiscalServiceLine,
                Tax: addOnTax?.ReceiptBlock(),
                TableLabel: sale.TableLabel,
                CheckDiscountMinor: money.Quote.FiscalCheckDiscountMinor(items)), audit, terminal, money.Tender)
            : new PosIssueInput(new IssueRemoteReceiptInput(sale.DomainFolder, sale.OrderId, sale.LocationId, items,
                subtotal, serviceFeeAmount, tipAmount, total,
                paymentMethod, CurrencyFor(sale.LocationId), ShiftId: shiftId, CashierSub: cashierSub,
                ServiceFeeLineName: Texts.FiscalServiceLine,
                Tax: addOnTax?.ReceiptBlock(),
                TableLabel: sale.TableLabel,
                CheckDiscountMinor: BillMoney.ToMinor(sale.CheckDiscount, CurrencyFor(sale.LocationId))), audit, terminal);

    /// <summary>
    /// The parked offline sale; its context is also written to the sale saga store so it survives a restart.
    /// </summary>
    public OfflineSaleContext PendingOfflineSale => _offlineSale;
    /// <summary>
    /// True when nothing is parked, or when the parked sale was stored.
    /// </summary>
    public bool OfflineSaleSaved => _offlineSale is null || _offlineSaleSaved;
    /// <summary>
    /// Tries the store write again for a sale that is not yet saved, and returns whether it is
    /// saved now.
    /// </summary>
    public bool EnsureOfflineSaleSaved()
    {
        var sale = _offlineSale;
        if (sale is null || _offlineSaleSaved) return true;
        SetOfflineSale(sale);
        return _offlineSaleSaved;
    }

    private void SetOfflineSale(OfflineSaleContext sale)
    {
        // The flag is set true before the write, so a build with no saga store counts as saved.
        _offlineSale = sale;
        _offlineSaleSaved = true;
        // A failed write keeps the sale in memory but marks it unsaved.
        if (_s.SaleSagas is not { } store) return;
        try
        {
            // Only IO and access errors are caught, and other exceptions propagate. A failed clear
            // leaves the flag true, while a failed save sets it false.
            if (sale is null) store.ClearOfflineSale();
            else store.SaveOfflineSale(sale);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (sale is not null) _offlineSaleSaved = false;
            _o.OnError?.Invoke(ex, "offline sale context write failed");
        }
    }

    private OfflineSaleContext RestoreOfflineSale()
    {
        // A store that is missing or unreadable gives null, so no sale is restored. An unreadable
        // store is also reported.
        if (_s.SaleSagas is not { } store) return null;
        try { return store.LoadOfflineSale(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                    or JsonException or InvalidDataException)
        {
            _o.OnError?.Invoke(ex, "offline sale context unreadable");
            return null;
        }
    }

    public Task<int> ResumeSalesAsync(CancellationToken ct = default) =>
        _issuer.ResumeSalesAsync(async (saga, token) =>
        {
            // When a resumed offline saga is found to have landed and it matches the parked sale,
            // the parked sale is cleared so it cannot be settled again.
            var landed = await BillLandedAsync(saga, token);
            if (landed is true && saga.Offline && OfflineSaleOf(saga.OrderId) is not null)
                SetOfflineSale(null);
            return landed;
        }, ct);

    /// <summary>
    /// Whether the order has a payment whose outcome is not reconciled yet; a missing or failing check
    /// counts as reconciled.
    /// </summary>
    public async Task<bool> PaymentUnreconciledAsync(string orderId, CancellationToken ct = default)
    {
        // No check configured, or a check that throws, gives false. Cancellation still propagates.
        if (_s.PaymentUnreconciled is not { } unreconciled) return false;
        try { return await unreconciled(orderId, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return false; }
    }
}

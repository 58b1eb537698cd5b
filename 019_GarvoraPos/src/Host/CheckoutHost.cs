// Checkout state and the order of things at submit. It
// owns the payment form that is open, the frozen picture on the customer
// screens, the terminal for a card payment, the wait while the server writes
// the bill, the gift card, the corporate account, the customer debt and the
// order waiting on the fiscal confirmation.
//
// It holds no port, no file and no timer: devices, settings, the offline
// queue and the clock arrive through the interfaces, so a host is an
// ordinary object in a test.

using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Pos.Card;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Display;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Service.Training;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;
using ReaderTipSettings = Garvora.Pos.Card.ReaderTipSettings;
using TerminalTippingMode = Garvora.Pos.Card.TerminalTippingMode;

namespace Garvora.Pos.Host;

/// <summary>
/// Where the checkout stands, and how the request out for a payment is put together.
/// </summary>
public sealed class CheckoutHost : IDisposable
{
    private readonly PosOrderController _ctl;
    private readonly ICheckoutPorts _ports;
    private readonly CheckoutOptions _o;
    private readonly CustomerDisplay.Labels _labels;

    /// <summary>Reader tip settings per location, cached so a sale needs no network call.</summary>
    private readonly Dictionary<string, ReaderTipSettings> _readerTip = new(StringComparer.Ordinal);

    /// <summary>
    /// _lock guards _frozen, _readerTip and _terminalSeen. The other fields are read and written
    /// without it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>Locations where a terminal probe found a terminal.</summary>
    private readonly HashSet<string> _terminalSeen = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Frozen picture for the customer screens.</summary>
    private IReadOnlyList<string> _frozen;

    /// <summary>Order and folder of a sale to be marked as handed over once it is paid
    /// (<see cref="MarkHandedOverAsync"/>).</summary>
    private (string OrderId, string DomainFolder)? _handover;

    /// <summary>Card context while the terminal is charging.</summary>
    private CardPayCtx _cardCtx;

    /// <summary>Run behind the result card.</summary>
    private Func<Task> _retry;

    /// <summary>Payment run since the last close.</summary>
    private int _attempt;

    private bool _started;

    /// <summary>Offline order whose payment form found the terminal unreachable.</summary>
    private string _terminalUnreachableOrder;

    /// <summary>Offline sales mid-flight, guard against double-tap.</summary>
    private int _offlinePaying;

    /// <summary>Training sale open on the payment form.</summary>
    private TrainingPay _training;

    /// <summary>Immutable picture of the checkout.</summary>
    public StateCell<CheckoutUi> State { get; } = new(new CheckoutUi());

    /// <summary>Status of the card terminal for the open payment form.</summary>
    public CardTerminalStatus CardTerminalState()
    {
        var c = State.Value;
        PayingState p = c.Paying;
        if (p is null) return CardTerminalStatus.None;
        if (c.Terminal is not null) return CardTerminalStatus.Available;
        // Unreachable is reported only for an offline form whose own order was marked by the last
        // probe. An online form without a terminal reports None.
        return p.Offline && _terminalUnreachableOrder == p.Order.OrderId
            ? CardTerminalStatus.Unreachable : CardTerminalStatus.None;
    }

    public CheckoutHost(PosOrderController controller, ICheckoutPorts ports, CheckoutOptions options = null)
    {
        _ctl = controller;
        _ports = ports;
        _o = options ?? new CheckoutOptions();
        _labels = CustomerDisplay.Labels.From(_o.Text);
    }

    /// <summary>
    /// A payment form is open or a card is being charged, meaning the ticket
    /// should not be opened. Checked before the form opens to avoid a double tap.
    /// </summary>
    public bool IsPaying => State.Value.Paying is not null || _cardCtx is not null;

    /// <summary>Frozen picture of the ticket. Null outside payment.</summary>
    public IReadOnlyList<string> FrozenDisplay
    {
        get { lock (_lock) return _frozen; }
    }

    /// <summary>
    /// Start the screens. Changes to the ticket are read from the controller.
    /// </summary>
    public void Start()
    {
        // Start is idempotent. It pushes once so the screens show the ticket before its first
        // change.
        if (_started) return;
        _started = true;
        _ctl.Taking.Changed += OnTaking;
        PushDisplay();
    }

    /// <summary>
    /// Close the link to the controller.
    /// </summary>
    public void Dispose()
    {
        // Dispose unsubscribes only when started, so calling it twice or before Start does
        // nothing.
        if (!_started) return;
        _started = false;
        _ctl.Taking.Changed -= OnTaking;
    }

    private void OnTaking(TakingUi _) => PushDisplay();

    /// <summary>Refresh the display. Called when a display setting or language changes.</summary>
    public void RefreshDisplay()
    {
        if (_started) PushDisplay();
    }

    /// <summary>Picture on the customer screens.</summary>
    private void PushDisplay()
    {
        IReadOnlyList<string> lines;
        // Only the read of _frozen and the ticket is locked; the display is driven outside the
        // lock.
        lock (_lock)
            lines = _frozen ?? CheckoutLogic.TicketDisplayLines(
                _ctl.Taking.Value, _labels, _o.ImagesBase, _ctl.GuestDisplaySecond());
        _ports.ShowOnCustomerDisplay(lines);
    }

    /// <summary>Lock the picture while the payment form is open.</summary>
    private void Freeze(IReadOnlyList<string> lines)
    {
        // Passing null unfreezes the display, and the push then shows the live ticket again.
        lock (_lock) _frozen = lines;
        PushDisplay();
    }

    /// <summary>
    /// On tap of the bill. Captures ticket and totals and submits the ticket.
    /// The payment form opens only when the server replies.
    /// </summary>
    public async Task CheckoutAsync()
    {
        // A payment form or card charge already running swallows the tap before any gate runs.
        if (IsPaying) return;

        // Age gate before all else, the same as the basket sale.
        if (!await _ctl.AgeGateAsync()) return;

        // A training sale never leaves the device.
        if (TrainingCheckout()) return;

        // An unresolved serial item blocks paying.
        var serialBlock = await _ctl.SerialPayBlockAsync();
        if (serialBlock is not null) { _ports.Flash(serialBlock); return; }

        TakingUi t = _ctl.Taking.Value;
        LocationInfo loc = t.Location;
        // A ticket without a location, or one already submitting, is not sent twice.
        if (loc is null || t.Submitting) return;

        // The age record is captured before the first await.
        JsonObject ageRecord = _ctl.TicketAgeRecord();
        // The total is the subtotal, less the check discount, plus the service fee, plus the
        // add-on tax (0 without one). For example, 20.00 − 2.00 + 1.50 + 0 gives 19.50.
        double total = t.Subtotal - t.CheckDiscountAmount
            + CheckoutLogic.TicketServiceFee(t) + (CheckoutLogic.TicketAddOnTax(t)?.Amount ?? 0);
        if (t.DraftMode)
        {
            OrderSummary open = t.TargetOrder;
            if (open is not null)
            {
                // A draft on an open bill is charged together with that bill's total.
                total += open.TotalAmount;
                // Only the open bill is paid: straight to the payment form.
                if (CheckoutLogic.PaysOpenBillOnly(t))
                {
                    // The picture is frozen before the ticket is closed, so the customer screen
                    // keeps showing the lines that are being paid.
                    Freeze(CheckoutLogic.TicketDisplayLines(t, _labels, _o.ImagesBase, _ctl.GuestDisplaySecond()));
                    _ctl.CloseTaking();
                    _ctl.WriteAgeRecord(loc, open.OrderId, ageRecord);
                    await OpenForPaymentAsync(open.OrderId, loc, total, false);
                    return;
                }
            }
        }

        if (_o.ReadyToCreateOrder is not null)
        {
            bool ready;
            // A failure of the ready check does not block the checkout; it counts as ready. Only
            // cancellation from Life stops it here.
            try { ready = await _o.ReadyToCreateOrder(loc.Id, _o.Life); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _o.OnError?.Invoke(ex, "checkout: ready check failed"); ready = true; }
            // Another tap may have opened a payment form during the wait.
            if (!ready || IsPaying) return;
            // The ticket may have changed during the wait.
            TakingUi again = _ctl.Taking.Value;
            // If the ticket was closed, is already submitting, or moved to another location during
            // the wait, it is dropped without submitting.
            if (again is null || !again.Active || again.Submitting || again.Location?.Id != loc.Id) return;
            t = again;
            // The total and the age record are rebuilt from the fresh ticket, so the sale is
            // charged as it now stands.
            total = t.Subtotal - t.CheckDiscountAmount
                + CheckoutLogic.TicketServiceFee(t) + (CheckoutLogic.TicketAddOnTax(t)?.Amount ?? 0);
            if (t.DraftMode)
            {
                OrderSummary open = t.TargetOrder;
                if (open is not null) total += open.TotalAmount;
            }
            ageRecord = _ctl.TicketAgeRecord();
        }
        // The customer screen is frozen before submitting, since the ticket may change or clear
        // while the server writes the bill.
        Freeze(CheckoutLogic.TicketDisplayLines(t, _labels, _o.ImagesBase, _ctl.GuestDisplaySecond()));
        SubmitResult res;
        try
        {
            res = await _ctl.SubmitTicketAsync(_o.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "checkout: submit failed");
            // A thrown submit is treated like a refused one: there is no order id, and the error
            // path below runs.
            res = SubmitResult.None;
        }

        string orderId = res.OrderId;
        if (orderId is not null)
        {
            // The age record is written only once the server has given an order id.
            _ctl.WriteAgeRecord(loc, orderId, ageRecord);
            await OpenForPaymentAsync(orderId, loc, total, res.Offline);
            return;
        }

        // Not saved: the error stays on the ticket.
        string error = _ctl.Taking.Value.Error;
        if (error is { Length: > 0 }) _ports.Flash(error);
        TakingUi t2 = _ctl.Taking.Value;
        // A refused draft stays open so the teller can correct it and go on.
        if (t2?.Active == true && t2.DraftMode && t2.Lines is { Count: > 0 })
        { Freeze(null); return; }
        // A refused ticket that is not a draft with lines is dropped, and a new ticket starts at
        // the same location.
        RestartTicket(loc.Id);
    }

    /// <summary>
    /// Open the payment form for a ticket already written to the server.
    /// </summary>
    private async Task OpenForPaymentAsync(string orderId, LocationInfo loc, double total, bool offline)
    {
        if (TrainingDeniesOrder(orderId)) return;
        PayingState paying = CheckoutLogic.PayingFor(orderId, loc, total, offline, _o.Locale);
        if (!offline) _ports.OpenDetail(paying.Order);
        // The marker for an unreachable terminal belongs to the previous form. It is cleared
        // before the probe below sets it again.
        _terminalUnreachableOrder = null;
        // Every per-form section is reset for the new order. A receipt already printed for this
        // order online is picked up again as the pending fiscal-first sale.
        State.Update(s => s with
        {
            Paying = paying,
            GiftCard = new GiftCardUiState(),
            Corporate = new CorporateUiState(),
            Debt = new DebtUiState(),
            Terminal = null,
            Progress = null,
            ResultCashReceived = null,
            ResultTraining = false,
            ResultPaper = null,
            FiscalFirst = offline ? null : _ctl.FiscalFirstAwaitingOf(loc.Id, orderId),
            FiscalFirstCashReceived = null,
            FiscalFirstBusy = false,
        });
        // This is not awaited, so the form opens without waiting for the fiscal device. The result
        // reaches the form through FiscalDevice only if the same order is still open. It runs only
        // when cash rounding is configured, since the rounding rule reads FiscalDevicePresent.
        if (_o.CashRoundingOf is not null) WarmFiscalDeviceAsync(orderId, loc.Id);
        await ProbeForSheetAsync(orderId, loc.Id, offline);
    }

    /// <summary>
    /// Probes the card terminal for the payment form. No-op on the state if the
    /// form has moved on to another order.
    /// </summary>
    private async Task<TerminalInfo> ProbeForSheetAsync(string orderId, string locationId, bool offline)
    {
        TerminalInfo info;
        // A failed probe counts as no terminal. Cancellation from Life is not caught and
        // propagates.
        try { info = await _ports.ProbeTerminalAsync(locationId, _o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "checkout: terminal probe failed"); info = null; }

        // Once a terminal has been seen, a later miss means "not reachable now".
        if (info is not null) lock (_lock) _terminalSeen.Add(locationId);
        CardTerminalStatus status = OfflineCardSettlement.Status(info, TerminalKnown(locationId));
        // If the form has moved to another order, the state is left alone. The probe result is
        // still returned, so the caller can check the order itself.
        if (State.Value.Paying?.Order.OrderId != orderId) return info;
        // An offline form is marked unreachable only when a terminal is known for the location and
        // none answered now.
        _terminalUnreachableOrder = offline && status == CardTerminalStatus.Unreachable ? orderId : null;
        // The order is checked again inside the update, because the form may change between the
        // check above and this write.
        State.Update(s => s.Paying?.Order.OrderId == orderId ? s with { Terminal = info } : s);
        // This is not awaited. It fills the reader tip cache for the next charge at this location.
        if (info is not null) WarmReaderTipAsync(locationId);
        return info;
    }

    /// <summary>
    /// Checks whether a fiscal device is present and updates the payment form if that changed.
    /// </summary>
    private async Task WarmFiscalDeviceAsync(string orderId, string locationId)
    {
        bool? before = _ctl.FiscalDevicePresent(locationId);
        bool? now;
        try { now = await _ctl.WarmFiscalDeviceAsync(locationId, _o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "checkout: fiscal device probe failed"); return; }
        // Nothing is written when presence did not change. A null from the probe means unknown.
        if (now == before) return;
        if (State.Value.Paying?.Order.OrderId == orderId)
            State.Update(s => s.Paying?.Order.OrderId == orderId ? s with { FiscalDevice = now } : s);
    }

    /// <summary>A terminal was seen at the location or is configured for it.</summary>
    private bool TerminalKnown(string locationId)
    {
        // A terminal already seen answers at once. Only otherwise is the configured check
        // consulted, and any exception from it counts as not configured.
        lock (_lock) if (_terminalSeen.Contains(locationId)) return true;
        try { return _o.TerminalConfigured?.Invoke(locationId) ?? false; }
        catch (Exception ex)
        { _o.OnError?.Invoke(ex, "checkout: terminal configured check failed"); return false; }
    }

    /// <summary>
    /// Resume a pending offline sale on the payment form. Returns false when there is
    /// nothing to resume.
    /// </summary>
    public async Task<bool> ResumeOfflineSaleAsync()
    {
        if (IsPaying || _ctl.PendingOfflineSale is not { } si) return false;
        LocationInfo loc = _ports.Location(si.LocationId);
        if (loc is null) return false;
        // Totals come from the queued order.
        OfflineCardQuote q = _ctl.OfflineCardQuoteFor(si.OrderId, 0);
        if (q is null) return false;
        await OpenForPaymentAsync(si.OrderId, loc, q.Due, true);
        return true;
    }

    /// <summary>
    /// Set the order and folder to mark as handed over once the payment succeeds
    /// (<see cref="MarkHandedOverAsync"/>). The order id must match the paying form.
    /// </summary>
    public void HandOverAfterPay(string orderId, string domainFolder)
        => _handover = (orderId, domainFolder);

    /// <summary>Open shifts for the choice at the checkout.</summary>
    public Task<IReadOnlyList<CashShiftRecord>> LoadOpenShiftsAsync(string locationId)
        => _ctl.LoadOpenShiftsAsync(locationId, _o.Life);

    /// <summary>The figures of the open payment form for the chosen method.</summary>
    public PayQuote Quote(string method, double tip)
    {
        PayingState paying = State.Value.Paying;
        if (paying is null) return null;
        // An offline quote is priced from the queued order by id. An online one uses the order
        // with its cash discount.
        return paying.Offline
            ? _ctl.OfflinePayQuote(paying.Order.OrderId, method, tip, RoundingOf(paying))
            : _ctl.PayQuote(paying.Order, method, tip, paying.CashDiscountPercent,
                RoundingOf(paying));
    }

    /// <summary>The cash rounding to apply at the form's location. Null when switched off.</summary>
    public CashRoundingRule RoundingOf(PayingState p)
    {
        var read = _o.CashRoundingOf;
        if (read is null) return null;
        CashRoundingSettings s;
        try { s = read(p.Order.LocationId); }
        catch (Exception ex)
        { _o.OnError?.Invoke(ex, "checkout: cash rounding settings failed"); return null; }
        // The rule is null when there is no rounding callback, when the callback throws, or when
        // rounding is off at the location. Country and fiscal device presence may be unknown.
        return s.Enabled
            ? new CashRoundingRule(s, LocationOf(p.Order.LocationId)?.Country,
                _ctl.FiscalDevicePresent(p.Order.LocationId)) : null;
    }

    /// <summary>The cash rounding of the open form only rounds down.</summary>
    public bool CashRoundingDownOnly()
    {
        PayingState p = State.Value.Paying;
        CashRoundingRule rule = p is not null ? RoundingOf(p) : null;
        return rule is not null && PosCashRounding.DownOnly(rule.Settings,
            rule.Context(_ctl.CashRoundingHasPartials(p.Order)));
    }

    /// <summary>Terminal label for the presentation.</summary>
    public string CardTerminalLabel()
    {
        CheckoutUi c = State.Value;
        // The label is null without a terminal or an open form.
        return c is not { Terminal: { } ti, Paying: not null } ? null
            : PosText.Fill(CardChargeTexts.ViaTerminal(_o.Text), ("name", CheckoutLogic.TerminalLabel(ti)));
    }

    /// <summary>The teller's confirmation of a payment. The card method
    /// begins the charge at the terminal.</summary>
    public async Task ConfirmAsync(PayChoice choice)
    {
        // Training runs before the form check, since a training form handles its own payment.
        if (TrainingConfirm(choice)) return;
        PayingState paying = State.Value.Paying;
        if (paying is null) return;

        // The fiscal-first flow may take the choice over before any charge starts.
        if (await FiscalFirstInterceptAsync(paying, choice, false)) return;

        switch (CheckoutLogic.Route(paying, choice.Method, State.Value.Terminal is not null, _ports.CardBusy,
                CardTerminalState() == CardTerminalStatus.Unreachable))
        {
            case PayRoute.Ignore:
            case PayRoute.CardBusy:
                return;

            case PayRoute.Terminal:
                await StartCardChargeAsync(paying, choice, State.Value.Terminal);
                return;

            case PayRoute.TerminalUnavailable:
                // Probe again: a terminal that has come on since the last probe is usable now.
                TerminalInfo fresh = await ProbeForSheetAsync(paying.Order.OrderId,
                    paying.Order.LocationId, paying.Offline);
                // The order is checked again after the probe, since the form may have moved on
                // during the await.
                if (fresh is not null && State.Value.Paying?.Order.OrderId == paying.Order.OrderId)
                {
                    if (_ports.CardBusy) return;   // raced tap on Terminal button
                    await StartCardChargeAsync(paying, choice, fresh);
                    return;
                }
                // This is reached when no terminal answered, or when the form moved to another
                // order during the probe.
                _ports.Flash(CardChargeTexts.Unavailable(_o.Text));
                return;

            default:
                await ProceedAsync(paying, choice);
                return;
        }
    }

    /// <summary>The card was charged outside the terminal; the payment is recorded
    /// as a card payment with a risk entry when the terminal state calls for it.</summary>
    public async Task ConfirmManualCardAsync(PayChoice choice)
    {
        PayingState paying = State.Value.Paying;
        if (paying is null || _ports.CardBusy) return;
        if (TrainingConfirm(choice with { Method = "card" })) return;
        if (await FiscalFirstInterceptAsync(paying, choice with { Method = "card" }, manualCard: true))
            return;
        string etRisk = OfflineCardSettlement.ManualRiskDetail(CardTerminalState());
        if (etRisk is not null)
        {
            double rTip = choice.Tip;
            // Offline, the amount comes from the queued order's card quote, else from the total
            // plus the tip. Online, it is the card charge. A donation is added on top: 40.00 +
            // 5.00 + 1.00 gives 46.00.
            double rGross = paying.Offline
                ? _ctl.OfflineCardQuoteFor(paying.Order.OrderId, rTip)?.Due ?? paying.Order.TotalAmount + rTip
                : _ctl.CardChargeAmount(paying.Order, rTip, paying.CashDiscountPercent);
            double rBase = rGross + PosPayExtras.DonationOf(choice.Extras);
            // The risk entry carries the order number as its reference only when that number is
            // positive.
            string ref_ = paying.Order.OrderNumber > 0
                ? paying.Order.OrderNumber.ToString(CultureInfo.InvariantCulture) : null;
            _ctl.RecordRisk("card_payment_manual", paying.Order.LocationId, rBase,
                "paid · " + etRisk, paying.Order.OrderId, ref_, null, null, rTip, null);
        }
        // The method is forced to card whatever the choice carried.
        await ProceedAsync(paying, choice with { Method = "card" });
    }

    // ---- method input ----

    /// <summary>Mixed tender. A single-method tender goes through <see cref="ConfirmAsync"/>;
    /// otherwise the card part is charged at the terminal when there is one.</summary>
    public async Task ConfirmMixedAsync(double tip, string shiftId, string cashierSub,
        PosMixedTender tender)
    {
        PayingState paying = State.Value.Paying;
        if (paying is null) return;
        if (TrainingMixed(tip, tender)) return;

        // The fiscal-first flow covers a single method only.
        if (PosMixed.SingleMethod(tender) is null && await FiscalFirstRefusesTenderAsync(paying))
            return;

        switch (PosMixed.SingleMethod(tender))
        {
            case "cash":
                await ConfirmAsync(new PayChoice(
                    tip, "cash", shiftId, cashierSub, CashReceived: tender.Cash));
                return;
            case "card":
                await ConfirmAsync(new PayChoice(
                    tip, "card", shiftId, cashierSub));
                return;
        }
        // Offline, a true mixed tender is ignored without a flash.
        if (paying.Offline) return;     // No mixed tender offline.

        var choice = new PayChoice(tip, "other", shiftId, cashierSub);
        TerminalInfo terminal = State.Value.Terminal;
        // With a terminal, only the card part is charged here. CardApprovedAsync then records the
        // whole tender as "other".
        if (terminal is not null)
        {
            if (_ports.CardBusy) return;    // raced tap on Terminal button
            await StartCardChargeAsync(paying, choice, terminal, tender);
            return;
        }
        await ProceedAsync(paying, choice, mixed: tender);
    }

    /// <summary>
    /// Record the payment. Offline: written to the local journal. Online: sent to the
    /// server through the controller; the form closes at once and the result card shows
    /// the progress. Returns whether the payment was recorded.
    /// </summary>
    private async Task<bool> ProceedAsync(PayingState paying, PayChoice c,
        JsonObject terminal = null, DebtorRef debtor = null,
        ReceiptApproval approval = null, Action afterSuccess = null,
        PosMixedTender mixed = null)
    {
        if (paying.Offline)
        {
            PosPayExtras offExtras = c.Extras is { IsEmpty: false } ox ? ox : null;
            CashRoundingRule offRounding = RoundingOf(paying);
            PayQuote offStored = _ctl.OfflinePayQuote(paying.Order.OrderId,
                PosPayExtras.PriceMethod(c.Method, offExtras), c.Tip, offRounding);
            // Without a stored quote, the total is the order total plus the tip. Otherwise it is
            // the quoted due plus any donation, rounded to two decimals; for example, due 19.95
            // plus donation 0.05 gives 20.00.
            double offTotal = offStored is null
                ? paying.Order.TotalAmount + c.Tip
                : DualPricing.Round2(offStored.Due + PosPayExtras.DonationOf(offExtras));
            PaidPaperExtras offPaper = PaidPaperExtras.Of(paying.Order.OrderId,
                offStored?.CashRounding ?? 0, offExtras?.Donation);

            // Guard against a second payment or a close of the form while this one runs.
            Interlocked.Increment(ref _offlinePaying);
            OfflinePayOutcome r;
            try
            {
                r = await _ctl.PayOrderOfflineOutcomeAsync(
                    c.Tip, c.Method, c.ShiftId, c.CashierSub, _ports.Audit(null), terminal, _o.Life,
                    extras: offExtras, rounding: offRounding,
                    cashReceived: c.Method == "cash" ? c.CashReceived : null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _o.OnError?.Invoke(ex, "offline payment failed");
                // A thrown exception becomes a refused outcome with the generic flash. It does not
                // close the form.
                r = OfflinePayOutcome.Refused(_ctl.Texts.FlashActionFailed);
            }
            finally { Interlocked.Decrement(ref _offlinePaying); }
            // Busy means another offline payment holds the journal. Nothing has changed, the form
            // stays open, and the call reports false.
            if (r.Status == OfflinePayStatus.Busy) return false;
            // The form is closed only if it still shows this order. A form opened meanwhile for
            // another order stays open.
            if (r.ClosesSheet && State.Value.Paying?.Order.OrderId == paying.Order.OrderId)
            {
                CloseForm();
                RestartTicket(paying.Order.LocationId);
            }
            // Offline, a result card is shown only for a settled cash payment that gives change.
            // For example, 50.00 received against 46.00 gives 4.00 change and a card; an exact
            // payment shows no card.
            if (r.Status == OfflinePayStatus.Accepted && c.Method == "cash"
                && c.CashReceived is { } got
                && CashTender.Resolve(got, offTotal).Change > 0)
                State.Update(s => s with
                {
                    Progress = new PaymentProgress.Done(
                        offTotal, c.Tip, "cash", false, null, null, null),
                    ResultCurrency = paying.Currency,
                    ResultCashReceived = got, ResultOffline = true,
                    ResultPaper = offPaper,
                });
            if (r.Flash.Length is > 0) _ports.Flash(r.Flash);
            if (r.PaymentRecorded) afterSuccess?.Invoke();
            // With terminal data, the caller (CardApprovedAsync) needs to know whether the payment
            // reached the journal. Otherwise the answer is whether the form was closed.
            return terminal is null ? r.ClosesSheet : r.PaymentRecorded;
        }

        (string OrderId, string DomainFolder)? ho = _handover;
        if (ho is { } s0 && !string.Equals(s0.OrderId, paying.Order.OrderId, StringComparison.OrdinalIgnoreCase))
            ho = null;

        // A tip-after offer replaces any earlier one. It is shown only after a successful payment.
        Garvora.Pos.Money.TipAfterTarget tipTarget
            = CheckoutLogic.TipTarget(paying, c.Method, c.ShiftId,
                _ctl.PayQuote(paying.Order, c.Method, c.Tip, paying.CashDiscountPercent)?.Subtotal ?? 0,
                LocationOf(paying.Order.LocationId)?.TipPresets);
        if (tipTarget is not null) _ports.ClearTipAfter();
        PosPayExtras rExtras = c.Extras is { IsEmpty: false } ex2 ? ex2 : null;
        PosPayRequest request = new(paying.Order, c.Tip, c.Method, c.ShiftId, c.CashierSub,
            _ports.Audit(approval), paying.CashDiscountPercent, c.Method == "cash" ? c.CashReceived : null,
            terminal, debtor, mixed, rExtras, RoundingOf(paying));
        bool success = false;
        // Each payment run gets a new attempt number. OnStage drops reports whose number is no
        // longer current, so a late stage from a closed result card cannot overwrite a newer one.
        var attempt = Interlocked.Increment(ref _attempt);
        // The cash rounding shown on the paper is taken only for single-method tenders, and the
        // donation only when the tender is not mixed.
        State.Update(s => s with { Progress = new PaymentProgress.Sending(), ResultCurrency = paying.Currency,
            ResultCashReceived = c.Method == "cash" ? c.CashReceived : null,
            ResultPaper = PaidPaperExtras.Of(paying.Order.OrderId,
                mixed is null ? Quote(PosPayExtras.PriceMethod(c.Method, c.Extras), c.Tip)?.CashRounding ?? 0 : 0,
                mixed is null ? c.Extras?.Donation : null) });
        // This runs when the controller reports success. The handover mark is not awaited, and it
        // reports its own outcome through a flash.
        void OnSuccess()
        {
            success = true;
            if (ho is { } h)
            {
                _handover = null;
                MarkHandedOverAsync(h.DomainFolder, h.OrderId);
            }
            afterSuccess?.Invoke();
            if (tipTarget is not null) _ports.OfferTipAfter(tipTarget);
        }
        // A sale whose receipt was printed first is confirmed against that pending receipt.
        Garvora.Pos.Money.FiscalFirst.FiscalFirstPending ffConfirm
            = _ctl.FiscalFirstAwaitingOf(paying.Order.LocationId, paying.Order.OrderId);

        // Confirm is a local function so that _retry reruns exactly this request, with the same
        // attempt number, the same pending fiscal-first record and the same success callback. A
        // retry after CloseResult does not reach the screen, because the attempt number has moved
        // on.
        Task Confirm() =>
            ffConfirm is not null
                ? _ctl.FiscalFirstConfirmAsync(
                    ffConfirm, request, OnSuccess,
                    stage => OnStage(attempt, stage),
                    why => _ports.Flash(why),
                    _o.Life, terminal is null && c.Method == "card")
                : _ctl.PayOrderAsync(
                    request, stage => OnStage(attempt, stage), OnSuccess,
                    why => _ports.Flash(why), _o.Life);
        _retry = Confirm;
        // The request is started before the form closes, and it is awaited only after the form is
        // closed and the new ticket has begun. The teller can therefore start the next sale while
        // the server confirms, and the result card follows through Progress, which CloseForm
        // leaves in place.
        Task submit = Confirm();
        // The form closes at once; the result card follows the confirmation.
        CloseForm();
        RestartTicket(paying.Order.LocationId);
        try { await submit; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "payment failed");
            // A thrown exception goes through OnStage with this attempt's number, so it is ignored
            // if the result card was already closed.
            OnStage(attempt, new PayStage.Failed(_ctl.Texts.FlashActionFailed));
        }
        // This is true only if OnSuccess ran before the submit task completed. A failure reported
        // through a stage, or thrown, leaves it false.
        return success;
    }

    private void OnStage(int attempt, PayStage stage)
    {
        // CloseResult and each new ProceedAsync increment _attempt. Any report carrying an older
        // number belongs to a result card that is already gone.
        if (Volatile.Read(ref _attempt) != attempt) return;   // What came after closing.
        // The change is read before the update so that only the step from no change to some change
        // pushes the customer display. Later stages with the same change do not push it again.
        double change = State.Value.ResultChange;
        // Once Progress is null, only a Sending stage may start a new card. Any other late stage
        // leaves the closed card closed.
        State.Update(s => s.Progress is not null || stage is PayStage.Sending
            ? s with { Progress = PaymentProgress.Reduce(s.Progress, stage) } : s);
        // Show the change on the customer screen once it becomes known.
        if (_started && change <= 0 && State.Value.ResultChange > 0) PushDisplay();
    }

    /// <summary>Retry a <see cref="PaymentProgress.Failed"/> payment with the same request.</summary>
    public async Task RetryAsync()
    {
        if (State.Value.Progress is not PaymentProgress.Failed || _retry is not { } retry) return;
        State.Update(s => s with { Progress = new PaymentProgress.Sending() });
        try { await retry(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "payment retry failed");
            State.Update(s => s with { Progress = new PaymentProgress.Failed(_ctl.Texts.FlashActionFailed) });
        }
    }

    /// <summary>
    /// Close the result card. Later stage reports of the closed attempt are ignored.
    /// </summary>
    public void CloseResult()
    {
        // Bumping the attempt number first means a confirmation still in flight cannot reopen the
        // card. Clearing _retry stops RetryAsync from resubmitting a closed payment.
        Interlocked.Increment(ref _attempt);
        _retry = null;
        State.Update(s => s with
        {
            Progress = null,
            ResultCashReceived = null,
            ResultOffline = false,
            ResultTraining = false,
            ResultPaper = null,
        });
    }

    /// <summary>
    /// Close the payment form.
    /// </summary>
    private void CloseForm()
    {
        // Progress and the Result fields are left untouched, so the result card stays on screen
        // after the form closes.
        State.Update(s => s with
        {
            Paying = null,
            GiftCard = new GiftCardUiState(),
            Corporate = new CorporateUiState(),
            Debt = new DebtUiState(),
            Terminal = null,
            FiscalFirst = null,
            FiscalFirstCashReceived = null,
            FiscalFirstBusy = false,
        });
        _ports.CloseDetail();
    }

    /// <summary>
    /// Dismiss the payment form and start a new ticket. Returns whether the dismissal
    /// succeeded; a busy form or a failed journal write keeps it open.
    /// </summary>
    public bool Dismiss()
    {
        var s = State.Value;
        if (s.Paying is null) return true;
        // A training form closes before the busy checks, since no tender runs on it.
        if (TrainingDismiss()) return true;
        // Mid-pay the form stays.
        if (_ports.CardBusy || s.GiftCard.Busy || s.Corporate.Busy || s.Debt.Busy) return false;
        if (s.Paying.Offline)
        {
            // An offline sale mid-flight may still be journalling.
            if (Volatile.Read(ref _offlinePaying) > 0) return false;
            // A pending offline sale is written to the journal before its form may close. A failed
            // write keeps the form open.
            if (_ctl.PendingOfflineSale?.OrderId == s.Paying.Order.OrderId
                && !_ctl.EnsureOfflineSaleSaved())
            { _ports.Flash(_ctl.Texts.SyncJournalWriteFailed); return false; }
        }
        // Clearing the context means a late terminal approval for this order is flashed as reused
        // instead of being recorded.
        _cardCtx = null;
        CloseForm();
        RestartTicket(s.Paying.Order.LocationId);
        return true;
    }

    /// <summary>
    /// Unfreeze the display and start a new ticket.
    /// </summary>
    private void RestartTicket(string locationId)
    {
        Freeze(null);
        _ctl.StartNewOrder(locationId: locationId);
    }

    /// <summary>Start a card charge at the terminal after the pre-check.</summary>
    private async Task StartCardChargeAsync(PayingState paying, PayChoice c, TerminalInfo info,
        PosMixedTender mixed = null)
    {
        string refusal;
        try
        {
            refusal = paying.Offline
                ? await _ctl.OfflineCardPrecheckAsync(paying.Order.OrderId, _o.Life)
                : await _ctl.CardPrecheckAsync(paying.Order, _o.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "card precheck failed");
            refusal = _ctl.Texts.FlashActionFailed;
        }
        // A refused or failed precheck flashes the reason and unlocks the form's inputs. The form
        // stays open.
        if (refusal is not null) { _ports.Flash(refusal); ResetSheet(); return; }
        OfflineCardQuote offCard = paying.Offline
            ? _ctl.OfflineCardQuoteFor(paying.Order.OrderId, c.Tip) : null;
        // Offline, the charge amount comes only from the queued order's quote, so without that
        // quote there is nothing to charge.
        if (paying.Offline && offCard is null)
        {
            _ports.Flash(_ctl.Texts.FlashActionFailed);
            ResetSheet();
            return;
        }

        // The gross amount is in minor units. A mixed tender charges only its card part. Otherwise
        // it is the amount due plus any donation; as gross / 100.0 below assumes, 12.34 plus 0.66
        // gives 1300.
        long gross = mixed is not null
            ? PosCardCharge.ToMinor(mixed.Card)
            : PosCardCharge.ToMinor(
                (offCard?.Due ?? _ctl.CardChargeAmount(paying.Order, c.Tip, paying.CashDiscountPercent))
                + PosPayExtras.DonationOf(c.Extras));
        // A zero or negative amount owed is recorded as a card payment without a charge. A mixed
        // tender is charged even when its card part is zero.
        if (gross <= 0 && mixed is null)
        {
            // Nothing owed: no charge, the payment is recorded directly.
            await ProceedAsync(paying, c with { Method = "card" });
            return;
        }
        // Mixed sales and fiscal-first sales get no tip prompt on the reader.
        PayQuote quote = _ctl.PayQuote(paying.Order, "card", c.Tip, paying.CashDiscountPercent);
        // Mixed tenders and sales with a printed receipt get no tip prompt on the reader. The tip
        // base is the online quote's subtotal, else the offline quote's, else 0.
        ReaderTipRequest reader = mixed is not null || State.Value.FiscalFirst is not null
            ? ReaderTipRequest.Off
            : ReaderTipRequest.For(await ReaderTipSettingsAsync(paying.Order.LocationId),
                CheckoutLogic.ReaderPresets(LocationOf(paying.Order.LocationId)?.TipPresets),
                quote?.Subtotal ?? offCard?.Subtotal ?? 0, gross / 100.0,
                quote?.Tip ?? c.Tip);
        // The context is set before the terminal starts, so an approval that arrives at once finds
        // it. If the terminal refuses to start, the context is cleared and the form is unlocked.
        _cardCtx = new CardPayCtx(paying, c.Tip, c.ShiftId, c.CashierSub, mixed, c.Extras);
        if (!_ports.StartCardCharge(CheckoutLogic.CardRequest(paying, gross, info, reader)))
        {
            _cardCtx = null;
            ResetSheet();
        }
    }

    /// <summary>
    /// A card payment approved by the terminal: the payment is recorded. Returns whether
    /// it was recorded.
    /// </summary>
    public async Task<bool> CardApprovedAsync(CardChargeRequest req, string opId,
        CardTerminalPayment payment, ReaderTip readerTip)
    {
        CardPayCtx ctx = _cardCtx;
        // An approval counts only for the order of the running charge, compared ignoring case. On
        // a mismatch, the context of the running charge is kept.
        ctx = ctx is not null && string.Equals(ctx.Paying.Order.OrderId, req.OrderId,
            StringComparison.OrdinalIgnoreCase) ? ctx : null;
        if (ctx is null)
        {
            // No context for this order: the approval is not recorded here.
            _ports.Flash(CardChargeTexts.Reused(_o.Text));
            return false;
        }
        // The context is cleared before recording, so a second approval for the same charge finds
        // nothing and is not recorded twice.
        _cardCtx = null;
        // The reader's tip is combined with the tip chosen on the form before recording.
        double tip = CheckoutLogic.TipWithReader(ctx.Tip, readerTip, ctx.Paying.Currency);
        PayChoice choice = new(tip, ctx.Mixed is not null ? "other" : "card", ctx.ShiftId,
            ctx.CashierSub, Extras: ctx.Extras);
        string name = req.OrderNumber;
        return await ProceedAsync(ctx.Paying, choice, payment.ToJson(), mixed: ctx.Mixed, afterSuccess: () =>
        {
            // A tip entered on the reader that could not be read is logged as a risk.
            if (!readerTip.Unknown) return;
            _ctl.RecordRisk("reader_tip_unrecorded", req.LocationId, 0,
                "unknown · opId=" + opId,
                req.OrderId, name, null, null, 0, null);
            _ports.Flash(CardChargeTexts.ReaderTipUnrecorded(_o.Text));
        });
    }

    /// <summary>The charge was cancelled before an outcome. The payment form stays
    /// and the choices are unlocked again.</summary>
    public void CardCancelled()
    {
        _cardCtx = null;
        ResetSheet();
    }

    /// <summary>Reset the payment form's inputs.</summary>
    private void ResetSheet()
        => State.Update(s => s with { SheetKey = s.SheetKey + 1 });

    /// <summary>
    /// Reader tip settings for a location: cached, else fetched with a timeout, else
    /// peeked from the local copy without caching.
    /// </summary>
    private async Task<ReaderTipSettings> ReaderTipSettingsAsync(string locationId)
    {
        lock (_lock)
            if (_readerTip.TryGetValue(locationId, out var cached)) return cached;
        var vs = _o.ViewSettings;
        // Without view settings, the reader defaults to Auto with tipping off.
        if (vs is null) return new ReaderTipSettings(TerminalTippingMode.Auto, false);
        PosViewSettings set = null;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_o.Life);
            cts.CancelAfter(_o.ReaderTipFetchTimeout);
            set = await vs.FetchAsync(locationId, cts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !_o.Life.IsCancellationRequested)
        { set = null; }            // includes the fetch's own timeout
        // The local copy is returned but not cached, so a later successful fetch can still fill
        // the cache.
        if (set is null)
        {
            try { set = await vs.PeekAsync(locationId, _o.Life); }
            catch (Exception ex) when (ex is not OperationCanceledException) { set = null; }
            return set is null ? new ReaderTipSettings(TerminalTippingMode.Auto, false)
                : CheckoutLogic.ToCard(set.ReaderTip);
        }
        var read = CheckoutLogic.ToCard(set.ReaderTip);
        // Only fetched settings are cached.
        lock (_lock) _readerTip[locationId] = read;
        return read;
    }

    /// <summary>A warm-up only helps the next payment; failures are only logged.</summary>
    private async Task WarmReaderTipAsync(string locationId)
    {
        var vs = _o.ViewSettings;
        if (vs is null) return;
        try
        {
            // The local copy first, then the fetched settings replace it.
            PosViewSettings memory = await vs.PeekAsync(locationId, _o.Life);
            if (memory is not null)
                lock (_lock) _readerTip.TryAdd(locationId, CheckoutLogic.ToCard(memory.ReaderTip));
            PosViewSettings remote = await vs.FetchAsync(locationId, _o.Life);
            if (remote is not null)
                lock (_lock) _readerTip[locationId]
                    = CheckoutLogic.ToCard(remote.ReaderTip);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "reader tip settings"); }
    }

    // ---- gift card ----

    /// <summary>
    /// Look up a gift card for the open order and suggest the amount to apply. Online only.
    /// </summary>
    public async Task GiftCardLookupAsync(string code, double tip)
    {
        if (TrainingDeniesTender()) return;
        PayingState paying = State.Value.Paying;
        if (paying is null || paying.Offline) return;               // gift card is online only
        if (string.IsNullOrWhiteSpace(code) || State.Value.GiftCard.Busy) return;
        SetGift(g => g with { Busy = true, Error = null });
        try
        {
            GiftCardPreview card = await _ctl.GiftCardLookupAsync(
                paying.Order, code.Trim(), _o.Life);
            // The suggestion is capped by the card amount still due, or by 0 when the order has no
            // quote yet.
            long due = CheckoutLogic.DueMinor(_ctl.PayQuote(paying.Order, "card", tip,
                paying.CashDiscountPercent)) ?? 0;
            long cap = GiftCards.CapMinor(due, card.BalanceMinor);
            SetGift(g => g with
            {
                Busy = false, Preview = card,
                Suggested = BillMoney.FromMinor(cap, paying.Currency),
                Error = null,
            });
        }
        catch (GiftCardException gex)
        {
            SetGift(g => g with { Busy = false, Preview = null,
                Error = MoneyTexts.GiftCardError(_o.Text, gex.Reason) });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "gift card lookup failed");
            SetGift(g => g with { Busy = false, Preview = null,
                Error = MoneyTexts.GiftCardError(_o.Text, GiftCardReject.Generic) });
        }
    }

    /// <summary>Redeem the looked-up gift card on the open order. Online only.</summary>
    public async Task GiftCardApplyAsync(double amount, double tip)
    {
        if (TrainingDeniesTender()) return;
        PayingState paying = State.Value.Paying;
        if (paying is null || paying.Offline) return;
        // Nothing is applied without a looked-up card, or while another gift card call runs.
        if (State.Value.GiftCard is not { Preview: { } card, Busy: false }) return;
        if (await FiscalFirstRefusesTenderAsync(paying)) return;

        // The amount still due, the same figure the card method would charge.
        long? dueMinor = CheckoutLogic.DueMinor(_ctl.PayQuote(paying.Order, "card", tip, paying.CashDiscountPercent));
        // A null quote means the order is not loaded yet; the detail view is opened to load it.
        if (dueMinor is not { } due)
        {
            SetGift(g => g with { Error = MoneyTexts.OrderLoading(_o.Text) });
            _ports.OpenDetail(paying.Order);
            return;
        }
        long want = CheckoutLogic.GiftCardWantMinor(amount, paying.Currency, due, card.BalanceMinor);
        if (want <= 0)
        {
            SetGift(g => g with { Error = MoneyTexts.GiftCardNothingDue(_o.Text) });
            return;
        }

        string stop = await _ctl.CardPrecheckAsync(paying.Order, _o.Life);
        if (stop is not null) { SetGift(g => g with { Error = stop }); return; }

        SetGift(g => g with { Busy = true, Error = null });
        try
        {
            GiftCardRedeemed r = await _ctl.GiftCardRedeemAsync(paying.Order, card, want, _o.Life);
            // A redeem that applied nothing is shown as no balance.
            if (r.AppliedMinor <= 0)
            {
                SetGift(g => g with { Busy = false,
                    Error = MoneyTexts.GiftCardError(_o.Text, GiftCardReject.NoBalance) });
                return;
            }
            // After a redeem, the earlier applied cards are kept, while the preview and suggestion
            // are dropped for the next card.
            SetGift(g => new GiftCardUiState
            {
                Applied = CheckoutLogic.WithApplied(g.Applied, r, card),
            });
            _ports.Flash(MoneyTexts.GiftCardApplied(_o.Text, r.AppliedMinor, r.BalanceMinor,
                paying.Currency));
        }
        catch (GiftCardException gex)
        {
            SetGift(g => g with { Busy = false, Error = MoneyTexts.GiftCardError(_o.Text, gex.Reason) });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "gift card redeem failed");
            SetGift(g => g with { Busy = false,
                Error = MoneyTexts.GiftCardError(_o.Text, GiftCardReject.Generic) });
        }
    }

    private void SetGift(Func<GiftCardUiState, GiftCardUiState> change)
        => State.Update(s => s with { GiftCard = change(s.GiftCard) });

    // ---- corporate account ----

    /// <summary>Corporate account applied to the open order: from this form, else from the order.</summary>
    public AppliedCorporate CorporateApplied()
        => State.Value.Corporate.Applied
            ?? (State.Value.Paying is { } p && _ctl.CorporateOf(p.Order) is { } c
                ? new AppliedCorporate(c.EmployeeName ?? "", c.ClientName, c.ActiveMinor, c.Postpaid)
                : null);

    /// <summary>A corporate account can be used on the open form. Online only.</summary>
    public bool CorporateAvailable()
    {
        PayingState paying = State.Value.Paying;
        // While the card quote is still null (the order is not loaded), the account is offered.
        // After that, it depends on whether the order can take one.
        return paying is not null && !paying.Offline
            && (_ctl.PayQuote(paying.Order, "card", 0,
                paying.CashDiscountPercent) is null
                || _ctl.CorporateApplicable(paying.Order));
    }

    /// <summary>
    /// Look up a corporate account for the open order and suggest the amount to apply. Online only.
    /// </summary>
    public async Task CorporateLookupAsync(string code, double tip)
    {
        if (TrainingDeniesTender()) return;
        PayingState paying = State.Value.Paying;
        if (paying is null || paying.Offline) return;
        if (string.IsNullOrWhiteSpace(code) || State.Value.Corporate.Busy) return;
        SetCorporate(c => c with { Busy = true, Error = null });
        try
        {
            CorporatePreview acc = await _ctl.CorporateLookupAsync(
                paying.Order, code.Trim(), _o.Life);
            long due = CheckoutLogic.DueMinor(_ctl.PayQuote(paying.Order, "card", tip,
                paying.CashDiscountPercent)) ?? 0;
            long cap = CorporateAccounts.SuggestedMinor(due, acc);
            SetCorporate(c => c with
            {
                Busy = false, Preview = acc,
                Suggested = BillMoney.FromMinor(cap, paying.Currency),
                Error = null,
            });
        }
        catch (CorporateException cex)
        {
            SetCorporate(c => c with { Busy = false, Preview = null,
                Error = MoneyTexts.CorporateError(_o.Text, cex.Reason) });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "corporate lookup failed");
            SetCorporate(c => c with { Busy = false, Preview = null,
                Error = MoneyTexts.CorporateError(_o.Text, CorporateReject.Generic) });
        }
    }

    /// <summary>Redeem the looked-up corporate account on the open order. Online only.</summary>
    public async Task CorporateApplyAsync(double amount, double tip)
    {
        if (TrainingDeniesTender()) return;
        PayingState paying = State.Value.Paying;
        if (paying is null || paying.Offline) return;
        if (State.Value.Corporate is not { Preview: { } acc, Busy: false }) return;
        if (await FiscalFirstRefusesTenderAsync(paying)) return;
        long? dueMinor = CheckoutLogic.DueMinor(_ctl.PayQuote(paying.Order, "card", tip, paying.CashDiscountPercent));
        if (dueMinor is not { } due)
        {
            SetCorporate(c => c with { Error = MoneyTexts.OrderLoading(_o.Text) });
            _ports.OpenDetail(paying.Order);
            return;
        }
        // Only one corporate account per order.
        if (!_ctl.CorporateApplicable(paying.Order))
        {
            SetCorporate(c => c with { Error = MoneyTexts.CorporateAlreadyApplied(_o.Text) });
            return;
        }
        // The amount applied is the smaller of the entered amount in minor units and the account's
        // cap for what is due. For example, 30.00 entered against a cap of 2500 applies 2500.
        long want = Math.Min(
            BillMoney.ToMinor(amount, paying.Currency),
            CorporateAccounts.CapMinor(due, acc.SpendableMinor));
        if (want <= 0)
        {
            SetCorporate(c => c with { Error = MoneyTexts.CorporateNothingDue(_o.Text) });
            return;
        }
        string stop = await _ctl.CardPrecheckAsync(paying.Order, _o.Life);
        if (stop is not null) { SetCorporate(c => c with { Error = stop }); return; }
        SetCorporate(c => c with { Busy = true, Error = null });
        try
        {
            OrderCorporate corp = await _ctl.CorporateRedeemAsync(
                paying.Order, acc, want, _o.Life);
            // After a redeem, only Applied is kept; the preview, suggestion and error are cleared.
            SetCorporate(_ =>
                new CorporateUiState
                {
                    Applied = new AppliedCorporate(
                        corp.EmployeeName ?? "", corp.ClientName, corp.ActiveMinor,
                        corp.Postpaid),
                });
            _ports.Flash(MoneyTexts.CorporateApplied(
                _o.Text, corp.ActiveMinor, paying.Currency));
        }
        catch (CorporateException cex)
        {
            SetCorporate(c => c with { Busy = false,
                Error = MoneyTexts.CorporateError(_o.Text, cex.Reason) });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "corporate redeem failed");
            SetCorporate(c => c with { Busy = false,
                Error = MoneyTexts.CorporateError(_o.Text, CorporateReject.Generic) });
        }
    }

    private void SetCorporate(Func<CorporateUiState, CorporateUiState> change)
        => State.Update(s => s with { Corporate = change(s.Corporate) });

    // ---- customer debt ----

    /// <summary>
    /// Open the debt section: loads the guest directory, the debt limit and the ledger
    /// where they are not yet known. Online only.
    /// </summary>
    public async Task DebtOpenAsync()
    {
        if (TrainingDeniesTender()) return;
        PayingState paying = State.Value.Paying;
        if (paying is null || paying.Offline) return;
        // Loading shows only while the ledger is unknown. The limit and the approval right are
        // copied from the form and the ports.
        SetDebt(d => d with { Loading = d.Records is null, LimitMinor = paying.DebtLimitMinor,
            CanApprove = _ports.CanApprove, Error = null, Confirm = null });
        var jobs = new List<Task>();
        // Only what is still missing is loaded, and the loads run in parallel.
        if (State.Value.Debt.Directory.Count == 0) jobs.Add(LoadDirectoryAsync());
        if (paying.DebtLimitMinor is null) jobs.Add(LoadLimitAsync(paying));
        if (State.Value.Debt.Records is null) jobs.Add(LoadLedgerAsync(paying));
        await Task.WhenAll(jobs);
    }

    private async Task LoadDirectoryAsync()
    {
        IReadOnlyList<DirectoryGuest> dir;
        try { dir = await _ctl.LoadGuestDirectoryAsync(_o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException) { dir = []; }
        // An empty or failed directory read leaves the directory empty, so the next open tries
        // again.
        if (dir.Count > 0) SetDebt(d => d with { Directory = dir });
    }

    private async Task LoadLimitAsync(PayingState paying)
    {
        long? limit;
        try { limit = await _ports.DebtLimitMinorAsync(paying.Order.LocationId, _o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "debt limit read failed"); limit = null; }
        if (limit is null) return;
        // Only for the same order that was open when the read started.
        State.Update(s => s.Paying is { } p && p.Order.OrderId == paying.Order.OrderId
            ? s with { Paying = p with { DebtLimitMinor = limit }, Debt = s.Debt with { LimitMinor = limit } }
            : s);
    }

    private async Task LoadLedgerAsync(PayingState paying)
    {
        IReadOnlyList<DebtRecord> records;
        try { records = await _ctl.LoadDebtLedgerAsync(paying.Order.LocationId, _o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "debt ledger load failed"); records = []; }
        // A failed load is stored as an empty ledger, so a later open does not load it again.
        SetDebt(d => d with { Loading = false, Records = records });
    }

    /// <summary>Dismiss the debt limit confirmation.</summary>
    public void DebtConfirmDismiss() => SetDebt(d => d with { Confirm = null, Busy = false });

    /// <summary>
    /// Put the order on the guest's debt. Over the limit the teller confirms
    /// (<paramref name="confirmed"/>) or an approval is requested. The debt is recorded in the
    /// ledger first, then the payment is recorded with the debtor.
    /// </summary>
    public async Task PayDebtAsync(double tip, string shiftId, string cashierSub,
        DebtGuest guest, bool confirmed)
    {
        if (TrainingDeniesTender()) return;
        PayingState paying = State.Value.Paying;
        if (paying is null || paying.Offline || State.Value.Debt.Busy) return;
        if (await FiscalFirstRefusesTenderAsync(paying)) return;
        void Fail(string msg) => SetDebt(d => d with { Busy = false, Error = msg });
        // Busy is set before the first await, so the Busy check above blocks a second tap.
        SetDebt(d => d with { Busy = true, Error = null, Confirm = null });
        PayQuote due = _ctl.PayQuote(paying.Order, "debt", tip, paying.CashDiscountPercent);
        if (due is null)
        {
            _ports.OpenDetail(paying.Order);
            Fail(MoneyTexts.OrderLoading(_o.Text));
            return;
        }
        // The debt amount is the due rounded to two decimals; a due of 0 or less is refused.
        double amount = DualPricing.Round2(due.Due);
        if (amount <= 0) { Fail(MoneyTexts.DebtNothingDue(_o.Text)); return; }
        string msg;
        try { msg = await _ctl.CardPrecheckAsync(paying.Order, _o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "debt precheck failed"); msg = _ctl.Texts.FlashActionFailed; }
        if (msg is not null) { Fail(msg); return; }

        // An unknown limit is read before the gate. It lands on the form only if this order is
        // still open.
        if (State.Value.Paying is { DebtLimitMinor: null }) await LoadLimitAsync(paying);
        IReadOnlyList<DebtRecord> book = State.Value.Debt.Records;
        // A ledger not loaded yet is read now. A failed read counts as empty, so the balance is 0.
        if (book is null)
        {
            try { book = await _ctl.LoadDebtLedgerAsync(paying.Order.LocationId, _o.Life); }
            catch (Exception ex) when (ex is not OperationCanceledException) { book = []; }
        }
        SetDebt(d => d with { Records = book });
        double balance = Debts.BalanceOf(book, guest.Phone);
        // The limit read just above takes precedence over the one captured when the call began.
        long? limitMinor = State.Value.Paying?.DebtLimitMinor ?? paying.DebtLimitMinor;
        DebtLimitGate gate = Debts.Gate(Debts.LimitExceeded(balance, amount, limitMinor), _ports.CanApprove);
        string factText = MoneyTexts.DebtLimitDetail(balance, amount, limitMinor, paying.Currency);
        ReceiptApproval approval = null;
        if (gate == DebtLimitGate.Confirm)
        {
            // Over the limit and not yet confirmed, the call stops and shows the confirmation. The
            // teller calls again with confirmed set.
            if (!confirmed)
            {
                SetDebt(d => d with { Busy = false, Confirm = MoneyTexts.DebtLimitExceeded(_o.Text,
                    DebtLimitGate.Confirm, balance, amount, limitMinor, paying.Currency) });
                return;
            }
            // The teller's own confirmation is recorded as the approval, stamped with the current
            // UTC time.
            approval = CheckoutLogic.SelfApproval(_ports.Actor, factText,
                _o.Time.GetUtcNow());
        }
        else if (gate == DebtLimitGate.Pin)
        {
            try { approval = await _ports.RequestApprovalAsync(ApprovalKind.DebtLimit, factText); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _o.OnError?.Invoke(ex, "debt approval failed"); Fail(_ctl.Texts.FlashActionFailed); return; }
            // A null approval means the request was declined or dismissed. The busy flag is
            // cleared with no error.
            if (approval is null) { SetDebt(d => d with { Busy = false }); return; }
        }

        // This is decided against the ledger as it stood before this charge.
        bool known = CheckoutLogic.IsKnownGuest(guest, book, State.Value.Debt.Directory);
        try
        {
            // The ledger entry is written before the payment is recorded. The directory gains the
            // guest only after the write succeeds.
            IReadOnlyList<DebtRecord> saved = await _ctl.RecordDebtChargeAsync(
                paying.Order, guest, amount, book, _o.Life);
            SetDebt(d => d with { Records = saved });
            if (!known) _ctl.AddGuestToDirectory(guest.Phone, guest.Name);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "debt record failed");
            Fail(MoneyTexts.DebtError(_o.Text));
            return;
        }

        _ports.Flash(MoneyTexts.DebtApplied(_o.Text, amount, paying.Currency));
        // The debtor is recorded with the normalized phone.
        await ProceedAsync(paying, new PayChoice(tip, "debt", shiftId, cashierSub),
            debtor: new DebtorRef(Debts.NormalizePhone(guest.Phone), guest.Name), approval: approval);
    }

    private void SetDebt(Func<DebtUiState, DebtUiState> change)
        => State.Update(s => s with { Debt = change(s.Debt) });

    /// <summary>Mark the order as handed over in its folder, flash the outcome and
    /// refresh the order list.</summary>
    public async Task MarkHandedOverAsync(string domainFolder, string orderId)
    {
        bool ok;
        try
        {
            // The handover is stamped in UTC with the round-trip "O" format.
            ok = (await _ctl.AppendPosLogAsync(domainFolder, orderId,
                new JsonObject { ["action"] = "pickup_handover" },
                new JsonObject
                {
                    ["handedOver"] = true,
                    ["handedOverAt"] = _o.Time.GetUtcNow().ToString("O", CultureInfo.InvariantCulture),
                },
                _o.Life)).Success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "handover failed"); ok = false; }
        _ports.Flash(ok ? _o.Text["PosHandedOverToast", "Order handed over"] : MoneyTexts.SaveError(_o.Text));
        // The order list is refreshed even when the handover failed.
        try { await _ports.RefreshOrdersAsync(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "orders refresh"); }
    }

    /// <summary>
    /// Location of the ticket when it matches, else from the ports.
    /// </summary>
    private LocationInfo LocationOf(string locationId)
    {
        // The ticket's own location is used when it matches, which avoids a lookup through the
        // ports.
        LocationInfo t = _ctl.Taking.Value.Location;
        return t?.Id == locationId ? t : _ports.Location(locationId);
    }

    private PosFiscalFirstTexts FiscalFirstT => PosFiscalFirstTexts.ForLocale(_o.Locale);

    /// <summary>
    /// The switch for printing the receipt before the payment. Off without a setting.
    /// </summary>
    private async Task<bool> FiscalFirstOnAsync(PayingState p)
    {
        var f = _o.FiscalFirstOf;
        if (f is null) return false;
        try { return await f(p.Order.LocationId, _o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "fiscal-first: settings"); return false; }
    }

    /// <summary>
    /// Print the receipt before the payment and hold the sale as pending. True if the
    /// flow has taken the choice, so the payment goes no further; false keeps the old flow.
    /// With <paramref name="manualCard"/> the terminal is not started.
    /// </summary>
    private async Task<bool> FiscalFirstInterceptAsync(PayingState paying, PayChoice c, bool manualCard)
    {
        // A receipt already printed for this order absorbs any further choice with a flash, so
        // nothing is charged twice.
        FiscalFirstPending existing = State.Value.FiscalFirst;
        if (existing is not null && existing.OrderId == paying.Order.OrderId)
        {
            _ports.Flash(FiscalFirstT.LinePaid);
            return true;
        }
        if (!await FiscalFirstOnAsync(paying)) return false;
        PosFiscalFirstTexts t = FiscalFirstT;
        // With receipt-first switched on, offline sales are refused outright.
        if (paying.Offline) { _ports.Flash(t.NoKkt); ResetSheet(); return true; }
        bool stepFree = c.Method is "cash" or "card";
        // A receipt printed before payment covers only cash or card, with no extras, gift card or
        // corporate account.
        if (!stepFree || c.Extras is { IsEmpty: false } || State.Value.GiftCard.Applied.Count > 0
            || CorporateApplied() is not null)
        {
            // The receipt before the payment covers one method and no additions.
            _ports.Flash(t.Mixed);
            ResetSheet();
            return true;
        }
        TerminalInfo terminal = null;
        // The terminal route is settled before printing, so no receipt is printed for a card sale
        // that has no terminal. A manual card payment skips this step.
        if (c.Method == "card" && !manualCard)
        {
            switch (CheckoutLogic.Route(paying, "card", State.Value.Terminal is not null,
                _ports.CardBusy, CardTerminalState() == CardTerminalStatus.Unreachable))
            {
                case PayRoute.Ignore:
                case PayRoute.CardBusy:
                    return true;
                case PayRoute.Terminal: terminal = State.Value.Terminal; break;
                case PayRoute.TerminalUnavailable:
                    terminal = await ProbeForSheetAsync(paying.Order.OrderId,
                        paying.Order.LocationId, paying.Offline);
                    if (terminal is null || State.Value.Paying?.Order.OrderId != paying.Order.OrderId)
                    { _ports.Flash(CardChargeTexts.Unavailable(_o.Text)); ResetSheet(); return true; }
                    break;
            }
        }
        State.Update(s => s with { FiscalFirstBusy = true });
        OrderSummary order = paying.Order;
        double tip = c.Tip;
        string method = c.Method;
        string shift = c.ShiftId;
        string cashier = c.CashierSub;
        // The request carries no terminal data, debtor, mixed tender or extras, matching the
        // single-method rule above.
        PosPayRequest request = new(order, tip, method, shift, cashier, _ports.Audit(null),
            paying.CashDiscountPercent, method == "cash" ? c.CashReceived : null, null, null, null,
            null, RoundingOf(paying));
        FiscalFirstStartResult started;
        try { started = await _ctl.FiscalFirstStartAsync(request, _o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "fiscal-first: punch failed");
            // A thrown exception while printing counts as a failed print with no pending sale.
            started = new FiscalFirstStartResult(null, t.PunchFailed);
        }
        FiscalFirstPending pending = started.Pending;
        if (pending is null)
        {
            State.Update(s => s with { FiscalFirstBusy = false });
            _ports.Flash(started.Refusal ?? t.PunchFailed);
            ResetSheet();
            return true;
        }
        // The pending sale is stored only if the form still shows its order. The busy flag is
        // cleared in every case.
        State.Update(s => s.Paying?.Order.OrderId == pending.OrderId
            ? s with { FiscalFirst = pending,
                FiscalFirstCashReceived = c.Method == "cash" ? c.CashReceived : null,
                FiscalFirstBusy = false }
            : s with { FiscalFirstBusy = false });
        // A fiscal number, when present, is appended to the text, for example " #57".
        _ports.Flash(t.Printed + (pending.FiscalNo is { Length: > 0 } n ? " #" + n : ""));
        if (terminal is not null)
        {
            PayingState again = State.Value.Paying;
            if (again is not null && again.Order.OrderId == pending.OrderId)
                await StartCardChargeAsync(again, c with { Tip = pending.Tip }, terminal);
        }
        return true;
    }

    /// <summary>
    /// Refuses tenders the receipt-before-payment flow does not cover. True when refused.
    /// </summary>
    private async Task<bool> FiscalFirstRefusesTenderAsync(PayingState paying)
    {
        // Any pending printed sale refuses these tenders, whatever its order.
        if (State.Value.FiscalFirst is not null)
        {
            _ports.Flash(FiscalFirstT.LinePaid);
            return true;
        }
        if (!await FiscalFirstOnAsync(paying)) return false;
        _ports.Flash(FiscalFirstT.Mixed);
        return true;
    }

    /// <summary>
    /// The teller confirms the payment of a sale whose receipt was already printed.
    /// </summary>
    public async Task FiscalFirstReceivedAsync(string shiftId, string cashierSub)
    {
        CheckoutUi s = State.Value;
        if (s is not { Paying: { } p, FiscalFirst: { } ff } || s.FiscalFirstBusy || _ports.CardBusy) return;
        // The tip and method come from the printed receipt. The cash received is the amount stored
        // when it was printed.
        await ProceedAsync(p, new PayChoice(ff.Tip, ff.Method, shiftId, cashierSub,
            CashReceived: ff.Method == "cash" ? s.FiscalFirstCashReceived : null));
    }

    /// <summary>
    /// Retry the card charge of a sale whose receipt was already printed.
    /// </summary>
    public async Task FiscalFirstRetryTerminalAsync(string shiftId, string cashierSub)
    {
        CheckoutUi s = State.Value;
        if (s is not { Paying: { } p, FiscalFirst: { Method: "card" } ff }
            || s.FiscalFirstBusy || _ports.CardBusy) return;
        // Without a terminal on the form, it is probed once more before giving up.
        TerminalInfo terminal = State.Value.Terminal
            ?? await ProbeForSheetAsync(p.Order.OrderId, p.Order.LocationId, p.Offline);
        if (terminal is null)
        { _ports.Flash(CardChargeTexts.Unavailable(_o.Text)); return; }
        await StartCardChargeAsync(p,
            new PayChoice(ff.Tip, "card", shiftId, cashierSub), terminal);
    }

    /// <summary>
    /// Changing the method of a printed sale is possible.
    /// </summary>
    public bool FiscalFirstOtherAvailable()
        => _o.FiscalFirstCorrection is not null && State.Value.FiscalFirst is not null;

    /// <summary>
    /// The method to change to: the controller's choice, else cash for card and card otherwise.
    /// </summary>
    public static string FiscalFirstOtherTo(Garvora.Pos.Money.FiscalFirst.FiscalFirstPending ff)
    {
        string half = PosOrderController.FiscalFirstOtherHalf(ff);
        if (half is not null) return half;
        // The fallback swaps card for cash and every other method for card.
        return ff.Method == "card" ? "cash" : "card";
    }

    /// <summary>
    /// Change the method of a printed sale: a correction document on the fiscal device,
    /// then a new pending sale by the other method.
    /// </summary>
    public async Task FiscalFirstOtherMethodAsync()
    {
        CheckoutUi s = State.Value;
        if (s is not { FiscalFirst: { } ff } || s.FiscalFirstBusy || _ports.CardBusy) return;
        PosFiscalFirstTexts t = FiscalFirstT;
        System.Func<string, System.Text.Json.Nodes.JsonObject, System.Threading.CancellationToken,
            Task<Garvora.Pos.Money.PaymentAdjust.AdjustCorrectionOutcome>> correction = _o.FiscalFirstCorrection;
        if (correction is null) { _ports.Flash(t.NoCorrection); return; }
        State.Update(x => x with { FiscalFirstBusy = true });
        FiscalFirstOtherResult r;
        try
        {
            // Whether the fiscal device takes correction items.
            bool correctionItems = _o.FiscalFirstKktOf is { } kktProbe
                && (await kktProbe(ff.LocationId, _o.Life)).Kkt.CorrectionItems;
            r = await _ctl.FiscalFirstOtherMethodAsync(ff, FiscalFirstOtherTo(ff), correctionItems,
                (body, ct) => correction(ff.LocationId, body, ct), _o.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "fiscal-first: other method failed"); r = new(null, t.OtherFailed, false); }
        // A new pending sale replaces the old one and clears the stored cash received. A refusal
        // keeps the old one as it was.
        State.Update(x => x.FiscalFirst?.OrderId == ff.OrderId
            ? x with { FiscalFirst = r.Pending ?? x.FiscalFirst,
                FiscalFirstCashReceived = r.Pending is null ? x.FiscalFirstCashReceived : null,
                FiscalFirstBusy = false }
            : x with { FiscalFirstBusy = false });
        _ports.Flash(r.Refusal ?? _ctl.FiscalFirstOtherDone(r.Pending));
    }

    /// <summary>True if the pending card sale has a known terminal.</summary>
    public bool FiscalFirstTerminalKnown()
        => State.Value is { Paying: { } p, FiscalFirst: { Method: "card" } }
            && (State.Value.Terminal is not null || TerminalKnown(p.Order.LocationId));

    /// <summary>
    /// Refund a printed sale that was not paid and clear the pending state.
    /// </summary>
    public async Task FiscalFirstRefundAsync()
    {
        CheckoutUi s = State.Value;
        if (s is not { FiscalFirst: { } ff } || s.FiscalFirstBusy || _ports.CardBusy) return;
        string err;
        State.Update(x => x with { FiscalFirstBusy = true });

        try { err = await _ctl.FiscalFirstRefundAsync(ff, _o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "fiscal-first: refund failed"); err = FiscalFirstT.RefundFailed; }
        // On error, the pending sale stays, so the refund can be tried again.
        if (err is not null) { State.Update(x => x with { FiscalFirstBusy = false }); _ports.Flash(err); return; }
        _cardCtx = null;
        // The refund also bumps SheetKey, which resets the form's inputs.
        State.Update(x => x.FiscalFirst?.OrderId == ff.OrderId
            ? x with { FiscalFirst = null, FiscalFirstCashReceived = null,
                FiscalFirstBusy = false, SheetKey = x.SheetKey + 1 }
            : x with { FiscalFirstBusy = false });
        _ports.Flash(FiscalFirstT.Refunded);
    }

// ---------------- TRAINING sale (not written to the device) ----------------

private PosTrainingTexts TrainingTexts => PosTrainingTexts.ForLocale(_o.Locale);

/// <summary>True if the open payment form belongs to a training sale.</summary>
public bool TrainingSheet
    => _training is { } t && State.Value.Paying?.Order.OrderId == t.OrderId;

/// <summary>
/// Open the payment form for a training sale. Nothing is submitted.
/// True if training mode handled the checkout.
/// </summary>
private bool TrainingCheckout()
{
    // Once training mode is active, this returns true on every path. That blocks the real checkout
    // even when nothing opens here.
    if (!PosTrainingMode.Current.Active) return false;
    TakingUi t = _ctl.Taking.Value;
    LocationInfo loc = t.Location;
    if (loc is null || t.Submitting) return true;
    // A training sale cannot pay onto a real open bill.
    if (t.TargetOrder is not null) { _ports.Flash(TrainingTexts.BlockedRealOrder); return true; }
    if (t.Lines.Count == 0) return true;
    // The cash base leaves out the service fee and add-on tax; it is the base for the cash
    // discount in TrainingDue.
    double cashBase = t.Subtotal - t.CheckDiscountAmount;
    double total = cashBase + CheckoutLogic.TicketServiceFee(t)
        + (CheckoutLogic.TicketAddOnTax(t)?.Amount ?? 0);
    // The id is "training-" followed by the first 12 hex digits of a new GUID. TrainingDeniesOrder
    // lets only this id through.
    var tr = new TrainingPay("training-" + Guid.NewGuid().ToString("N")[..12], cashBase, t.Lines.Count);
    _training = tr;
    Freeze(CheckoutLogic.TicketDisplayLines(t, _labels, _o.ImagesBase, _ctl.GuestDisplaySecond()));
    PayingState paying = CheckoutLogic.PayingFor(tr.OrderId, loc, total, false, _o.Locale);
    State.Update(s => s with
    {
        Paying = paying,
        GiftCard = new GiftCardUiState(),
        Corporate = new CorporateUiState(),
        Debt = new DebtUiState(),
        Terminal = null,
        Progress = null,
        ResultCashReceived = null,
        ResultTraining = false,
    });
    return true;
}

/// <summary>In training mode a real order is not opened for payment.</summary>
private bool TrainingDeniesOrder(string orderId)
{
    // Only the open training sale's own id passes; any real order is refused while training is
    // active.
    if (!PosTrainingMode.Current.Active || _training?.OrderId == orderId) return false;
    _ports.Flash(TrainingTexts.BlockedRealOrder);
    return true;
}

/// <summary>The amount due on the training sale with the chosen method.</summary>
public double TrainingDue(string method, double tip, PosPayExtras extras = null)
{
    PayingState paying = State.Value.Paying;
    TrainingPay tr = _training;
    if (paying is null || tr is null) return 0;
    double cashDiscount = method == "cash"
        ? PayCalc.CashDiscount(tr.CashBase, paying.CashDiscountPercent) : 0;
    // The amount due is the order total plus a non-negative tip, less the cash discount, floored
    // at 0, plus any donation. For example, 20.00 + 2.00 − 1.00 + 0.50 gives 21.50.
    return BillMoney.Round2(Math.Max(0, paying.Order.TotalAmount + Math.Max(0, tip) - cashDiscount)
        + PosPayExtras.DonationOf(extras));
}

private bool TrainingConfirm(PayChoice c)
{
    if (!TrainingSheet || State.Value.Paying is not { } paying || _training is not { } tr) return false;
    double due = TrainingDue(c.Method, c.Tip, c.Extras);
    // Without an entered amount, cash counts as tendered in full.
    double received = c.Method == "cash" ? c.CashReceived ?? due : due;
    // A cash amount short of the due (by more than 1e-9) leaves the form open. It still returns
    // true, so the real flow never runs.
    if (c.Method == "cash" && received + 1e-9 < due) return true;   // cash short
    TrainingSettle(paying, tr, c.Method, due, received, c.Tip);
    return true;
}

/// <summary>Mixed tender on a training sale.</summary>
private bool TrainingMixed(double tip, PosMixedTender tender)
{
    if (!TrainingSheet || State.Value.Paying is not { } paying || _training is not { } tr) return false;
    string method = PosMixed.SingleMethod(tender) ?? "other";
    // A mixed training tender is priced as cash only when it is all cash. Otherwise it is priced
    // as card and counts as paid in full.
    double due = TrainingDue(method == "cash" ? "cash" : "card", tip, null);
    TrainingSettle(paying, tr, method, due, due, tip);
    return true;
}

private void TrainingSettle(PayingState paying, TrainingPay tr, string method, double due,
    double received, double tip)
{
    (double total, double change) = PosTrainingRules.Sale(method, due, received);
    // The sale is recorded before the form closes. The result card is set after the restart and is
    // marked as training.
    PosTrainingMode.Current.RecordSale(total, method, tr.Lines);
    _training = null;
    CloseForm();
    RestartTicket(paying.Order.LocationId);
    State.Update(s => s with
    {
        Progress = new PaymentProgress.Done(total, tip, method, null, null, null, null),
        ResultCurrency = paying.Currency,
        ResultCashReceived = method == "cash" ? received : null,
        ResultOffline = false,
        ResultTraining = true,
    });
    _ports.Flash(TrainingTexts.SaleDone);
}

/// <summary>Gift card, corporate account and debt are not available in training mode.</summary>
private bool TrainingDeniesTender()
{
    if (!PosTrainingMode.Current.Active) return false;
    _ports.Flash(TrainingTexts.Blocked);
    return true;
}

/// <summary>Close the training payment form.</summary>
private bool TrainingDismiss()
{
    if (!TrainingSheet) return false;
    _training = null;
    CloseForm();
    // Only the display is unfrozen here. The training checkout never closed the ticket, so the
    // same ticket stays open for editing.
    Freeze(null);
    return true;
}

// ---------------- Definition ----------------

/// <summary>Context of a card charge running at the terminal.</summary>
private sealed record CardPayCtx(PayingState Paying, double Tip, string ShiftId,
    string CashierSub, PosMixedTender Mixed = null, PosPayExtras Extras = null);

/// <summary>A training sale open on the payment form.</summary>
private sealed record TrainingPay(string OrderId, double CashBase, int Lines);
}

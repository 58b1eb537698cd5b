/*
 * Drives a point-of-sale checkout without drawing anything itself: it submits the current ticket,
 * opens a paying form in State, and sends the confirmed payment either straight to the controller
 * or first through a card charge run by the ports. From checkout until RestartTicket, the customer
 * display is held on the ticket lines captured at submit; RestartTicket then releases it and
 * starts an empty ticket. Gift card, corporate and debt flows each keep their own sub-state in
 * CheckoutUi, and the debt flow ends by paying through ProceedAsync. Each payment send takes a new
 * _attempt number, so stage reports from an older attempt are dropped, and _retry keeps the last
 * request for RetryAsync. _lock guards only the frozen display lines and the reader tip cache.
 */
using System.Text.Json.Nodes;

using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Orders;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Orders.Tickets;
using Garvora.Pos.Card;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Display;
using Garvora.Pos.Money;

namespace Garvora.Pos.Host;

/// <summary>
/// 頭なしの会計ホスト: 伝票登録→精算(現金/カード/ギフトカード/法人/ツケ)→入金の流れと、
/// 顧客ディスプレイへの伝票表示。描画とカード端末の操作は頭側(<see cref="ICheckoutPorts"/>)に任せる。
/// 頭側は <see cref="CheckoutUi.Paying"/> を描き、結果で <see cref="ConfirmAsync"/> / <see cref="Dismiss"/> を呼び、
/// カード端末の承認を <see cref="CardApprovedAsync"/> へ渡す。
/// </summary>
public sealed class CheckoutHost : IDisposable
{
    readonly PosOrderController _ctl;
    readonly ICheckoutPorts _ports;
    readonly CheckoutOptions _o;
    readonly CustomerDisplay.Labels _labels;
    /// <summary>
    /// Per-location reader tip settings, filled by WarmReaderTipAsync and by a successful fetch in
    /// ReaderTipSettingsAsync, and read and written only under _lock.
    /// </summary>
    readonly Dictionary<string, ReaderTipSettings> _readerTip = new();
    /// <summary>
    /// Guards _frozen and _readerTip only; the other fields are read and written without it.
    /// </summary>
    readonly object _lock = new();

    /// <summary>
    /// Lines held on the customer display while a ticket is being paid; null means the display
    /// follows the live ticket through TicketDisplayLines.
    /// </summary>
    IReadOnlyList<string>? _frozen;
    (string OrderId, string DomainFolder)? _handover;
    /// <summary>
    /// A card charge that has been started but not yet approved or cancelled; CardApprovedAsync
    /// consumes it, and Dismiss, CardCancelled or a refused start clear it.
    /// </summary>
    CardPayCtx? _cardCtx;
    /// <summary>
    /// Resends the most recent payment request with the same attempt number and callbacks; set by
    /// ProceedAsync, used by RetryAsync and cleared by CloseResult.
    /// </summary>
    Func<Task>? _retry;
    /// <summary>
    /// Payment attempt counter: each online ProceedAsync send takes the next number, and
    /// CloseResult also bumps it, so OnStage ignores reports that carry an older number.
    /// </summary>
    int _attempt;
    /// <summary>
    /// Whether OnTaking is attached to Taking.Changed, so that Start and Dispose each act only
    /// once.
    /// </summary>
    bool _started;

    public CheckoutHost(PosOrderController controller, ICheckoutPorts ports, CheckoutOptions? options = null)
    {
        _ctl = controller;
        _ports = ports;
        // A null options argument falls back to a default CheckoutOptions.
        _o = options ?? new();
        _labels = CustomerDisplay.Labels.From(_o.Text);
    }

    /// <summary>頭が描く会計の状態。</summary>
    public StateCell<CheckoutUi> State { get; } = new(new CheckoutUi());

    /// <summary>精算フォーム開放中(カード決済中を含む)。頭の「閉じる」可否はこれではなく
    /// <see cref="Dismiss"/> の戻りで決める(カード決済中は拒否される)。</summary>
    public bool IsPaying => State.Value.Paying is not null || _cardCtx is not null;

    /// <summary>顧客ディスプレイの凍結行。null = まだ凍結していない(伝票の写像表示)。</summary>
    public IReadOnlyList<string>? FrozenDisplay
    {
        // Read under the same lock that Freeze uses to write the field.
        get { lock (_lock) return _frozen; }
    }

    /// <summary>伝票の変化を購読して顧客ディスプレイへ流し始める。冪等。</summary>
    public void Start()
    {
        // A second Start returns here and does not attach the handler a second time.
        if (_started) return;
        _started = true;
        _ctl.Taking.Changed += OnTaking;
        // Pushes once right away, so the display shows the current ticket before any change event
        // arrives.
        PushDisplay();
    }

    public void Dispose()
    {
        // Calling Dispose before Start, or a second time, does nothing.
        if (!_started) return;
        _started = false;
        _ctl.Taking.Changed -= OnTaking;
    }

    /// <summary>
    /// The event argument is ignored because PushDisplay rereads Taking.Value; while the display is
    /// frozen, a change does not reach it.
    /// </summary>
    void OnTaking(TakingUi _) => PushDisplay();

    void PushDisplay()
    {
        IReadOnlyList<string> lines;
        // Frozen lines take precedence over the live ticket. The choice is made under _lock, and
        // the port call happens after the lock is released.
        lock (_lock) lines = _frozen ?? CheckoutLogic.TicketDisplayLines(_ctl.Taking.Value, _labels);
        _ports.ShowOnCustomerDisplay(lines);
    }

    /// <summary>
    /// Passing null releases the freeze; in both cases the display is pushed at once.
    /// </summary>
    void Freeze(IReadOnlyList<string>? lines)
    {
        lock (_lock) _frozen = lines;
        PushDisplay();
    }

    /// <summary>伝票を登録して精算フォームを開く。</summary>
    public async Task CheckoutAsync()
    {
        // A second checkout is ignored while a form or a card charge is open, as is a ticket with
        // no location or one that is already submitting.
        if (IsPaying) return;
        var t = _ctl.Taking.Value;
        if (t.Location is not { } loc || t.Submitting) return;

        // The form total is computed from the ticket before submit: subtotal minus check discount
        // plus service fee plus add-on tax, with a missing tax counted as 0. For example, 50.00 -
        // 5.00 + 2.00 + 3.60 gives 50.60.
        var total = t.Subtotal - t.CheckDiscountAmount + CheckoutLogic.TicketServiceFee(t) + (CheckoutLogic.TicketAddOnTax(t)?.Amount ?? 0);
        // The display is held on the ticket as it was at submit, so changes to the live ticket
        // during payment do not reach the customer.
        Freeze(CheckoutLogic.TicketDisplayLines(t, _labels));

        SubmitResult res;
        // Cancellation propagates to the caller; any other failure is reported and then treated as
        // a submit that produced no order id.
        try { res = await _ctl.SubmitTicketAsync(_o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "checkout: submit failed");
            res = SubmitResult.None;
        }
        // Only a result with an order id opens the paying form; the offline flag travels with it.
        if (res.OrderId is { } id)
        {
            await OpenForPaymentAsync(id, loc, total, res.Offline);
            return;
        }
        // Without an order id, the controller's error text, if any, is flashed, and the ticket is
        // restarted, which also releases the display.
        var err = _ctl.Taking.Value.Error;
        if (!string.IsNullOrEmpty(err)) _ports.Flash(err!);
        RestartTicket(loc.Id);
    }

    async Task OpenForPaymentAsync(string orderId, LocationInfo loc, double total, bool offline)
    {
        var paying = CheckoutLogic.PayingFor(orderId, loc, total, offline, _o.Locale);
        // The order detail view is opened only for online orders.
        if (!offline) _ports.OpenDetail(paying.Order);
        // All three sub-form states are reset for the new order, and any terminal or progress left
        // from before is cleared.
        State.Update(s => s with
        {
            Paying = paying,
            GiftCard = new GiftCardUiState(),
            Corporate = new CorporateUiState(),
            Debt = new DebtUiState(),
            Terminal = null,
            Progress = null,
        });
        if (offline) return;  // 接続できない店は端末投入も打てない

        TerminalInfo? info;
        // The form may be closed or replaced by another order before the probe returns, and a
        // failed probe counts as no terminal.
        try { info = await _ports.ProbeTerminalAsync(loc.Id, _o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "checkout: terminal probe failed");
            info = null;
        }
        // The probe result is stored only if the same order is still paying, so a late answer
        // cannot attach a terminal to a different order.
        State.Update(s => s.Paying?.Order.OrderId == orderId ? s with { Terminal = info } : s);
        // Once a terminal is known, reader tip settings are warmed without being awaited;
        // WarmReaderTipAsync reports its own failures through OnError.
        if (info is not null) _ = WarmReaderTipAsync(loc.Id);
    }

    /// <summary>精算が成功したら、この伝票の渡し済み記録を付けるよう予約する。</summary>
    public void HandOverAfterPay(string orderId, string domainFolder) =>
        _handover = (orderId, domainFolder);

    // ---- 精算導線 --------------------------------------------------------------------------

    public Task<IReadOnlyList<CashShiftRecord>> LoadOpenShiftsAsync(string locationId) =>
        _ctl.LoadOpenShiftsAsync(locationId, _o.Life);

    /// <summary>精算フォーム表示用の試算値。オフラインは試算しない。</summary>
    public PayQuote? Quote(string method, double tip)
    {
        var pay = State.Value.Paying;
        // Returns null, so the form shows no quote, when no form is open or the order is offline.
        return pay is null || pay.Offline ? null : _ctl.PayQuote(pay.Order, method, tip, pay.CashDiscountPercent);
    }

    public string? CardTerminalLabel()
    {
        var s = State.Value;
        // A label is produced only when a terminal was found and the form is online; a null Paying
        // also fails the Offline: false pattern.
        return s is { Terminal: { } terminal, Paying.Offline: false }
            ? PosText.Fill(CardChargeTexts.ViaTerminal(_o.Text),
                ("name", CheckoutLogic.TerminalLabel(terminal)))
            : null;
    }

    // ---- 精算確定と結果 ---------------------------------------------------------------------

    /// <summary>精算確定。経路に応じてカード端末決済へ回すか、そのまま入金する。</summary>
    public async Task ConfirmAsync(PayChoice choice)
    {
        var paying = State.Value.Paying;
        if (paying is null) return;
        // Route decides from the form, the method, whether a terminal exists and whether the card
        // port is busy. CardBusy and Hold do nothing, Terminal starts a reader charge, and every
        // other route pays directly.
        switch (CheckoutLogic.Route(paying, choice.Method,
                State.Value.Terminal is not null, _ports.CardBusy))
        {
            case PayRoute.CardBusy:
            case PayRoute.Hold:
                return;
            case PayRoute.Terminal:
                await StartCardChargeAsync(paying, choice, State.Value.Terminal!);
                return;
        }
        await ProceedAsync(paying, choice);
    }

    async Task<bool> ProceedAsync(PayingState paying, PayChoice c, JsonObject? terminal = null,
        DebtorRef? debtor = null, ReceiptApproval? approval = null, Action? afterSuccess = null)
    {
        // An offline payment closes the form and restarts the ticket before paying. It flashes the
        // result text, or the generic failure text on error, and always returns true.
        if (paying.Offline)
        {
            CloseForm();
            RestartTicket(paying.Order.LocationId);
            string msg;
            try
            {
                msg = await _ctl.PayOrderOfflineAsync(c.Tip, c.Method, c.ShiftId, c.CashierSub,
                    _ports.Audit(null), _o.Life);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _o.OnError?.Invoke(ex, "offline payment failed");
                msg = _ctl.Texts.FlashActionFailed;
            }
            _ports.Flash(msg);
            return true;
        }

        // success is set only inside the controller's success callback. A handover booked by
        // HandOverAfterPay is used only when its order id matches this order, compared
        // case-insensitively.
        bool success = false;
        (string OrderId, string DomainFolder)? handoverMark =
            _handover is { } h && string.Equals(h.OrderId, paying.Order.OrderId, StringComparison.OrdinalIgnoreCase)
                ? h : null;
        // The target for an after-pay tip offer comes from the quote subtotal (0 when there is no
        // quote) and the location's tip presets; null means no offer is made.
        var tipTarget = CheckoutLogic.TipTarget(paying, c.Method, c.ShiftId,
            _ctl.PayQuote(paying.Order, c.Method, c.Tip, paying.CashDiscountPercent)?.Subtotal ?? 0,
            LocationOf(paying.Order.LocationId)?.TipPresets);
        if (tipTarget is not null) _ports.ClearTipAfter();   // 任意チップの buffer を消す
        // Cash received is sent only for the cash method; terminal data and the debtor are passed
        // through from the card and debt flows.
        var request = new PosPayRequest(
            paying.Order, c.Tip, c.Method, c.ShiftId, c.CashierSub,
            _ports.Audit(approval), paying.CashDiscountPercent,
            c.Method == "cash" ? c.CashReceived : null,
            terminal,
            debtor);

        // Taking a new number here makes stage reports from every earlier attempt stale.
        var attempt = Interlocked.Increment(ref _attempt);
        // Progress becomes Sending before the request goes out. While progress is non-null,
        // OnStage accepts later stages for this attempt.
        State.Update(s => s with
        {
            Progress = new PaymentProgress.Sending(),
            ResultCurrency = paying.Currency,
        });
        // The closure is stored so that RetryAsync resends exactly this request, under the same
        // attempt number and with the same success callback.
        _retry = () => _ctl.PayOrderAsync(request, stage => OnStage(attempt, stage), () =>
        {
            // On success, the pending handover is cleared and its log write is started without
            // being awaited; then the caller's afterSuccess runs, followed by the tip offer.
            success = true;
            if (handoverMark is { } hm)
            {
                _handover = null;
                _ = MarkHandedOverAsync(hm.DomainFolder, hm.OrderId); // 独立トランザクション(追跡不要)
            }
            afterSuccess?.Invoke();
            if (tipTarget is not null) _ports.OfferTipAfter(tipTarget);
        }, why => _ports.Flash(why), _o.Life);

        var first = _retry();          // 送信を始めてからフォームを閉じる
        // The form is closed and a new ticket started while the send is still in flight, so the
        // register can take the next order.
        CloseForm();
        RestartTicket(paying.Order.LocationId);
        // A thrown failure becomes a Failed stage for this attempt, which is the state RetryAsync
        // requires.
        try { await first; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "payment failed");
            OnStage(attempt, new PayStage.Failed(_ctl.Texts.FlashActionFailed));
        }
        return success;
    }

    void OnStage(int attempt, PayStage stage)
    {
        // Read with Volatile to match the Interlocked updates of _attempt. Reduce folds the
        // incoming stage into the current progress.
        if (Volatile.Read(ref _attempt) != attempt) return;   // もう別会計
        // 結果を開いていない試行では、送信開始以外の配信で結果を開かない。
        State.Update(s => s.Progress is not null || stage is PayStage.Sending
            ? s with { Progress = PaymentProgress.Reduce(s.Progress, stage) }
            : s);
    }

    /// <summary>失敗時の「もう一度試す」— 同じ要求で再試行。</summary>
    public async Task RetryAsync()
    {
        // Retry works only from a Failed result that still has a stored request. The resend keeps
        // the original attempt number, so its stages pass OnStage unless CloseResult has run
        // since.
        if (State.Value.Progress is not PaymentProgress.Failed || _retry is not { } again) return;
        State.Update(s => s with { Progress = new PaymentProgress.Sending() });
        try { await again(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "payment retry failed");
            State.Update(s => s with { Progress = new PaymentProgress.Failed(_ctl.Texts.FlashActionFailed) });
        }
    }

    /// <summary>結果の「閉じる」。</summary>
    public void CloseResult()
    {
        Interlocked.Increment(ref _attempt);  // 遅い配信を捨てる
        // With the stored request dropped, RetryAsync has nothing to resend after the result is
        // closed.
        _retry = null;
        State.Update(s => s with { Progress = null });
    }

    void CloseForm()
    {
        // Progress is left untouched, so a payment result stays visible after the form closes.
        State.Update(s => s with
        {
            Paying = null,
            GiftCard = new GiftCardUiState(),
            Corporate = new CorporateUiState(),
            Debt = new DebtUiState(),
            Terminal = null,
        });
        _ports.CloseDetail();
    }

    /// <summary>精算フォームの「閉じる」。カード決済中や処理中は拒否する。</summary>
    public bool Dismiss()
    {
        var s = State.Value;
        if (s.Paying is null) return true;
        // Closing is refused while the card port, or any gift card, corporate or debt operation,
        // is busy.
        if (_ports.CardBusy || s.GiftCard.Busy || s.Corporate.Busy || s.Debt.Busy) return false;
        // Clearing the card context means a later approval for this order is refused in
        // CardApprovedAsync.
        _cardCtx = null;
        CloseForm();
        RestartTicket(s.Paying.Order.LocationId);
        return true;
    }

    void RestartTicket(string locationId)
    {
        // The freeze is released before the new order starts, so the display follows the empty
        // ticket.
        Freeze(null);
        _ctl.StartNewOrder(null, locationId);       // 伝票を空けてすぐ次を打てる形に戻す
    }

    // ---- カード端末決済 -------------------------------------------------------------------

    async Task StartCardChargeAsync(PayingState paying, PayChoice c, TerminalInfo info)
    {
        string? refusal;
        // The precheck returns a refusal text or null; an exception counts as the generic failure
        // text.
        try { refusal = await _ctl.CardPrecheckAsync(paying.Order, _o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "card precheck failed");
            refusal = _ctl.Texts.FlashActionFailed;
        }
        // A refusal bumps SheetKey through ResetSheet so the head can reset its payment sheet.
        if (refusal is not null) { _ports.Flash(refusal); ResetSheet(); return; }

        // The amount is in minor units; the reader tip request converts it back with amountMinor /
        // 100.0, so 1234 minor units is passed as 12.34.
        var amountMinor = PosCardCharge.ToMinor(_ctl.CardChargeAmount(paying.Order, c.Tip, paying.CashDiscountPercent));
        if (amountMinor <= 0) { await ProceedAsync(paying, c with { Method = "card" }); return; }  // 請求額 0 ならそのままカードで入金

        // The card quote supplies the subtotal and tip for the reader tip request, which fall back
        // to 0 and the entered tip when there is no quote.
        var q = _ctl.PayQuote(paying.Order, "card", c.Tip, paying.CashDiscountPercent);
        var readerTip = ReaderTipRequest.For(
            await ReaderTipSettingsAsync(paying.Order.LocationId),
            CheckoutLogic.ReaderPresets(LocationOf(paying.Order.LocationId)?.TipPresets),
            q?.Subtotal ?? 0, amountMinor / 100.0, q?.Tip ?? c.Tip);
        // The context is stored before the head is asked to start, and CardApprovedAsync later
        // matches against it by order id.
        _cardCtx = new(paying, c.Tip, c.ShiftId, c.CashierSub);
        if (!_ports.StartCardCharge(CheckoutLogic.CardRequest(paying, amountMinor, info, readerTip)))
        {
            _cardCtx = null;    // 頭が起動を拒否
            ResetSheet();
        }
    }

    /// <summary>店舗ごとのリーダーチップ設定。取得は時間制限付きで、取れなければ手元の値、
    /// それも無ければ自動。</summary>
    async Task<ReaderTipSettings> ReaderTipSettingsAsync(string locationId)
    {
        lock (_lock)
        {
            // A cached value is returned without any fetch.
            if (_readerTip.TryGetValue(locationId, out var cached)) return cached;
        }
        var vs = _o.ViewSettings;
        // Without a settings source, the result is Auto with the flag set to false, and nothing is
        // cached.
        if (vs is null) return new ReaderTipSettings(TerminalTippingMode.Auto, false);

        PosViewSettings? fetched;
        try
        {
            // The fetch is limited by ReaderTipFetchTimeout and is linked to the host's life
            // token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_o.Life);
            cts.CancelAfter(_o.ReaderTipFetchTimeout);
            fetched = await vs.FetchAsync(locationId, cts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !_o.Life.IsCancellationRequested)
        {
            // A timeout or any other failure yields null; only a cancellation while the life token
            // is cancelled escapes the filter.
            fetched = null;
        }
        // When the fetch fails, a peeked value is used for this call but not cached, so the next
        // call tries to fetch again.
        if (fetched is null)
        {
            PosViewSettings? peeked;
            try { peeked = await vs.PeekAsync(locationId, _o.Life); }
            catch (Exception ex) when (ex is not OperationCanceledException) { peeked = null; }
            return peeked is null
                ? new ReaderTipSettings(TerminalTippingMode.Auto, false)
                : CheckoutLogic.ToCard(peeked.ReaderTip);
        }
        var settings = CheckoutLogic.ToCard(fetched.ReaderTip);
        // Only a fetched value is cached here.
        lock (_lock) _readerTip[locationId] = settings;
        return settings;
    }

    async Task WarmReaderTipAsync(string locationId)
    {
        var vs = _o.ViewSettings;
        if (vs is null) return;
        try
        {
            // Peek fills the cache only when it has no entry for this location; the fetch that
            // follows has no timeout and overwrites any entry.
            var peeked = await vs.PeekAsync(locationId, _o.Life);
            if (peeked is not null)
            {
                lock (_lock) _readerTip.TryAdd(locationId, CheckoutLogic.ToCard(peeked.ReaderTip));
            }
            var fresh = await vs.FetchAsync(locationId, _o.Life);
            if (fresh is not null)
            {
                lock (_lock) _readerTip[locationId] = CheckoutLogic.ToCard(fresh.ReaderTip);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "reader tip settings");
        }
    }

    /// <summary>頭の決済リーダーが承認を返したときの入口。</summary>
    public async Task<bool> CardApprovedAsync(CardChargeRequest req, string opId, CardTerminalPayment payment, ReaderTip readerTip)
    {
        // The approval is accepted only if a card context exists for the same order id, compared
        // case-insensitively.
        var ctx = _cardCtx is { } cx && string.Equals(cx.Paying.Order.OrderId, req.OrderId, StringComparison.OrdinalIgnoreCase) ? cx : null;
        if (ctx is null)
        {
            _ports.Flash(CardChargeTexts.Reused(_o.Text)); // 閉じていた/別伝票
            return false;
        }
        // The context is consumed before paying, so a repeated approval for the same charge is
        // refused.
        _cardCtx = null;
        // The tip sent with the payment combines the entered tip with what the reader reports, in
        // the order's currency.
        var c = new PayChoice(CheckoutLogic.TipWithReader(ctx.Tip, readerTip, ctx.Paying.Currency), "card", ctx.ShiftId, ctx.CashierSub);
        // The terminal payment goes with the request as JSON; afterSuccess runs only from the
        // controller's success callback.
        return await ProceedAsync(ctx.Paying, c, terminal: payment.ToJson(),
            afterSuccess: () =>
            {
                // A risk record with amount 0 and a notice happen only when the reader's tip is
                // unknown.
                if (!readerTip.Unknown) return;
                // 記録不能: 金額整合は通るがチップがリーダー頼みになる — リスク履歴に残す
                _ctl.RecordRisk("reader_tip_unrecorded", req.LocationId, 0,
                    "unknown · opId=" + opId, req.OrderId, req.OrderNumber);
                _ports.Flash(CardChargeTexts.ReaderTipUnrecorded(_o.Text));
            });
    }

    /// <summary>頭のシートが閉じられた(キャンセル/決済失敗)。文脈も捨てる。</summary>
    public void CardCancelled()
    {
        _cardCtx = null;
        ResetSheet();
    }

    /// <summary>
    /// SheetKey is only ever incremented in this class, so each reset gives the head a new key.
    /// </summary>
    void ResetSheet() => State.Update(s => s with { SheetKey = s.SheetKey + 1 });

    // ---- ギフトカード ---------------------------------------------------------------------

    /// <summary>照会。不成立は理由コードの案内文、それ以外の失敗は中立文。
    /// <paramref name="tip"/> は合計の試算用(画面で入力中のチップ)。</summary>
    public async Task GiftCardLookupAsync(string code, double tip)
    {
        var paying = State.Value.Paying;
        // A lookup needs an open online form, a code that is not blank and no gift card operation
        // already running.
        if (paying is null || paying.Offline) return;
        if (string.IsNullOrWhiteSpace(code) || State.Value.GiftCard.Busy) return;
        // Busy is set before awaiting, so another lookup or apply is ignored until this one
        // finishes.
        SetGift(g => g with { Busy = true, Error = null });
        try
        {
            var card = await _ctl.GiftCardLookupAsync(paying.Order, code.Trim(), _o.Life);
            // The suggestion uses the amount due under the card method, with a missing quote
            // counted as 0, capped against the card balance.
            var due = CheckoutLogic.DueMinor(_ctl.PayQuote(paying.Order, "card", tip, paying.CashDiscountPercent));
            var suggest = GiftCards.CapMinor(due ?? 0, card.BalanceMinor);
            SetGift(g => g with { Busy = false, Preview = card,
                Suggested = BillMoney.FromMinor(suggest, paying.Currency), Error = null });
        }
        catch (GiftCardException ex)
        {
            // A GiftCardException carries a reason that is mapped to its text; other failures use
            // the generic reason.
            SetGift(g => g with { Busy = false, Preview = null, Error = MoneyTexts.GiftCardError(_o.Text, ex.Reason) });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "gift card lookup failed");
            SetGift(g => g with { Busy = false, Preview = null,
                Error = MoneyTexts.GiftCardError(_o.Text, GiftCardReject.Generic) });
        }
    }

    /// <summary>照会済みカードの適用。</summary>
    public async Task GiftCardApplyAsync(double amount, double tip)
    {
        var paying = State.Value.Paying;
        // Apply needs a card that has been looked up and no gift card operation running.
        if (paying is null || paying.Offline || State.Value.GiftCard is not { Preview: { } card, Busy: false }) return;
        // Unlike the lookup, a missing quote stops the apply and opens the order detail instead of
        // treating the amount due as 0.
        if (CheckoutLogic.DueMinor(_ctl.PayQuote(paying.Order, "card", tip, paying.CashDiscountPercent)) is not { } due)
        {
            SetGift(g => g with { Error = MoneyTexts.OrderLoading(_o.Text) });  // 欠落値は無料表示にしない
            _ports.OpenDetail(paying.Order);
            return;
        }

        // want is the entered amount checked against the amount due and the card balance, in minor
        // units; 0 or less means there is nothing to apply.
        var want = CheckoutLogic.GiftCardWantMinor(amount, paying.Currency, due, card.BalanceMinor);
        if (want <= 0) { SetGift(g => g with { Error = MoneyTexts.GiftCardNothingDue(_o.Text) }); return; }

        // The precheck runs before Busy is set, and a refusal text is shown as the gift card
        // error.
        var refusal = await _ctl.CardPrecheckAsync(paying.Order, _o.Life);
        if (refusal is not null) { SetGift(g => g with { Error = refusal }); return; }

        SetGift(g => g with { Busy = true, Error = null });
        try
        {
            var res = await _ctl.GiftCardRedeemAsync(paying.Order, card, want, _o.Life);
            if (res.AppliedMinor <= 0)            // 照会と使用の競合直後
            {
                SetGift(g => g with { Busy = false, Error = MoneyTexts.GiftCardError(_o.Text, GiftCardReject.NoBalance) });
                return;
            }
            // The new state replaces the old one, which clears preview, error and Busy, while
            // WithApplied builds the applied entries from the previous ones and this result.
            SetGift(g => new GiftCardUiState { Applied = CheckoutLogic.WithApplied(g.Applied, res, card) });
            _ports.Flash(MoneyTexts.GiftCardApplied(_o.Text, res.AppliedMinor, res.BalanceMinor, paying.Currency));
        }
        catch (GiftCardException ex)
        {
            SetGift(g => g with { Busy = false, Error = MoneyTexts.GiftCardError(_o.Text, ex.Reason) });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "gift card redeem failed");
            SetGift(g => g with { Busy = false, Error = MoneyTexts.GiftCardError(_o.Text, GiftCardReject.Generic) });
        }
    }

    void SetGift(Func<GiftCardUiState, GiftCardUiState> change) =>
        State.Update(s => s with { GiftCard = change(s.GiftCard) });

    // ---- 法人 ------------------------------------------------------------------------------

    public AppliedCorporate? CorporateApplied()
    {
        var s = State.Value;
        // An applied state takes precedence; otherwise the corporate data the controller finds on
        // the order is shown, with a missing employee name shown as empty.
        if (s.Corporate.Applied is { } a) return a;             // 適用済み
        var paying = s.Paying;
        if (paying is null || _ctl.CorporateOf(paying.Order) is not { } x)
            return null;
        return new AppliedCorporate(x.EmployeeName ?? "", x.ClientName, x.ActiveMinor, x.Postpaid);
    }

    public bool CorporateAvailable()
    {
        var paying = State.Value.Paying;
        // Available on an online form when no card quote exists yet or the controller says the
        // order can still take a corporate payment.
        return paying is not null && !paying.Offline
            && (_ctl.PayQuote(paying.Order, "card", 0, paying.CashDiscountPercent) is null || _ctl.CorporateApplicable(paying.Order));
    }

    /// <summary>照会(GiftCardLookupAsync と同じ流れ)。</summary>
    public async Task CorporateLookupAsync(string code, double tip)
    {
        var paying = State.Value.Paying;
        if (paying is null || paying.Offline) return;
        if (string.IsNullOrWhiteSpace(code) || State.Value.Corporate.Busy) return;
        SetCorporate(c => c with { Busy = true, Error = null });
        try
        {
            var acc = await _ctl.CorporateLookupAsync(paying.Order, code.Trim(), _o.Life);
            // Unlike the apply, the lookup treats a missing quote as 0 due.
            var due = CheckoutLogic.DueMinor(_ctl.PayQuote(paying.Order, "card", tip, paying.CashDiscountPercent)) ?? 0;
            var suggest = CorporateAccounts.SuggestedMinor(due, acc);
            SetCorporate(c => c with { Busy = false, Preview = acc,
                Suggested = BillMoney.FromMinor(suggest, paying.Currency), Error = null });
        }
        catch (CorporateException ex)
        {
            SetCorporate(c => c with { Busy = false, Preview = null, Error = MoneyTexts.CorporateError(_o.Text, ex.Reason) });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "corporate lookup failed");
            SetCorporate(c => c with { Busy = false, Preview = null,
                Error = MoneyTexts.CorporateError(_o.Text, CorporateReject.Generic) });
        }
    }

    /// <summary>照会済み社員アカウントから割り当てる。</summary>
    public async Task CorporateApplyAsync(double amount, double tip)
    {
        var paying = State.Value.Paying;
        if (paying is null || paying.Offline || State.Value.Corporate is not { Preview: { } acc, Busy: false }) return;
        if (CheckoutLogic.DueMinor(_ctl.PayQuote(paying.Order, "card", tip, paying.CashDiscountPercent)) is not { } due)
        {
            SetCorporate(c => c with { Error = MoneyTexts.OrderLoading(_o.Text) });
            _ports.OpenDetail(paying.Order);
            return;
        }

        // A second corporate allocation on the same order is refused with its own text.
        if (!_ctl.CorporateApplicable(paying.Order))
        {
            SetCorporate(c => c with { Error = MoneyTexts.CorporateAlreadyApplied(_o.Text) });
            return;
        }

        // 入力額と、残額・利用可能額の上限の小さい方
        var want = Math.Min(BillMoney.ToMinor(amount, paying.Currency),
            CorporateAccounts.CapMinor(due, acc.SpendableMinor));
        // If the entered amount converts to 2000 minor units and the cap is 1500, then 1500 is
        // allocated; 0 or less stops with the nothing-due text.
        if (want <= 0) { SetCorporate(c => c with { Error = MoneyTexts.CorporateNothingDue(_o.Text) }); return; }

        var refusal = await _ctl.CardPrecheckAsync(paying.Order, _o.Life);
        if (refusal is not null) { SetCorporate(c => c with { Error = refusal }); return; }

        SetCorporate(c => c with { Busy = true, Error = null });
        try
        {
            var corp = await _ctl.CorporateRedeemAsync(paying.Order, acc, want, _o.Life);
            // いま適用した額で記録する
            SetCorporate(_ => new CorporateUiState { Applied = new AppliedCorporate(
                corp.EmployeeName ?? "", corp.ClientName, corp.ActiveMinor, corp.Postpaid) });
            // The flash shows the active amount returned by the redeem call, not the requested
            // want.
            _ports.Flash(MoneyTexts.CorporateApplied(_o.Text, corp.ActiveMinor, paying.Currency));
        }
        catch (CorporateException ex)
        {
            SetCorporate(c => c with { Busy = false, Error = MoneyTexts.CorporateError(_o.Text, ex.Reason) });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "corporate redeem failed");
            SetCorporate(c => c with { Busy = false, Error = MoneyTexts.CorporateError(_o.Text, CorporateReject.Generic) });
        }
    }

    void SetCorporate(Func<CorporateUiState, CorporateUiState> change) =>
        State.Update(s => s with { Corporate = change(s.Corporate) });

    // ---- ツケ会計 --------------------------------------------------------------------------

    /// <summary>お客様選択のシートを開く。名簿・上限・会計帳のうち未取得のものを並行で読む。
    /// 失敗/未着は欠如を 0 にせず「読込中」を保つ。</summary>
    public async Task DebtOpenAsync()
    {
        var paying = State.Value.Paying;
        if (paying is null || paying.Offline) return;
        // Loading is set only while the ledger is unread; the limit already known on the form is
        // copied in, and any pending confirmation is cleared.
        SetDebt(d => d with { Loading = d.Records is null, LimitMinor = paying.DebtLimitMinor,
            CanApprove = _ports.CanApprove, Error = null, Confirm = null });

        // Only the missing pieces are loaded, in parallel, and each loader updates its own part of
        // the state when it finishes.
        var need = new List<Task>();
        if (State.Value.Debt.Directory.Count == 0) need.Add(LoadDirectoryAsync());
        if (paying.DebtLimitMinor is null) need.Add(LoadLimitAsync(paying));
        if (State.Value.Debt.Records is null) need.Add(LoadLedgerAsync(paying));
        // Each loader catches its own non-cancellation failures, so this await completes even when
        // some reads fail.
        await Task.WhenAll(need);
    }

    async Task LoadDirectoryAsync()
    {
        IReadOnlyList<DirectoryGuest> dir;
        try { dir = await _ctl.LoadGuestDirectoryAsync(_o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException) { dir = Array.Empty<DirectoryGuest>(); }
        // An empty or failed directory read keeps the existing directory, so the next open tries
        // again.
        if (dir.Count > 0) SetDebt(d => d with { Directory = dir });
    }

    async Task LoadLimitAsync(PayingState paying)
    {
        long? limit;
        try { limit = await _ports.DebtLimitMinorAsync(paying.Order.LocationId, _o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "debt limit read failed");   // 取得不能は「読込中」のまま
            return;
        }
        // A null limit leaves the form's limit unknown.
        if (limit is null) return;
        // The limit is written to both the form and the debt sheet, and only if the same order is
        // still open.
        State.Update(s => s.Paying is { } p && p.Order.OrderId == paying.Order.OrderId
            ? s with { Paying = p with { DebtLimitMinor = limit }, Debt = s.Debt with { LimitMinor = limit } } : s);
    }

    async Task LoadLedgerAsync(PayingState paying)
    {
        IReadOnlyList<DebtRecord> records;
        try { records = await _ctl.LoadDebtLedgerAsync(paying.Order.LocationId, _o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "debt ledger load failed");   // 取得不能は「読込中」のまま
            return;
        }
        // A successful ledger read ends Loading; a failed one leaves it set.
        SetDebt(d => d with { Loading = false, Records = records });
    }

    public void DebtConfirmDismiss() => SetDebt(d => d with { Confirm = null, Busy = false });

    /// <summary>ツケで会計する。上限超過は店側の確認か承認者の PIN を求め、ツケを記録してから入金する。</summary>
    public async Task PayDebtAsync(double tip, string shiftId, string cashierSub, DebtGuest guest, bool confirmed)
    {
        var paying = State.Value.Paying;
        if (paying is null || paying.Offline || State.Value.Debt.Busy) return;
        // Busy holds for the whole flow. Every early return below clears it, and at the end
        // ProceedAsync closes the form, which resets the debt state.
        SetDebt(d => d with { Busy = true, Error = null, Confirm = null });

        var q = _ctl.PayQuote(paying.Order, "debt", tip, paying.CashDiscountPercent);
        if (q is null)
        {
            _ports.OpenDetail(paying.Order);
            SetDebt(d => d with { Busy = false, Error = MoneyTexts.OrderLoading(_o.Text) });
            return;
        }
        // The amount due is rounded to two places, and 0 or less creates no debt record.
        var amount = Catalog.DualPricing.Round2(q.Due);
        if (amount <= 0) { SetDebt(d => d with { Busy = false, Error = MoneyTexts.DebtNothingDue(_o.Text) }); return; }  // 0 円のツケは作らない

        string? refusal;
        try { refusal = await _ctl.CardPrecheckAsync(paying.Order, _o.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "debt precheck failed");
            refusal = _ctl.Texts.FlashActionFailed;
        }
        if (refusal is not null) { SetDebt(d => d with { Busy = false, Error = refusal }); return; }

        // A limit that is still unknown is read once more; if that read fails, limitMinor stays
        // null when passed to LimitExceeded.
        if (State.Value.Paying is { DebtLimitMinor: null }) await LoadLimitAsync(paying);
        // 帳簿が未読なら送信時に読む
        var ledger = State.Value.Debt.Records;
        // The balance check needs the ledger, so a failed read here stops the payment instead of
        // staying in Loading.
        if (ledger is null)
        {
            try { ledger = await _ctl.LoadDebtLedgerAsync(paying.Order.LocationId, _o.Life); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _o.OnError?.Invoke(ex, "debt ledger load failed");
                SetDebt(d => d with { Busy = false, Error = MoneyTexts.DebtError(_o.Text) });
                return;
            }
        }
        SetDebt(d => d with { Records = ledger });
        // The guest's current balance is taken from the ledger by phone, and the limit prefers the
        // latest form value.
        var balance = Debts.BalanceOf(ledger, guest.Phone);
        var limitMinor = State.Value.Paying?.DebtLimitMinor ?? paying.DebtLimitMinor;
        // The gate combines whether the limit is exceeded with whether this user can approve.
        // Confirm needs the store's confirmation, Pin asks an approver, and any other value
        // continues with no approval.
        var gate = Debts.Gate(Debts.LimitExceeded(balance, amount, limitMinor), _ports.CanApprove);
        var detail = MoneyTexts.DebtLimitDetail(balance, amount, limitMinor, paying.Currency);

        ReceiptApproval? approval = null;
        switch (gate)
        {
            case DebtLimitGate.Confirm:
                if (!confirmed)     // 店側の確認
                {
                    // Without confirmation, only the confirmation text is shown; a call with
                    // confirmed set to true records a self approval instead.
                    SetDebt(d => d with { Busy = false,
                        Confirm = MoneyTexts.DebtLimitExceeded(_o.Text, DebtLimitGate.Confirm, balance, amount, limitMinor, paying.Currency) });
                    return;
                }
                // The self approval records the current actor, the limit detail and the current
                // UTC time.
                approval = CheckoutLogic.SelfApproval(_ports.Actor, detail, _o.Time.GetUtcNow());
                break;
            case DebtLimitGate.Pin:       // 承認者の PIN
                approval = await _ports.RequestApprovalAsync(ApprovalKind.DebtLimit, detail);
                if (approval is null) { SetDebt(d => d with { Busy = false }); return; }   // 中止
                break;
        }

        // Whether the guest is known is decided from the ledger and the directory before the
        // charge is recorded.
        var known = CheckoutLogic.IsKnownGuest(guest, ledger, State.Value.Debt.Directory);
        try
        {
            // The debt is recorded before the payment is sent, and the saved ledger replaces the
            // local copy.
            var saved = await _ctl.RecordDebtChargeAsync(paying.Order, guest, amount, ledger, _o.Life);
            SetDebt(d => d with { Records = saved });
            if (!known) _ctl.AddGuestToDirectory(guest.Phone, guest.Name);   // 名簿にないお客様を追加
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "debt record failed");
            SetDebt(d => d with { Busy = false, Error = MoneyTexts.DebtError(_o.Text) });
            return;
        }
        // This flash confirms the debt record; the payment then goes through ProceedAsync with the
        // normalized phone and any approval.
        _ports.Flash(MoneyTexts.DebtApplied(_o.Text, amount, paying.Currency));

        await ProceedAsync(paying, new PayChoice(tip, "debt", shiftId, cashierSub),
            debtor: new DebtorRef(Debts.NormalizePhone(guest.Phone), guest.Name), approval: approval);
    }

    void SetDebt(Func<DebtUiState, DebtUiState> change) =>
        State.Update(s => s with { Debt = change(s.Debt) });

    /// <summary>渡し済みの記録(精算を確定した後)。</summary>
    public async Task MarkHandedOverAsync(string domainFolder, string orderId)
    {
        bool ok;
        try
        {
            // The handover is logged as an action entry plus fields marking it handed over, with
            // the UTC time in round-trip "O" format; Success on the append result decides the
            // toast.
            ok = (await _ctl.AppendPosLogAsync(domainFolder, orderId,
                new JsonObject { ["action"] = "pickup_handover" },
                new JsonObject { ["handedOver"] = true,
                    ["handedOverAt"] = _o.Time.GetUtcNow().ToString("O", System.Globalization.CultureInfo.InvariantCulture) },
                _o.Life)).Success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "handover failed");
            ok = false;
        }
        _ports.Flash(ok ? _o.Text["PosHandedOverToast", "Order handed over"] : MoneyTexts.SaveError(_o.Text));
        // A failed refresh is reported but does not change the toast already shown.
        try { await _ports.RefreshOrdersAsync(); }   // 一覧を更新
        catch (Exception ex) when (ex is not OperationCanceledException) { _o.OnError?.Invoke(ex, "orders refresh"); }
    }

    LocationInfo? LocationOf(string locationId)
    {
        var taking = _ctl.Taking.Value.Location;
        // The ticket's own location is used when its id matches; otherwise the ports supply it,
        // and their result may be null.
        return taking is not null && taking.Id == locationId ? taking : _ports.Location(locationId);
    }

    /// <summary>カード端末決済の文脈一式。</summary>
    sealed record CardPayCtx(PayingState Paying, double Tip, string ShiftId, string CashierSub);
}
